/*
 * Reads and writes the game's display, sound and language settings in ASCII text files under the
 * root directory given to the constructor. Oku fills the public fields from metin2.cfg and
 * locale.cfg, leaving a field at its current value when its line is missing or unparsable. The
 * caller edits the fields and passes a Dil, such as one from Diller, to Kaydet. Kaydet rewrites
 * only the keys it manages, keeps every other non-blank line, and replaces each file through a
 * temporary copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// Oyun ayarları: oyun kök dizinindeki metin2.cfg ve locale.cfg.
// JSON bağımlılığı yok; dosyalar düz metin olarak okunup yazılır.
// Satır kuralı: anahtar, ardından boşluk(lar), ardından değer.
namespace NormeTo
{
    public sealed class OyunAyarlari
    {
        private readonly string kok;
        public int Genislik  = 1024;
        public int Yukseklik = 768;
        public bool Pencere  = true;
        public int MuzikSes  = 100; // 0..100 (yüzde)
        public int EfektSes  = 5;   // 0..5 (kademeli ölçek)
        public string DilKodu = "tr";

        public sealed class Dil
        {
            public string Ad;        // "Türkçe"
            public string KodSayfasi;// "1254"
            public string Kod;       // "tr"
            public override string ToString() { return Ad; }
        }

        public OyunAyarlari(string oyunKok) { kok = oyunKok; }

        private string Cfg { get { return Path.Combine(kok, "metin2.cfg"); } }
        private string Locale { get { return Path.Combine(kok, "locale.cfg"); } }

        /// <summary>
        /// Matches an upper-case key, whitespace and a value starting with a non-space character,
        /// with trailing blanks trimmed; lines with lower-case keys or no value are ignored when
        /// reading and kept untouched when saving.
        /// </summary>
        private static readonly Regex Satir = new Regex(@"^\s*([A-Z_0-9]+)\s+(\S.*?)\s*$",
            RegexOptions.CultureInvariant);

        public void Oku()
        {
            if (File.Exists(Cfg))
            {
                foreach (string satir in File.ReadAllLines(Cfg, Encoding.ASCII))
                {
                    Match m = Satir.Match(satir);
                    if (!m.Success) continue;
                    int v;
                    switch (m.Groups[1].Value)
                    {
                        case "WIDTH":  if (int.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) Genislik = v; break;
                        case "HEIGHT": if (int.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) Yukseklik = v; break;
                        case "WINDOWED":
                            if (int.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) Pencere = v == 1; break;
                        case "MUSIC_VOLUME":
                            // Ondalık = 0..1 ölçek, düz sayı = eski kademeli kurulum.
                            { double lin;
                              string ham = m.Groups[2].Value;
                              if (double.TryParse(ham, NumberStyles.Float, CultureInfo.InvariantCulture, out lin))
                              {
                                  // A value without a dot is taken as the step scale and mapped
                                  // with 10^(-1 + n/5): 5 gives 1.0 (100), 3 gives about 0.398
                                  // (40), and 0 or below gives 0. A dotted value is used as is,
                                  // and the result is clamped to 0..1 before becoming a
                                  // percentage.
                                  if (ham.IndexOf('.') < 0)
                                      lin = lin <= 0 ? 0 : Math.Pow(10.0, (-1.0 + lin / 5.0));
                                  MuzikSes = (int)Math.Round(Math.Max(0, Math.Min(1, lin)) * 100.0);
                              } break; }
                        case "VOICE_VOLUME":
                            if (int.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) EfektSes = Math.Max(0, Math.Min(5, v)); break;
                    }
                }
            }
            if (File.Exists(Locale))
            {
                string[] p = File.ReadAllText(Locale, Encoding.ASCII).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // locale.cfg holds whitespace-separated tokens, and the third is the language
                // code.
                if (p.Length >= 3) DilKodu = p[2];
            }
        }

        public List<Dil> Diller()
        {
            List<Dil> sonuc = new List<Dil>();
            // locale_list.txt: "<ad> <kodSayfası> <kod>" satırları.
            string liste = Path.Combine(kok, "locale_list.txt");
            if (File.Exists(liste))
            {
                foreach (string satir in File.ReadAllLines(liste, Encoding.ASCII))
                {
                    string[] p = satir.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    // Only lines with a two- or three-letter lower-case code and a 3 to 5 digit
                    // code page are accepted; tr and en get fixed display names, and other codes
                    // use the first token.
                    if (p.Length >= 3 && Regex.IsMatch(p[2], @"^[a-z]{2,3}$")
                        && Regex.IsMatch(p[1], @"^[0-9]{3,5}$"))
                        sonuc.Add(new Dil { Ad = p[2] == "tr" ? "Türkçe" : p[2] == "en" ? "English" : p[0],
                                            KodSayfasi = p[1], Kod = p[2] });
                }
            }
            // Never returns an empty list: without a usable locale_list.txt a single Turkish entry
            // is offered.
            if (sonuc.Count == 0)
                sonuc.Add(new Dil { Ad = "Türkçe", KodSayfasi = "1254", Kod = "tr" });
            return sonuc;
        }

        public void Kaydet(Dil dil)
        {
            // Values are clamped on save, so MuzikSes 40 is written as "0.400", which Oku reads
            // back through the dotted branch as 40.
            Dictionary<string, string> degerler = new Dictionary<string, string> {
                { "WIDTH",  Genislik.ToString(CultureInfo.InvariantCulture) },
                { "HEIGHT", Yukseklik.ToString(CultureInfo.InvariantCulture) },
                { "WINDOWED", Pencere ? "1" : "0" },
                // Yüzde → 0..1 aralığında ondalık
                { "MUSIC_VOLUME", (Math.Max(0, Math.Min(100, MuzikSes)) / 100.0).ToString("0.000", CultureInfo.InvariantCulture) },
                { "VOICE_VOLUME", Math.Max(0, Math.Min(5, EfektSes)).ToString(CultureInfo.InvariantCulture) },
            };
            // Mevcut dosyayı koru: bilinmeyen satırlar olduğu gibi kalır,
            // yalnız yönetilen anahtarların değerleri değiştirilir.
            List<string> satirlar = File.Exists(Cfg)
                ? File.ReadAllLines(Cfg, Encoding.ASCII).Where(x => x.Trim().Length > 0).ToList()
                : new List<string>();
            // Every existing line with a managed key is rewritten, duplicates included, and keys
            // never found are appended afterwards in dictionary order; blank lines were already
            // dropped, so the saved file has none.
            HashSet<string> yerindeOlan = new HashSet<string>();
            for (int i = 0; i < satirlar.Count; i++)
            {
                Match m = Satir.Match(satirlar[i]);
                if (m.Success && degerler.ContainsKey(m.Groups[1].Value))
                {
                    string anahtar = m.Groups[1].Value;
                    satirlar[i] = anahtar.PadRight(24) + degerler[anahtar]; // sütun düzeni güzel, oyun için önemsiz
                    yerindeOlan.Add(anahtar);
                }
            }
            foreach (KeyValuePair<string, string> d in degerler)
                if (!yerindeOlan.Contains(d.Key))
                    satirlar.Add(d.Key.PadRight(24) + d.Value);
            AtomikYaz(Cfg, string.Join("\r\n", satirlar) + "\r\n");
            if (dil != null)
            {
                // locale.cfg ilk tokeni korunur; yoksa varsayılan kullanılır.
                string cp = "10002";
                if (File.Exists(Locale))
                {
                    string[] p = File.ReadAllText(Locale, Encoding.ASCII).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    // The kept first token must be 1 to 6 digits, otherwise the default stays; the
                    // file then holds three tokens: that value, the language's code page and its
                    // code.
                    if (p.Length >= 1 && Regex.IsMatch(p[0], @"^[0-9]{1,6}$")) cp = p[0];
                }
                AtomikYaz(Locale, cp + " " + dil.KodSayfasi + " " + dil.Kod);
                DilKodu = dil.Kod;
            }
        }

        private static void AtomikYaz(string yol, string icerik)
        {
            // The content goes to a sibling .yeni file first, overwriting any leftover one, and
            // only then takes the target's place, so a failed write leaves the old settings file
            // as it was; File.Replace is called with no backup file.
            string gecici = yol + ".yeni";
            File.WriteAllText(gecici, icerik, Encoding.ASCII);
            if (File.Exists(yol)) File.Replace(gecici, yol, null, true);
            else File.Move(gecici, yol);
        }

        /// <summary>
        /// Each inner array is a width and height pair, listed by increasing width.
        /// </summary>
        public static readonly int[][] Cozunurlukler = {
            new[]{800,600},new[]{1024,768},new[]{1280,720},new[]{1280,800},new[]{1280,1024},
            new[]{1360,768},new[]{1366,768},new[]{1440,900},new[]{1600,900},new[]{1680,1050},
            new[]{1920,1080},new[]{1920,1200},new[]{2560,1080},new[]{2560,1440},new[]{3840,2160}};
    }
}
