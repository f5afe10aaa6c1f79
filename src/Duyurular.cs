/*
 * Holds the home screen's headline texts, links, announcement list and server status, starting
 * from built-in defaults. HaberYukle and DurumYukle each download a small JSON file from the given
 * patch base URL and overwrite fields in place. They catch nothing, so a failed download or parse
 * reaches the caller before any field has changed. Every text from the server passes through Kirp
 * and every link through GuvenliLink before it is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// Ana ekrandaki haberler ve duyurular panelinin verisi: yama adresindeki
// news.json ve status.json. Okunamazsa gömülü yedek içerik kullanılır ve
// durum "bilinmiyor" kalır.
namespace NormeTo
{
    public sealed class Duyuru
    {
        public string Baslik { get; set; }
        public string Tarih { get; set; }   // yoksa boş
        public string Etiket { get; set; }  // "Güncelleme", "Yama", vb.
        public string Ozet { get; set; }
        public string Link { get; set; }    // izinli alan listesinde değilse null
        public bool LinkVar { get { return !string.IsNullOrEmpty(Link); } }
    }

    public sealed class Haberler
    {
        public string Baslik = "ObvaNia'ye hoş geldin";
        public string AltBaslik = "Dengeli PvP, temiz başlangıç."
            + " Güncellemeler otomatik yüklenir; hazır olduğunda OYNA'ya bas.";
        public List<Duyuru> Duyurular = new List<Duyuru>();
        public string Site = "https://obvania.example";
        public string Discord;  // null → butonu gizle
        public string Kayit;    // null → Site'e düşer
        public string Durum = "bilinmiyor";   // acik | bakim | kapali | bilinmiyor
        public long Cevrimici = -1;
        public string DurumMesaj;

        // İzinli alanlar: başka host veya https olmayan adres için link
        // üretilmez (open-redirect yüzeyi).
        private static readonly string[] IzinliAlanlar = { "obvania.example", "discord.gg", "discord.com" };

        public static string GuvenliLink(string url)
        {
            Uri u;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u)
                || u.Scheme != Uri.UriSchemeHttps) return null;
            string h = u.Host.ToLowerInvariant();
            if (!IzinliAlanlar.Any(alan => h == alan || h.EndsWith("." + alan))) return null;
            return u.AbsoluteUri;
        }

        /// <summary>
        /// Removes control characters except newline, trims, and caps the length at n by keeping
        /// n-1 characters plus an ellipsis: a 75-character title with n 60 becomes 59 characters
        /// and "…". Null stays null so the callers' ?? fallbacks apply, but blank input becomes an
        /// empty string, which does not fall back.
        /// </summary>
        private static string Kirp(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return s;
            s = new string(s.Where(c => !char.IsControl(c) || c == '\n').ToArray()).Trim();
            return s.Length <= n ? s : s.Substring(0, n - 1) + "…";
        }

        public static Haberler Varsayilan()
        {
            Haberler h = new Haberler();
            h.Duyurular.Add(new Duyuru {
                Baslik = "Duyurular yüklenemedi", Etiket = "Bilgi", Tarih = "",
                Ozet = "Sunucuya ulaşılamadığında son duyurular burada görünmez. Güncellemeler yine de denetlenir.",
                Link = h.Site
            });
            return h;
        }

        public void HaberYukle(string yamaUrl)
        {
            byte[] j = Updater.KucukIndir(yamaUrl + "news.json", 256 * 1024, true);
            var koku = Json.Coz(System.Text.Encoding.UTF8.GetString(j));
            Baslik = Kirp(Json.Metin(koku, "baslik"), 60) ?? Baslik;
            AltBaslik = Kirp(Json.Metin(koku, "alt_baslik"), 180) ?? AltBaslik;
            var baglantilar = Json.Nesne(koku, "baglantilar");
            if (baglantilar != null)
            {
                Site = GuvenliLink(Json.Metin(baglantilar, "site")) ?? Site;
                // Discord and Kayit are reset to null when missing or rejected, while Site keeps
                // its previous value.
                Discord = GuvenliLink(Json.Metin(baglantilar, "discord"));
                Kayit = GuvenliLink(Json.Metin(baglantilar, "kayit"));
            }
            // The list is replaced outright, so the fallback entry from Varsayilan disappears even
            // when the file lists no announcements; at most eight entries are kept, and non-object
            // entries are skipped by Json.Dizi.
            Duyurular = Json.Dizi(koku, "duyurular").Take(8).Select(d => new Duyuru {
                Baslik = Kirp(Json.Metin(d, "baslik"), 70) ?? "",
                Tarih = Kirp(Json.Metin(d, "tarih"), 20) ?? "",
                Etiket = Kirp(Json.Metin(d, "etiket"), 16) ?? "Duyuru",
                Ozet = Kirp(Json.Metin(d, "ozet"), 260) ?? "",
                Link = GuvenliLink(Json.Metin(d, "link")),
            }).ToList();
        }

        public void DurumYukle(string yamaUrl)
        {
            byte[] j = Updater.KucukIndir(yamaUrl + "status.json", 64 * 1024, true);
            var koku = Json.Coz(System.Text.Encoding.UTF8.GetString(j));
            string d = (Json.Metin(koku, "durum") ?? "").ToLowerInvariant();
            // Any status outside the three known values becomes unknown, and online counts outside
            // 0 to 999999 become -1.
            Durum = (d == "acik" || d == "bakim" || d == "kapali") ? d : "bilinmiyor";
            long c = Json.Sayi(koku, "cevrimici", -1);
            Cevrimici = (c >= 0 && c < 1000000) ? c : -1;
            DurumMesaj = Kirp(Json.Metin(koku, "mesaj"), 120);
        }
    }
}
