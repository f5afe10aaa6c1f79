/*
 * Tests OyunAyarlari on metin2.cfg and locale.cfg in a fresh temporary folder per test. Oku reads
 * the two files into fields, Kaydet writes the fields back and the chosen Dil into locale.cfg, and
 * Diller reads locale_list.txt. Dispose removes the folder and ignores any failure.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace NormeTo.Tests
{
    /// <summary>
    /// The settings dialog's calls, Oku, Diller and Kaydet, on a temporary game folder.
    /// </summary>
    public sealed class OyunAyarlariTests : IDisposable
    {
        readonly string kok = YamaSunucu.GeciciKlasor();

        string Cfg { get { return Path.Combine(kok, "metin2.cfg"); } }
        string Locale { get { return Path.Combine(kok, "locale.cfg"); } }

        [Fact]
        public void AyarlarOkunurKaydedilirVeGeriOkunur()
        {
            // HEIGHT has extra spaces, WIDTH appears twice, and GAMMA is a key with no matching
            // field.
            File.WriteAllText(Cfg, "WIDTH 1920\r\nHEIGHT   1080\r\nWINDOWED 0\r\nMUSIC_VOLUME 3\r\nVOICE_VOLUME 9\r\nGAMMA 2\r\nWIDTH 1920\r\n");
            File.WriteAllText(Locale, "777 1254 en");
            var a = new OyunAyarlari(kok);

            a.Oku();
            // MUSIC_VOLUME 3 and VOICE_VOLUME 9 are expected to read as 40 and 5, and the language
            // code comes from the third field of locale.cfg.
            Assert.Equal(new object[] { 1920, 1080, false, 40, 5, "en" },
                new object[] { a.Genislik, a.Yukseklik, a.Pencere, a.MuzikSes, a.EfektSes, a.DilKodu });

            a.Genislik = 1280; a.Yukseklik = 720; a.Pencere = true; a.MuzikSes = 75; a.EfektSes = 2;
            a.Kaydet(new OyunAyarlari.Dil { Ad = "Türkçe", KodSayfasi = "1254", Kod = "tr" });
            string[] satirlar = File.ReadAllLines(Cfg);
            // Both WIDTH lines are expected to be rewritten, and the unknown GAMMA line kept as it
            // was.
            Assert.Equal(2, satirlar.Count(s => s.Split(' ')[0] == "WIDTH" && s.EndsWith(" 1280")));
            Assert.Contains("GAMMA 2", satirlar);
            // Only the code page and the code change; the first field, 777, is kept.
            Assert.Equal("777 1254 tr", File.ReadAllText(Locale));

            var b = new OyunAyarlari(kok);
            b.Oku();
            Assert.Equal(new object[] { 1280, 720, true, 75, 2, "tr" },
                new object[] { b.Genislik, b.Yukseklik, b.Pencere, b.MuzikSes, b.EfektSes, b.DilKodu });
        }

        [Fact]
        public void KaydetEksikAnahtarlariEklerVeBozukKodSayfasiniDegistirir()
        {
            // With no files present and a null language, Kaydet writes the five keys in this order
            // and does not create locale.cfg.
            new OyunAyarlari(kok).Kaydet(null);
            Assert.Equal(new[] { "WIDTH", "HEIGHT", "WINDOWED", "MUSIC_VOLUME", "VOICE_VOLUME" },
                File.ReadAllLines(Cfg).Select(s => s.Split(' ')[0]));
            Assert.False(File.Exists(Locale));

            // A non-numeric first field is expected to become 10002 on save.
            File.WriteAllText(Locale, "kod 1254 tr");
            new OyunAyarlari(kok).Kaydet(new OyunAyarlari.Dil { Ad = "English", KodSayfasi = "1252", Kod = "en" });
            Assert.Equal("10002 1252 en", File.ReadAllText(Locale));
        }

        [Fact]
        public void DillerBozukSatirlariAtlarVeTurkceyeDuser()
        {
            // Without locale_list.txt, the only language offered is Türkçe with code page 1254 and
            // code tr.
            Assert.Equal("Türkçe 1254 tr", string.Join("|", new OyunAyarlari(kok).Diller().Select(d => d.Ad + " " + d.KodSayfasi + " " + d.Kod)));

            // Only the first two lines are expected to survive: one lacks a field, one has a
            // two-digit code page and one has an uppercase code. The en entry is expected back
            // named English rather than as written.
            File.WriteAllLines(Path.Combine(kok, "locale_list.txt"),
                new[] { "Deutsch 1252 de", "Ingilizce 1252 en", "eksik 1254", "Kisa 12 ru", "Buyuk 1254 TR" });
            Assert.Equal("Deutsch 1252 de|English 1252 en",
                string.Join("|", new OyunAyarlari(kok).Diller().Select(d => d.Ad + " " + d.KodSayfasi + " " + d.Kod)));
        }

        public void Dispose() { try { Directory.Delete(kok, true); } catch (Exception) { } }
    }
}
