using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// Oyun dosyalarının güncelleyicisi: yama adresindeki imzalı manifest.json'a
// göre dosyaları denetler, eksik ya da bozuk olanları indirip yerine koyar.
namespace NormeTo
{
    /// <summary>
    /// Runs on a worker thread; the UI reads the public fields and counters while it works.
    /// </summary>
    public sealed class Updater
    {
        public readonly string OyunKok;
        public readonly string YamaUrl;     // her zaman '/' ile biter
        public Action<string> Log;
        /// <summary>
        /// Asked on a first install with the download size in bytes; false cancels.
        /// </summary>
        public Func<long, bool> IlkKurulumOnay;
        public Manifest SonManifest;
        public string SonHata;
        public string KendiExe = Process.GetCurrentProcess().MainModule.FileName;
        public string Asama = "Güncelleme denetleniyor...";
        public bool IndirmeAsamasi;
        // Interlocked ile okunur/yazılır.
        public long Indirilen, Toplam, DosyaBitti, DosyaToplam;

        public Updater(string oyunKok, string yamaUrl)
        {
            OyunKok = Path.GetFullPath(oyunKok);
            YamaUrl = yamaUrl.EndsWith("/") ? yamaUrl : yamaUrl + "/";
        }

        private string YamaDizini { get { return Path.Combine(OyunKok, ".wipe-yama"); } }
        private string YarimIsaret { get { return Path.Combine(YamaDizini, "yarim"); } }
        private string SurumDosyasi { get { return Path.Combine(YamaDizini, "surum.json"); } }

        /// <summary>
        /// The mark is removed only once every file of an update is in place, so it survives a
        /// restart and the next run rehashes and continues.
        /// </summary>
        public bool YarimGuncellemeVar { get { return File.Exists(YarimIsaret); } }

        private void Logla(string s) { Log?.Invoke(s); }

        public Sonuc Calistir(bool onar, bool launcherDenetle, CancellationToken iptal)
        {
            SonHata = null;
            IndirmeAsamasi = false;
            Asama = "Güncelleme denetleniyor...";
            Interlocked.Exchange(ref Indirilen, 0); Interlocked.Exchange(ref Toplam, 0);
            Interlocked.Exchange(ref DosyaBitti, 0); Interlocked.Exchange(ref DosyaToplam, 0);
            try
            {
                byte[] manifest = KucukIndir(YamaUrl + "manifest.json", 16 * 1024 * 1024, true);
                byte[] imza = KucukIndir(YamaUrl + "manifest.sig", 4096, true);
                // Hiçbir oyun dosyası imzasız bir manifestle indirilmez.
                if (!Imza.Dogrula(manifest, imza))
                {
                    SonHata = "Manifest imzası doğrulanamadı.";
                    Logla("imza: manifest.sig gecersiz");
                    return Sonuc.ImzaHatasi;
                }
                return Uygula(manifest, onar, launcherDenetle, iptal);
            }
            catch (OperationCanceledException) { Logla("iptal edildi"); return Sonuc.Iptal; }
            // Only a failure to reach the server counts as offline; an HTTP error is a Hata.
            catch (WebException ex) when (ex.Status != WebExceptionStatus.ProtocolError)
            {
                SonHata = ex.Message;
                Logla("sunucuya ulasilamadi: " + ex.Message);
                return Sonuc.Cevrimdisi;
            }
            catch (Exception ex)
            {
                SonHata = ex.Message;
                Logla("hata: " + ex);
                return Sonuc.Hata;
            }
        }

        /// <summary>
        /// Everything after the signature check: reads the manifest and brings the game folder in
        /// line with it.
        /// </summary>
        internal Sonuc Uygula(byte[] manifestJson, bool onar, bool launcherDenetle, CancellationToken iptal)
        {
            Manifest m = ManifestOku(manifestJson);
            SonManifest = m;
            Directory.CreateDirectory(YamaDizini);
            Logla("manifest #" + m.Surum + ": " + m.Dosyalar.Count + " dosya");

            // 4: bu launcher'ın sürümü.
            if (launcherDenetle && m.Launcher != null && m.LauncherSurum > 4)
            {
                Asama = "Launcher güncelleniyor...";
                Logla("launcher v" + m.LauncherSurum + " indiriliyor");
                Interlocked.Exchange(ref Toplam, m.Launcher.IndirmeBoyutu);
                string yeni = Indir(m.Launcher, iptal);
                if (yeni == null) return Sonuc.Hata;
                // Çalışan exe silinemez ama taşınabilir; .eski bir sonraki açılışta silinir.
                File.Delete(KendiExe + ".eski");
                File.Move(KendiExe, KendiExe + ".eski");
                File.Move(yeni, KendiExe);
                return Sonuc.LauncherYenilendi;
            }

            // Only sizes are compared while the last applied manifest is this one and nothing was
            // left half done.
            bool hashle = onar || YarimGuncellemeVar || KayitliSurum() != m.Surum;
            Asama = "Dosyalar denetleniyor...";
            Logla(Asama + (hashle ? " (sha256)" : " (boyut)"));
            Interlocked.Exchange(ref DosyaToplam, m.Dosyalar.Count);
            Interlocked.Exchange(ref Toplam, hashle ? m.Dosyalar.Sum(d => d.Boyut) : 0);
            List<ManifestDosya> eksik = new List<ManifestDosya>();
            foreach (ManifestDosya d in m.Dosyalar)
            {
                iptal.ThrowIfCancellationRequested();
                if (!Uygun(d.TamYol, d, hashle, true)) eksik.Add(d);
                Interlocked.Increment(ref DosyaBitti);
            }

            if (eksik.Count == 0) { Bitir(m); return Sonuc.Hazir; }
            long boyut = eksik.Sum(d => d.IndirmeBoyutu);
            Logla(eksik.Count + " dosya indirilecek (" + boyut + " bayt)");
            if (!File.Exists(Path.Combine(OyunKok, m.OyunExe.Replace('/', Path.DirectorySeparatorChar)))
                && IlkKurulumOnay != null && !IlkKurulumOnay(boyut))
            { Logla("ilk kurulum reddedildi"); return Sonuc.Iptal; }
            if (OyunAcikMi(m.OyunExe)) { Logla("oyun acik"); return Sonuc.OyunAcik; }

            Asama = "Güncelleme indiriliyor...";
            Logla(Asama);
            Interlocked.Exchange(ref Indirilen, 0); Interlocked.Exchange(ref Toplam, boyut);
            Interlocked.Exchange(ref DosyaBitti, 0); Interlocked.Exchange(ref DosyaToplam, eksik.Count);
            IndirmeAsamasi = true;
            File.WriteAllText(YarimIsaret, m.Surum.ToString());
            foreach (ManifestDosya d in eksik)
            {
                string yeni = Indir(d, iptal);
                // The game file is replaced only by a copy that matched the manifest.
                if (yeni == null) return Sonuc.Hata;
                Directory.CreateDirectory(Path.GetDirectoryName(d.TamYol));
                File.Delete(d.TamYol);
                File.Move(yeni, d.TamYol);
                Interlocked.Increment(ref DosyaBitti);
            }
            Bitir(m);
            return Sonuc.Guncellendi;
        }

        private void Bitir(Manifest m)
        {
            File.Delete(YarimIsaret);
            File.WriteAllText(SurumDosyasi, Json.Yaz(new Dictionary<string, object> { { "surum", m.Surum } }));
            Logla("guncel: yama #" + m.Surum);
        }

        /// <summary>
        /// -1 when nothing was applied yet or the file does not read, so every file is hashed.
        /// </summary>
        private long KayitliSurum()
        {
            try { return Json.Sayi(Json.Coz(File.ReadAllText(SurumDosyasi)), "surum", -1); }
            catch (Exception) { return -1; }
        }

        private Manifest ManifestOku(byte[] json)
        {
            var j = Json.Coz(Encoding.UTF8.GetString(json));
            Manifest m = new Manifest { Surum = Json.Sayi(j, "surum"), LauncherSurum = Json.Sayi(j, "launcher_surum") };
            m.OyunExe = Json.Metin(j, "oyun_exe", m.OyunExe);
            var launcher = Json.Nesne(j, "launcher");
            if (launcher != null) m.Launcher = Dosya(launcher);
            m.Dosyalar = Json.Dizi(j, "dosyalar").Select(Dosya).ToList();
            return m;
        }

        private ManifestDosya Dosya(Dictionary<string, object> d)
        {
            string yol = Json.Metin(d, "yol");
            return new ManifestDosya {
                Yol = yol,
                TamYol = Path.Combine(OyunKok, yol.Replace('/', Path.DirectorySeparatorChar)),
                Boyut = Json.Sayi(d, "boyut"),
                Sha256 = Json.Metin(d, "sha256"),
                Gz = Json.Mantik(d, "gz"),
                GzBoyut = Json.Sayi(d, "gz_boyut"),
            };
        }

        /// <summary>
        /// A file matches when it has the manifest's size and, when hashed, its SHA-256. With say,
        /// the hashed bytes count into Indirilen.
        /// </summary>
        private bool Uygun(string yol, ManifestDosya d, bool hashle, bool say)
        {
            FileInfo fi = new FileInfo(yol);
            if (!fi.Exists || fi.Length != d.Boyut) return false;
            if (!hashle) return true;
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = File.OpenRead(yol))
            {
                Aktar(f, Stream.Null, long.MaxValue, n => { if (say) Interlocked.Add(ref Indirilen, n); }, sha);
                return string.Equals(BitConverter.ToString(sha.Hash).Replace("-", ""), d.Sha256, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Fetches a file into .wipe-yama and unpacks it. Returns the checked copy's path, or null
        /// with SonHata naming the file when it does not match the manifest.
        /// </summary>
        private string Indir(ManifestDosya d, CancellationToken iptal)
        {
            string ham = Path.Combine(YamaDizini, "indirme.tmp"), acik = ham + ".acik";
            using (WebResponse yanit = Istek(YamaUrl + d.Yol + (d.Gz ? ".gz" : ""), false).GetResponse())
            using (Stream s = yanit.GetResponseStream())
            using (FileStream f = File.Create(ham))
                Aktar(s, f, long.MaxValue, n => { iptal.ThrowIfCancellationRequested(); Interlocked.Add(ref Indirilen, n); }, null);
            if (d.Gz)
            {
                using (GZipStream g = new GZipStream(File.OpenRead(ham), CompressionMode.Decompress))
                using (FileStream f = File.Create(acik))
                    g.CopyTo(f);
                File.Delete(ham);
            }
            else acik = ham;
            if (Uygun(acik, d, true, false)) return acik;
            SonHata = d.Yol + " doğrulanamadı.";
            Logla("hata: " + d.Yol + ": boyut ya da sha256 tutmadi");
            return null;
        }

        private static WebRequest Istek(string url, bool onbellekYok)
        {
            WebRequest istek = WebRequest.Create(url);
            istek.Timeout = 30000;
            if (onbellekYok) istek.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return istek;
        }

        /// <summary>
        /// Copies in blocks, throwing IOException once more than azami bytes have arrived; each
        /// block goes to ilerleme and, when given, into the hash.
        /// </summary>
        private static void Aktar(Stream kaynak, Stream hedef, long azami, Action<int> ilerleme, HashAlgorithm hash)
        {
            byte[] buf = new byte[81920]; int n; long toplam = 0;
            while ((n = kaynak.Read(buf, 0, buf.Length)) > 0)
            {
                toplam += n;
                if (toplam > azami) throw new IOException("yanıt çok büyük");
                hedef.Write(buf, 0, n);
                hash?.TransformBlock(buf, 0, n, null, 0);
                ilerleme?.Invoke(n);
            }
            hash?.TransformFinalBlock(buf, 0, 0);
        }

        /// <summary>
        /// For news, status and the manifest. Throws WebException or IOException on failure or
        /// past azami bytes.
        /// </summary>
        public static byte[] KucukIndir(string url, int azami, bool onbellekYok)
        {
            using (WebResponse yanit = Istek(url, onbellekYok).GetResponse())
            using (Stream s = yanit.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                Aktar(s, ms, azami, null, null);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Null stands for the manifest's default exe.
        /// </summary>
        public static bool OyunAcikMi(string oyunExe)
        {
            Process[] p = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(oyunExe ?? new Manifest().OyunExe));
            foreach (Process x in p) x.Dispose();
            return p.Length > 0;
        }

        /// <summary>
        /// Without yonetici the shell is not used, so Windows' error 740 (elevation required)
        /// reaches the caller; with it the exe starts through the shell as "runas".
        /// </summary>
        public static Process OyunuBaslat(string exe, string calismaDizini, bool yonetici, string bilet)
        {
            ProcessStartInfo bilgi = new ProcessStartInfo(exe, bilet) { WorkingDirectory = calismaDizini, UseShellExecute = yonetici };
            if (yonetici) bilgi.Verb = "runas";
            return Process.Start(bilgi);
        }

        /// <summary>
        /// Deletes the copy left as .eski by a launcher self-update; while the old process is still
        /// exiting this fails quietly and waits for the next start.
        /// </summary>
        public static void EskiLauncherTemizle()
        {
            try { File.Delete(Process.GetCurrentProcess().MainModule.FileName + ".eski"); }
            catch (Exception) { }
        }
    }
}
