/*
 * Checks how Haberler loads news and status from a local YamaSunucu. Each test writes news.json or
 * status.json with Json.Yaz, calls HaberYukle or DurumYukle with the Updater-normalized YamaUrl,
 * and checks the resulting fields. xUnit builds one instance per test, so every test gets its own
 * server and folder, and Dispose releases both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace NormeTo.Tests
{
    /// <summary>
    /// news.json and status.json are served from a temporary folder and read, as MainWindow
    /// does, from the Updater's YamaUrl.
    /// </summary>
    public sealed class HaberlerTests : IDisposable
    {
        readonly YamaSunucu sunucu = new YamaSunucu();
        readonly string yamaUrl;

        public HaberlerTests()
        {
            // Without its trailing '/', as --yama-url may give it.
            yamaUrl = new Updater(sunucu.Klasor, sunucu.Url.TrimEnd('/')).YamaUrl;
        }

        /// <summary>
        /// Serializes json and writes it as UTF-8 into the served folder, overwriting any earlier
        /// file of that name, so one test can change status.json between two calls.
        /// </summary>
        void Yaz(string ad, object json) { sunucu.Yaz(ad, Encoding.UTF8.GetBytes(Json.Yaz(json))); }

        [Fact]
        public void HaberlerKirpilirVeYalnizIzinliLinklerKalir()
        {
            // Ten announcements, of which only the first has a link on the allowed host; the
            // titles carry a leading space and a trailing newline to be trimmed.
            var duyurular = Enumerable.Range(1, 10).Select(i => (object)new Dictionary<string, object> {
                { "baslik", " Duyuru " + i + "\n" },
                { "link", i == 1 ? "https://obvania.example/d/1" : "https://kotu.example/d" } }).ToList();
            // The title is 75 'a' characters between spaces, followed by a bell control character;
            // the registration link points to a host the test expects to be refused.
            Yaz("news.json", new Dictionary<string, object> {
                { "baslik", "  " + new string('a', 75) + "\u0007 " },
                { "alt_baslik", "Alt\tbaşlık" },
                { "baglantilar", new Dictionary<string, object> {
                    { "site", "http://obvania.example/" }, { "discord", "https://sub.discord.gg/x" }, { "kayit", "https://kotu.example/k" } } },
                { "duyurular", duyurular } });
            var h = Haberler.Varsayilan();
            // Set beforehand so the Null assertion below shows that a refused link clears the
            // field rather than leaving the old value.
            h.Kayit = "https://obvania.example/kayit";

            h.HaberYukle(yamaUrl);

            // Trimmed and stripped of the control character, the 75-character title is cut to 59
            // characters plus an ellipsis, 60 in all.
            Assert.Equal(new string('a', 59) + "…", h.Baslik);
            Assert.Equal("Altbaşlık", h.AltBaslik);
            // The plain http site link is expected back as https without its trailing slash.
            Assert.Equal("https://obvania.example", h.Site);
            Assert.Equal("https://sub.discord.gg/x", h.Discord);
            Assert.Null(h.Kayit);
            // Only 8 of the 10 announcements are expected to be kept.
            Assert.Equal(8, h.Duyurular.Count);
            Assert.Equal("Duyuru 1", h.Duyurular[0].Baslik);
            // For the title "Duyuru 1", the expected Etiket is "Duyuru".
            Assert.Equal("Duyuru", h.Duyurular[0].Etiket);
            Assert.Equal("https://obvania.example/d/1", h.Duyurular[0].Link);
            // The second announcement's link is on a disallowed host, so only the link is dropped
            // and the announcement itself stays.
            Assert.Null(h.Duyurular[1].Link);
        }

        [Fact]
        public void DurumYalnizBilinenDegerleriKabulEder()
        {
            var h = Haberler.Varsayilan();
            // Uppercase "BAKIM" is expected to come back in lowercase, and the message trimmed.
            Yaz("status.json", new Dictionary<string, object> { { "durum", "BAKIM" }, { "cevrimici", 1284 }, { "mesaj", " CH1 " } });
            h.DurumYukle(yamaUrl);
            Assert.Equal("bakim", h.Durum);
            Assert.Equal(1284, h.Cevrimici);
            Assert.Equal("CH1", h.DurumMesaj);

            // The same object is reloaded with an unknown status and an online count of one
            // million. Both are refused and fall back to "bilinmiyor" and -1, and the absent
            // message clears the earlier DurumMesaj.
            Yaz("status.json", new Dictionary<string, object> { { "durum", "yanik" }, { "cevrimici", 1000000 } });
            h.DurumYukle(yamaUrl);
            Assert.Equal("bilinmiyor", h.Durum);
            Assert.Equal(-1, h.Cevrimici);
            Assert.Null(h.DurumMesaj);
        }

        [Fact]
        public void OkunamayanHaberAlanlariDegistirmez()
        {
            var h = Haberler.Varsayilan();
            // Nothing is served yet, so the 404 surfaces as a WebException.
            Assert.Throws<WebException>(() => h.HaberYukle(yamaUrl));

            // The test expects this oversized body to be refused with IOException, the error
            // KucukIndir raises once a body passes its limit.
            sunucu.Yaz("news.json", Encoding.UTF8.GetBytes("{\"baslik\": \"" + new string('a', 256 * 1024) + "\"}"));
            Assert.Throws<IOException>(() => h.HaberYukle(yamaUrl));

            // A JSON array instead of an object, which Json.Coz refuses with FormatException.
            sunucu.Yaz("news.json", Encoding.UTF8.GetBytes("[]"));
            Assert.Throws<FormatException>(() => h.HaberYukle(yamaUrl));

            // After all three failures the fields still hold Varsayilan's defaults, including its
            // single placeholder announcement.
            Assert.Equal(Haberler.Varsayilan().Baslik, h.Baslik);
            Assert.Equal("Duyurular yüklenemedi", h.Duyurular.Single().Baslik);
        }

        [Fact]
        public void GuvenliLinkYalnizHttpsVeIzinliAlanlariGecirir()
        {
            // Only https links on the allowed host or its subdomains pass; a host that merely ends
            // in the same letters, or a plain http link, is refused.
            Assert.Equal("https://sub.discord.gg/davet", Haberler.GuvenliLink("https://sub.discord.gg/davet"));
            Assert.Null(Haberler.GuvenliLink("https://notdiscord.gg/davet"));
            Assert.Null(Haberler.GuvenliLink("http://discord.gg/davet"));
        }

        public void Dispose() { sunucu.Dispose(); }
    }
}
