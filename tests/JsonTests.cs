/*
 * Tests Json's readers: Coz accepts only a top-level object, and Sayi, Metin, Mantik and Dizi
 * convert or skip values according to their JSON type.
 */
using System;
using System.Linq;
using Xunit;

namespace NormeTo.Tests
{
    public sealed class JsonTests
    {
        [Fact]
        public void CozYalnizNesneKabulEder()
        {
            Assert.Throws<FormatException>(() => Json.Coz("[{\"a\": 1}]"));
            Assert.Equal(1L, Json.Sayi(Json.Coz("{\"a\": 1}"), "a"));
        }

        [Fact]
        public void DegerlerTurlerineGoreOkunur()
        {
            var d = Json.Coz("{\"yarim\": 2.5, \"metin\": \"42\", \"bozuk\": \"4x\", \"sayi\": 12, \"dogru\": true, \"yazi\": \"true\","
                + " \"dizi\": [1, {\"a\": 1}, \"s\", {\"a\": 2}], \"tek\": \"ab\"}");
            // 2.5 is cut to 2, the string "42" reads as 42, and "4x" gives the passed default of
            // -1.
            Assert.Equal(2L, Json.Sayi(d, "yarim"));
            Assert.Equal(42L, Json.Sayi(d, "metin"));
            Assert.Equal(-1L, Json.Sayi(d, "bozuk", -1));
            Assert.Equal("12", Json.Metin(d, "sayi"));
            Assert.True(Json.Mantik(d, "dogru"));
            // A quoted "true" is not a boolean, so Mantik gives false.
            Assert.False(Json.Mantik(d, "yazi"));
            // Dizi keeps only the object elements, and a value that is not an array gives an empty
            // result.
            Assert.Equal(new[] { 1L, 2L }, Json.Dizi(d, "dizi").Select(n => Json.Sayi(n, "a")));
            Assert.Empty(Json.Dizi(d, "tek"));
        }
    }
}
