/*
 * Startup logic for the launcher, chosen by command-line flags. The flags can save a screenshot of
 * an off-screen sample window, start the game once, run the updater headless, or open the normal
 * main window. Only the last two modes take the single-instance mutex. Restarting into a renewed
 * exe hands that mutex on by releasing it before the new process starts. The new process is marked
 * with --guncellendi, so it waits for the lock. Exit codes are 0 for success, 1 for failure, 2 if
 * another instance holds the lock and 3 for a restart.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;

namespace NormeTo
{
    public partial class App : Application
    {
        private static readonly object logKilit = new object();
        private static string logYolu;
        private static Mutex tekOrnek;

        /// <summary>
        /// Does nothing until OnStartup sets logYolu. A log over 2 MB is deleted and started again.
        /// Any I/O failure is swallowed so that logging can never break the caller.
        /// </summary>
        public static void Log(string s)
        {
            if (logYolu == null) return;
            try
            {
                lock (logKilit)
                {
                    var fi = new FileInfo(logYolu);
                    if (fi.Exists && fi.Length > 2 * 1024 * 1024) fi.Delete();
                    File.AppendAllText(logYolu, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + "\r\n", Encoding.UTF8);
                }
            }
            catch { }
        }

        private static string[] argumanlar = Array.Empty<string>();

        /// <summary>
        /// Returns the token after the flag, so "--log x.txt" gives "x.txt". It returns null if the
        /// flag is absent or is the last token.
        /// </summary>
        private static string Arg(string ad)
        {
            int i = Array.IndexOf(argumanlar, ad);
            return i >= 0 && i + 1 < argumanlar.Length ? argumanlar[i + 1] : null;
        }

        private static bool Bayrak(string ad) => argumanlar.Contains(ad);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            argumanlar = e.Args;

            string exeDir = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            string yol = Arg("--oyun-klasoru") ?? exeDir;
            string url = Arg("--yama-url") ?? "https://obvania.example/patch/";
            if (Arg("--bilet-url") != null) Bilet.Adres = Arg("--bilet-url");
            bool guncellendi = Bayrak("--guncellendi");

            string png = Arg("--ekran-goruntusu");
            if (png != null)
            {
                // The window is placed at -3000,-3000 and kept off the taskbar, so it renders
                // without being seen. logYolu is still null at this point, so Log writes nothing
                // in this mode.
                var w = new MainWindow(yol, url, true) { ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual, Left = -3000, Top = -3000 };
                w.OrnekDoldur(Bayrak("--ayarlar"));
                w.ContentRendered += (s, a) =>
                {
                    int kod = 0;
                    // A failed save is reported in a file next to the PNG and gives exit code 1.
                    try { w.PngKaydet(png); } catch (Exception x) { File.WriteAllText(png + ".hata.txt", x.ToString()); kod = 1; }
                    Shutdown(kod);
                };
                w.Show();
                return;
            }

            try
            {
                var yamaDir = Path.Combine(Path.GetFullPath(yol), ".wipe-yama");
                Directory.CreateDirectory(yamaDir);
                logYolu = Arg("--log") ?? Path.Combine(yamaDir, "launcher.log");
            }
            catch { logYolu = Arg("--log"); }
            Log("---- NormeTo v" + 4 + " basladi; args: " + string.Join(" ", argumanlar));

            Updater.EskiLauncherTemizle();

            // This path returns before the mutex, so it runs even while a launcher is open. A
            // missing ticket is only logged, and the game gets "yok" instead.
            if (Bayrak("--test-oyna"))
            {
                try
                {
                    string hata;
                    string bilet = Bilet.Al(out hata);
                    if (bilet == null) Log("TEST-OYNA: bilet alinamadi: " + hata);
                    string exe = Path.Combine(Path.GetFullPath(yol), "Metin2Release.exe");
                    var p = Updater.OyunuBaslat(exe, Path.GetFullPath(yol), false, bilet ?? "yok");
                    Log("TEST-OYNA: basladi pid=" + p.Id);
                    Shutdown(0);
                }
                catch (Win32Exception x) { Log($"TEST-OYNA: hata {x.NativeErrorCode} {x.Message}"); Shutdown(1); }
                return;
            }

            tekOrnek = new Mutex(false, @"Local\ObvaNiaLauncher", out _);
            bool sahip;
            // A process started by YenidenBaslat waits up to 15 s for the old instance to release
            // the lock. Other launches give up at once. An abandoned mutex still counts as
            // acquired.
            try { sahip = tekOrnek.WaitOne(guncellendi ? 15000 : 0); }
            catch (AbandonedMutexException) { sahip = true; }
            if (!sahip)
            {
                if (!Bayrak("--test-guncelle"))
                    MessageBox.Show("ObvaNia Launcher zaten açık.", "ObvaNia", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown(2);
                return;
            }

            if (Bayrak("--test-guncelle"))
            {
                var up = new Updater(yol, url) { Log = Log };
                var sonuc = up.Calistir(Bayrak("--onar"), !guncellendi, CancellationToken.None);
                Log($"SONUC: {sonuc}" + (up.SonHata != null ? $" ({up.SonHata})" : ""));
                if (sonuc == Sonuc.LauncherYenilendi) YenidenBaslat(up.KendiExe);
                else Shutdown(sonuc == Sonuc.Hazir || sonuc == Sonuc.Guncellendi ? 0 : 1);
                return;
            }

            var window = new MainWindow(yol, url, guncellendi);
            MainWindow = window;
            window.Baslat();
            window.Show();
        }

        /// <summary>Yenilenmiş kendi exe'yi başlatır, mevcut örneği kapatır.</summary>
        public static void YenidenBaslat(string exe)
        {
            // Any existing --guncellendi is dropped before one is appended, so the flag never
            // repeats across several restarts.
            var args = argumanlar.Where(a => a != "--guncellendi").Select(Tirnakla).ToList();
            args.Add("--guncellendi");
            // The mutex is released before the new process starts, so its 15 s WaitOne can
            // succeed.
            try { tekOrnek?.ReleaseMutex(); tekOrnek?.Dispose(); tekOrnek = null; } catch { }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, string.Join(" ", args)) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
            Current.Shutdown(3);
        }

        /// <summary>
        /// Quotes an argument for the Windows command-line parser. Backslashes before a quote are
        /// doubled and one more is added, so a\"b becomes "a\\\"b". Trailing backslashes are
        /// doubled before the closing quote, so C:\d\ becomes "C:\d\\". Empty strings are quoted as
        /// "".
        /// </summary>
        private static string Tirnakla(string a)
        {
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            var sb = new StringBuilder("\"");
            int gerisi = 0;
            foreach (char ch in a)
            {
                if (ch == '\\') gerisi++;
                else
                {
                    if (ch == '"') { sb.Append('\\', gerisi * 2 + 1); sb.Append('"'); }
                    else { sb.Append('\\', gerisi); sb.Append(ch); }
                    gerisi = 0;
                }
            }
            return sb.Append('\\', gerisi * 2).Append('"').ToString();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The catch covers the case where this process doesn't hold the mutex, for example
            // when WaitOne timed out.
            try { tekOrnek?.ReleaseMutex(); } catch { }
            base.OnExit(e);
        }
    }
}
