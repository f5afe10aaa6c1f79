/*
 * Drives Updater.Uygula against a local YamaSunucu and a temporary game folder. Each test serves
 * files, builds a matching manifest with their real SHA-256, and checks the returned Sonuc
 * together with the files, counters and half-done mark left behind. A new Updater over the same
 * folder stands for a later launcher run, so anything carried between runs lives only on disk. The
 * last tests cover OyunuBaslat and Calistir's offline and HTTP-error results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace NormeTo.Tests
{
    /// <summary>
    /// Under Mono RSACng is not implemented, so these begin behind the signature check, at
    /// Uygula, with a manifest the test writes.
    /// </summary>
    public sealed class UpdaterTests : IDisposable
    {
        readonly YamaSunucu sunucu = new YamaSunucu();
        readonly string oyun = YamaSunucu.GeciciKlasor();
        /// <summary>
        /// Buyuk holds 40000 two-byte UTF-8 characters, so its size is 80000 bytes.
        /// </summary>
        static readonly byte[] Duz = Encoding.UTF8.GetBytes("oyun exe içeriği");
        static readonly byte[] Buyuk = Encoding.UTF8.GetBytes(new string('ş', 40000));

        Updater Guncelleyici() { return new Updater(oyun, sunucu.Url); }

        string Oyun(string yol) { return Path.Combine(oyun, yol.Replace('/', Path.DirectorySeparatorChar)); }

        // Serves icerik, gzipped when gz, and returns its manifest entry.
        Dictionary<string, object> Dosya(string yol, byte[] icerik, bool gz)
        {
            byte[] giden = icerik;
            if (gz)
                using (var ms = new MemoryStream())
                {
                    using (var g = new GZipStream(ms, CompressionMode.Compress)) g.Write(icerik, 0, icerik.Length);
                    giden = ms.ToArray();
                }
            // Compressed files are served under their name with .gz appended, which is the URL
            // Indir requests when gz is set.
            sunucu.Yaz(gz ? yol + ".gz" : yol, giden);
            string sha;
            // Lowercase hex works because Uygun compares the digest ignoring case.
            using (var s = SHA256.Create()) sha = BitConverter.ToString(s.ComputeHash(icerik)).Replace("-", "").ToLowerInvariant();
            // boyut and sha256 describe the unpacked content, while gz_boyut is the size actually
            // served.
            return new Dictionary<string, object> {
                { "yol", yol }, { "boyut", icerik.Length }, { "sha256", sha }, { "gz", gz }, { "gz_boyut", giden.Length } };
        }

        /// <summary>
        /// surum is the number that Bitir records in surum.json; a later run compares against it to
        /// decide between hashing and comparing sizes only.
        /// </summary>
        static byte[] Manifest(long surum, params Dictionary<string, object>[] dosyalar)
        {
            return Encoding.UTF8.GetBytes(Json.Yaz(new Dictionary<string, object> {
                { "surum", surum }, { "oyun_exe", "oyun.exe" }, { "dosyalar", dosyalar } }));
        }

        [Fact]
        public void BosKlasorIndirilirVeIkinciCalismaHazirDoner()
        {
            byte[] m = Manifest(7, Dosya("oyun.exe", Duz, false), Dosya("pack/veri.eix", Buyuk, true));
            var up = Guncelleyici();

            // launcherDenetle is true, but the manifest has no launcher entry, so Uygula goes
            // straight to the file check.
            Assert.Equal(Sonuc.Guncellendi, up.Uygula(m, false, true, CancellationToken.None));
            Assert.Equal(Duz, File.ReadAllBytes(Oyun("oyun.exe")));
            Assert.Equal(Buyuk, File.ReadAllBytes(Oyun("pack/veri.eix")));
            // Toplam is set to the size of the missing files, and Indir's final check runs Uygun
            // with say false. Equality therefore shows each downloaded byte was counted exactly
            // once.
            Assert.Equal(up.Toplam, up.Indirilen);
            Assert.Equal(2, up.DosyaBitti);
            Assert.False(up.YarimGuncellemeVar);

            // A fresh Updater finds manifest 7 in surum.json with no mark left, compares sizes
            // only and downloads nothing.
            Assert.Equal(Sonuc.Hazir, Guncelleyici().Uygula(m, false, true, CancellationToken.None));
        }

        [Fact]
        public void BozukIndirmeOyunDosyasinaDokunmazVeSonrakiCalismaDevamEder()
        {
            File.WriteAllBytes(Oyun("oyun.exe"), Duz);
            File.WriteAllText(Oyun("veri.txt"), "eski");
            var dosya = Dosya("veri.txt", Buyuk, false);
            // The manifest describes Buyuk, but the server sends as many zero bytes, so the size
            // matches and only the hash fails.
            sunucu.Yaz("veri.txt", new byte[Buyuk.Length]);
            byte[] m = Manifest(3, dosya);
            var up = Guncelleyici();

            // Indir's check fails, so Uygula returns before deleting or moving anything, and the
            // mark written before the downloads stays.
            Assert.Equal(Sonuc.Hata, up.Uygula(m, false, true, CancellationToken.None));
            Assert.Contains("veri.txt", up.SonHata);
            Assert.Equal("eski", File.ReadAllText(Oyun("veri.txt")));
            // The mark is a file, so a new instance still sees it.
            Assert.True(Guncelleyici().YarimGuncellemeVar);

            sunucu.Yaz("veri.txt", Buyuk);
            // With the correct content served, the same manifest now completes, and Bitir removes
            // the mark.
            Assert.Equal(Sonuc.Guncellendi, Guncelleyici().Uygula(m, false, true, CancellationToken.None));
            Assert.Equal(Buyuk, File.ReadAllBytes(Oyun("veri.txt")));
            // up reads the same mark file, so it sees the second instance's completion as well.
            Assert.False(up.YarimGuncellemeVar);
        }

        [Fact]
        public void AyniBoyuttaDegisenDosyayiOnarVeYeniSurumDegistirir()
        {
            var dosya = Dosya("oyun.exe", Duz, true);
            Assert.Equal(Sonuc.Guncellendi, Guncelleyici().Uygula(Manifest(1, dosya), false, true, CancellationToken.None));
            byte[] bozuk = new byte[Duz.Length];

            // The same manifest is checked by size only; onar hashes.
            File.WriteAllBytes(Oyun("oyun.exe"), bozuk);
            // The bytes differ but the size is the same. surum.json already holds 1 and no mark
            // exists, so only sizes are compared and the damaged file passes.
            Assert.Equal(Sonuc.Hazir, Guncelleyici().Uygula(Manifest(1, dosya), false, true, CancellationToken.None));
            Assert.Equal(bozuk, File.ReadAllBytes(Oyun("oyun.exe")));
            // onar forces hashing, which finds the damage and fetches the file again.
            Assert.Equal(Sonuc.Guncellendi, Guncelleyici().Uygula(Manifest(1, dosya), true, true, CancellationToken.None));
            Assert.Equal(Duz, File.ReadAllBytes(Oyun("oyun.exe")));

            // A new manifest is hashed too.
            File.WriteAllBytes(Oyun("oyun.exe"), bozuk);
            // Manifest 2 differs from the recorded 1, so files are hashed even without onar.
            Assert.Equal(Sonuc.Guncellendi, Guncelleyici().Uygula(Manifest(2, dosya), false, true, CancellationToken.None));
            Assert.Equal(Duz, File.ReadAllBytes(Oyun("oyun.exe")));
        }

        [Fact]
        public void IlkKurulumReddedilinceHicbirSeyIndirilmez()
        {
            byte[] m = Manifest(1, Dosya("oyun.exe", Duz, false), Dosya("veri.eix", Buyuk, true));
            long sorulan = -1;
            var up = Guncelleyici();
            // The callback records the size it is asked about and refuses.
            up.IlkKurulumOnay = b => { sorulan = b; return false; };

            Assert.Equal(Sonuc.Iptal, up.Uygula(m, false, true, CancellationToken.None));
            // The expected size is oyun.exe's plain length plus the length of the .gz file on the
            // server, the bytes a download would actually fetch.
            Assert.Equal(Duz.Length + new FileInfo(Path.Combine(sunucu.Klasor, "veri.eix.gz")).Length, sorulan);
            // oyun.exe is missing, so the question comes before any download request and the
            // server sees none.
            Assert.Empty(sunucu.Istenen);
            Assert.False(File.Exists(Oyun("oyun.exe")));
        }

        [Fact]
        public void LauncherYalnizIstenirseVeSurumuYeniyseYenilenir()
        {
            // KendiExe points into the temporary folder, so the self-update moves test files and
            // not the running test host.
            string exe = Oyun("NormeTo.exe");
            File.WriteAllText(exe, "v4");
            var launcher = Dosya("NormeTo.exe", Buyuk, true);
            // launcher_surum 5 is above the built-in 4, and no game files are listed.
            byte[] m = Encoding.UTF8.GetBytes(Json.Yaz(new Dictionary<string, object> {
                { "surum", 1 }, { "launcher_surum", 5 }, { "launcher", launcher }, { "dosyalar", new object[0] } }));

            // Right after a self-update the launcher is not checked.
            var up = new Updater(oyun, sunucu.Url) { KendiExe = exe };
            // With launcherDenetle false the launcher step is skipped, and with no files listed
            // the result is Hazir.
            Assert.Equal(Sonuc.Hazir, up.Uygula(m, false, false, CancellationToken.None));
            Assert.Equal("v4", File.ReadAllText(exe));

            // The served launcher takes exe's place, and the previous file is kept beside it with
            // .eski appended.
            Assert.Equal(Sonuc.LauncherYenilendi, up.Uygula(m, false, true, CancellationToken.None));
            Assert.Equal(Buyuk, File.ReadAllBytes(exe));
            Assert.Equal("v4", File.ReadAllText(exe + ".eski"));
        }

        [Fact]
        public void OyunAcikkenIndirmeYapilmaz()
        {
            // The running test host stands for the game.
            string exe = System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".exe";
            // The game exe exists, so no first-install question arises and only the running-game
            // check can stop the download.
            File.WriteAllBytes(Oyun(exe), Duz);
            byte[] m = Encoding.UTF8.GetBytes(Json.Yaz(new Dictionary<string, object> {
                { "surum", 1 }, { "oyun_exe", exe }, { "dosyalar", new[] { Dosya("veri.eix", Buyuk, false) } } }));

            // OyunAcikMi finds a process with the test host's name, so Uygula returns after the
            // local file check and before any download.
            Assert.Equal(Sonuc.OyunAcik, Guncelleyici().Uygula(m, false, true, CancellationToken.None));
            Assert.Empty(sunucu.Istenen);
        }

        [Fact]
        public void OyunBiletleVeOyunKlasorundeBaslar()
        {
            string betik = Oyun("oyun.sh"), cikti = Oyun("cikti.txt");
            // The script writes its first argument and its working directory, so one line checks
            // both the ticket and calismaDizini; chmod makes it runnable under a Unix shell.
            File.WriteAllText(betik, "#!/bin/sh\necho \"$1 $(pwd)\" > cikti.txt\n");
            System.Diagnostics.Process.Start("chmod", "+x " + betik).WaitForExit();

            // yonetici is false, so the script starts directly, without the shell or runas.
            using (var p = Updater.OyunuBaslat(betik, oyun, false, "bilet_123")) p.WaitForExit();
            Assert.Equal("bilet_123 " + oyun, File.ReadAllText(cikti).Trim());
        }

        [Fact]
        public void CalistirSunucuyaUlasamazsaCevrimdisiHttpHatasindaHataDoner()
        {
            // BosPort gives a port that was free and has been closed again, so the connection
            // fails without an HTTP status and Calistir reports Cevrimdisi.
            var olu = new Updater(oyun, "http://127.0.0.1:" + YamaSunucu.BosPort());
            Assert.Equal(Sonuc.Cevrimdisi, olu.Calistir(false, true, CancellationToken.None));

            // The server answers, but without a manifest.
            var up = Guncelleyici();
            // The 404 for manifest.json is a ProtocolError, so it falls through to the general
            // catch, and SonManifest stays null because the failure comes before Uygula.
            Assert.Equal(Sonuc.Hata, up.Calistir(false, true, CancellationToken.None));
            Assert.NotNull(up.SonHata);
            Assert.Null(up.SonManifest);
        }

        public void Dispose()
        {
            // Stops the server first, then deletes the game folder, ignoring any failure.
            sunucu.Dispose();
            try { Directory.Delete(oyun, true); } catch (Exception) { }
        }
    }
}
