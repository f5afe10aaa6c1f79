/*
 * Runs the launcher window. When the window loads, it starts an update pass through the Updater on
 * a worker thread while news and server status are fetched in parallel. The update result is then
 * turned into a status message and one of two states for the main button: play or retry. A 250 ms
 * timer polls the updater's shared counters to draw progress, speed and remaining time, and a 60
 * second timer refreshes the server status. The play path gets an entry ticket, launches the game
 * and retries with elevation if asked. A settings overlay reads and writes game options, and two
 * public helpers fill a sample screen and save the window as a PNG.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace NormeTo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Turkish culture used for every number shown, so decimals use a comma and N0 groups
        /// thousands with dots, e.g. 1284 prints as "1.284".
        /// </summary>
        static readonly CultureInfo Tr = new CultureInfo("tr-TR");
        /// <summary>
        /// The token is passed into every update run and cancelled only by the close button, so a
        /// running update can stop before the window goes away.
        /// </summary>
        readonly CancellationTokenSource iptal = new CancellationTokenSource();
        readonly Updater guncelleyici;
        /// <summary>
        /// Set once from the constructor argument and passed negated as the second argument of
        /// every Calistir call.
        /// </summary>
        readonly bool guncellendi;
        /// <summary>
        /// Progress poll timer, started at the beginning of each update run and stopped when it
        /// ends; Background priority keeps its ticks behind input and rendering.
        /// </summary>
        readonly DispatcherTimer zamanlayici;

        OyunAyarlari ayar;
        /// <summary>
        /// calisiyor blocks overlapping runs and triggers the close prompt; oynanabilir is set only
        /// after the game file was found; tekrarDene makes the main button rerun the update instead
        /// of launching.
        /// </summary>
        bool calisiyor, oynanabilir, tekrarDene;
        /// <summary>
        /// Byte count and time of the last speed sample, used by IlerlemeYenile to measure the rate
        /// between ticks.
        /// </summary>
        long sonBayt;
        DateTime sonZaman;
        /// <summary>
        /// Smoothed download speed in bytes per second; zero means no sample yet.
        /// </summary>
        double hiz;
        /// <summary>
        /// Defaults are shown until the remote news arrive, so the header is never empty at
        /// startup.
        /// </summary>
        Haberler haber = Haberler.Varsayilan();

        public MainWindow(string oyunKok, string yamaUrl, bool guncellendi)
        {
            InitializeComponent();
            this.guncellendi = guncellendi;

            guncelleyici = new Updater(oyunKok, yamaUrl) { Log = App.Log };
            // The updater calls this from its worker thread when no game is found;
            // Dispatcher.Invoke runs the dialog on the UI thread and blocks the worker until the
            // user answers, returning true only for Yes. The argument is a byte size, formatted
            // with Boyut.
            guncelleyici.IlkKurulumOnay = b =>
                Dispatcher.Invoke(() => MessageBox.Show(this,
                    "Bu klasörde oyun bulunamadı:\n" + guncelleyici.OyunKok + "\n\n" +
                    "Oyun buraya indirilsin mi? (" + Boyut(b) + ")",
                    "ObvaNia", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);

            // Bound to the game root; rebuilt and reread each time the settings overlay opens.
            ayar = new OyunAyarlari(guncelleyici.OyunKok);
            SurumMetin.Text = "Launcher v" + 4;
            HaberGoster();

            // Created here but only started by GuncellemeBaslat.
            zamanlayici = new DispatcherTimer(DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(250) };
            zamanlayici.Tick += (s, e) => IlerlemeYenile();
        }

        /// <summary>
        /// Must be called after construction: it defers the first update to the Loaded event so the
        /// window is visible first, and starts the status refresh timer at once.
        /// </summary>
        public void Baslat()
        {
            Loaded += async (s, e) =>
            {
                // Haber uzak sunucudan (sonsuz beklerse acilis takilir) - arkada cek,
                // haber gelmesini guncelleme baslamasina ENGELLEME
                var haberGorevi = Task.Run(() =>
                {
                    // The news are built into a fresh object on the worker, so the one on screen
                    // is not changed halfway. Each load has its own try, so a failed news file
                    // still lets the status load; failures are only logged and the defaults stay.
                    var h = Haberler.Varsayilan();
                    try { h.HaberYukle(guncelleyici.YamaUrl); } catch (Exception ex) { App.Log("news.json: " + ex.Message); }
                    try { h.DurumYukle(guncelleyici.YamaUrl); } catch (Exception ex) { App.Log("status.json: " + ex.Message); }
                    return h;
                });
                // The news task is already running, so awaiting it after the update only waits
                // longer if the news are slower than the whole update.
                await GuncellemeBaslat(false);
                haber = await haberGorevi;
                HaberGoster();
            };

            var durumYenile = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            durumYenile.Tick += async (s, e) =>
            {
                // The status is loaded into the object currently on screen and the UI re-reads it
                // afterwards; errors are swallowed so a failed poll keeps the last values.
                var h = haber;
                await Task.Run(() => { try { h.DurumYukle(guncelleyici.YamaUrl); } catch { } });
                HaberGoster();
            };
            durumYenile.Start();
        }

        // ---- Guncelleme -----------------------------------------------------------

        async Task GuncellemeBaslat(bool onar)
        {
            // Entry guard for the Loaded handler, the retry button and the repair button; all run
            // on the UI thread, so the check and set cannot interleave.
            if (calisiyor) return;
            calisiyor = true;
            oynanabilir = false;
            tekrarDene = false;
            OynaDurumu("GÜNCELLENİYOR", "\uE895", false);
            OnarDugme.IsEnabled = false;
            // Resets speed sampling so the first tick measures from the start of this run rather
            // than the previous one.
            sonBayt = 0; sonZaman = DateTime.UtcNow; hiz = 0;
            zamanlayici.Start();

            Sonuc sonuc;
            // Calistir runs on a thread-pool thread, and onar selects repair mode. Any exception
            // escaping it becomes Sonuc.Hata with its message in SonHata, so the default branch of
            // SonucGoster shows it.
            try { sonuc = await Task.Run(() => guncelleyici.Calistir(onar, !guncellendi, iptal.Token)); }
            catch (Exception e)
            {
                App.Log("beklenmeyen: " + e);
                guncelleyici.SonHata = e.Message;
                sonuc = Sonuc.Hata;
            }
            // Stopped before SonucGoster so a late tick cannot overwrite the final message with
            // progress text.
            zamanlayici.Stop();
            calisiyor = false;
            OnarDugme.IsEnabled = true;
            SonucGoster(sonuc);
        }

        /// <summary>
        /// Maps each result to a title, a detail line and one of two end states: Hazir, which
        /// offers play if the game file exists, or TekrarDene, which turns the button into retry.
        /// </summary>
        void SonucGoster(Sonuc s)
        {
            var m = guncelleyici.SonManifest;
            // The patch number is appended only when the run obtained a manifest.
            if (m != null) SurumMetin.Text = "Launcher v" + 4 + "  ·  Yama #" + m.Surum;
            HizMetin.Text = "";
            switch (s)
            {
                case Sonuc.Hazir: case Sonuc.Guncellendi:
                    Cubuk.Value = 1;
                    Durum(s == Sonuc.Guncellendi ? "Güncelleme tamamlandı. İyi oyunlar!" : "Oyun güncel. İyi oyunlar!",
                          m != null ? m.Dosyalar.Count + " dosya doğrulandı" : "");
                    Hazir();
                    break;
                case Sonuc.LauncherYenilendi:
                    Durum("Launcher güncellendi, yeniden başlatılıyor...", "");
                    // The launcher's own exe path is handed to the restart.
                    App.YenidenBaslat(guncelleyici.KendiExe);
                    break;
                case Sonuc.OyunAcik:
                    Durum("Oyun açıkken güncelleme yapılamaz.", "Oyunu kapatıp \"Tekrar dene\"ye basın.", uyari: true);
                    TekrarDene();
                    break;
                case Sonuc.Cevrimdisi:
                    // Being offline still allows play when no half-finished update is pending and
                    // the game file exists; otherwise the user can only retry.
                    if (!guncelleyici.YarimGuncellemeVar && OyunVarMi())
                    {
                        Durum("Güncelleme sunucusuna ulaşılamadı.",
                              "Mevcut dosyalarla oynayabilirsiniz; güncelleme denetlenemedi.", uyari: true);
                        Hazir();
                    }
                    else
                    {
                        Durum("Güncelleme sunucusuna ulaşılamadı.", "İnternet bağlantınızı denetleyip tekrar deneyin.", uyari: true);
                        TekrarDene();
                    }
                    break;
                case Sonuc.ImzaHatasi:
                    // Mevcut (eski ama guvenli) dosyalari asla yola cikarmiyoruz: ya yarim
                    // guncellemeyi onarma alanindan yeniden dene ya da oyna.
                    Durum("Güvenlik uyarısı: güncelleme imzası doğrulanamadı.",
                          "Hiçbir dosya indirilmedi. Sorun sürerse Discord'dan bildirin.", uyari: true);
                    // Same rule as the offline case: play only with no pending partial update and
                    // an existing game file.
                    if (!guncelleyici.YarimGuncellemeVar && OyunVarMi()) Hazir();
                    else TekrarDene();
                    break;
                case Sonuc.Iptal:
                    Durum("İşlem iptal edildi.", "", uyari: true);
                    TekrarDene();
                    break;
                // Covers Sonuc.Hata and any other value not handled above.
                default:
                    Durum("Güncelleme başarısız.", guncelleyici.SonHata ?? "", uyari: true);
                    TekrarDene();
                    break;
            }
        }

        /// <summary>
        /// Uses the manifest's game path when known, otherwise a fixed fallback name. Forward
        /// slashes become backslashes, so "bin/game.exe" is checked as "bin\game.exe" under the
        /// game root.
        /// </summary>
        bool OyunVarMi()
        {
            string exe = guncelleyici.SonManifest != null ? guncelleyici.SonManifest.OyunExe : "Metin2Release.exe";
            return File.Exists(Path.Combine(guncelleyici.OyunKok, exe.Replace('/', '\\')));
        }

        void Hazir()
        {
            // Even after a good result, a missing game file falls back to the retry state.
            oynanabilir = OyunVarMi();
            if (oynanabilir) OynaDurumu("OYNA", "\uE768", true);
            else { Durum("Oyun dosyası bulunamadı.", "Dosyaları onar ile yeniden indirin.", uyari: true); TekrarDene(); }
        }

        void TekrarDene()
        {
            tekrarDene = true;
            OynaDurumu("TEKRAR DENE", "\uE72C", true);
        }

        void OynaDurumu(string metin, string ikon, bool etkin)
        {
            OynaMetin.Text = metin;
            // Labels longer than six characters get a smaller font: "OYNA" (4) uses 22, "TEKRAR
            // DENE" (11) uses 17.
            OynaMetin.FontSize = metin.Length > 6 ? 17 : 22;
            OynaIkon.Text = ikon;
            OynaDugme.IsEnabled = etkin;
        }

        void Durum(string baslik, string ayrinti, bool uyari = false)
        {
            DurumBaslik.Text = baslik;
            // Warnings use a fixed orange brush; normal text uses the "Yazi" resource, which
            // FindResource throws on if it is absent.
            DurumBaslik.Foreground = uyari ? new SolidColorBrush(Color.FromRgb(0xFF, 0xA0, 0x7A)) : (Brush)FindResource("Yazi");
            AyrintiMetin.Text = ayrinti;
        }

        /// <summary>
        /// Runs on the UI thread every 250 ms while the worker writes the counters;
        /// Interlocked.Read gives whole 64-bit values even on 32-bit processes.
        /// </summary>
        void IlerlemeYenile()
        {
            var u = guncelleyici;
            long bayt = Interlocked.Read(ref u.Indirilen), toplam = Interlocked.Read(ref u.Toplam);
            long bitti = Interlocked.Read(ref u.DosyaBitti), dosyaToplam = Interlocked.Read(ref u.DosyaToplam);

            DurumBaslik.Text = u.Asama;
            // Resets the colour, since an earlier warning may have tinted the title.
            DurumBaslik.Foreground = (Brush)FindResource("Yazi");
            // The bar is clamped to 1 and stays at 0 while the total is unknown.
            Cubuk.Value = toplam > 0 ? Math.Min(1, (double)bayt / toplam) : 0;

            if (u.IndirmeAsamasi)
            {
                var simdi = DateTime.UtcNow;
                double gecen = (simdi - sonZaman).TotalSeconds;
                // A new speed sample is taken only after more than 0.2 s; sooner ticks reuse the
                // last speed. The instantaneous rate is floored at 0.
                if (gecen > 0.2)
                {
                    double ani = Math.Max(0, (bayt - sonBayt) / gecen);
                    // Exponential smoothing: the first sample is taken as is, later ones weigh 80%
                    // old and 20% new. With hiz 1,000,000 and ani 2,000,000 the new speed is
                    // 1,200,000.
                    hiz = hiz <= 0 ? ani : hiz * 0.8 + ani * 0.2;
                    sonBayt = bayt; sonZaman = simdi;
                }
                // Remaining time is shown only above 1 B/s; 50 MB left at 5 MB/s gives 10 s.
                TimeSpan? kalan = hiz > 1 ? TimeSpan.FromSeconds((toplam - bayt) / hiz) : (TimeSpan?)null;
                HizMetin.Text = Boyut((long)hiz) + "/sn" + (kalan.HasValue ? "  ·  kalan " + Sure(kalan.Value) : "");
                AyrintiMetin.Text = bitti + "/" + dosyaToplam + " dosya  ·  " + Boyut(bayt) + " / " + Boyut(toplam);
            }
            else
            {
                // Outside the download phase the sample point keeps moving, so the first download
                // tick does not count bytes from an earlier phase.
                sonBayt = bayt; sonZaman = DateTime.UtcNow;
                // The percentage is truncated from the bar value: 0.629 shows "62%".
                HizMetin.Text = toplam > 0 ? ((int)(Cubuk.Value * 100)).ToString(Tr) + "%" : "";
                AyrintiMetin.Text = dosyaToplam > 0 ? bitti + "/" + dosyaToplam + " dosya denetlendi" : "";
            }
        }

        /// <summary>
        /// Uses 1024-based units with a threshold at each step; 3,000,000 bytes is 2.86 MB and
        /// prints "2,9 MB" with the Turkish comma.
        /// </summary>
        public static string Boyut(long b)
        {
            if (b < 1024) return b + " B";
            if (b < 1024 * 1024) return (b / 1024.0).ToString("0", Tr) + " KB";
            if (b < 1024L * 1024 * 1024) return (b / 1048576.0).ToString("0.0", Tr) + " MB";
            return (b / 1073741824.0).ToString("0.00", Tr) + " GB";
        }

        /// <summary>
        /// Shows hours and minutes, then minutes and seconds, then seconds only with a floor of 1;
        /// 72 s gives "1 dk 12 sn" and 0.4 s gives "1 sn".
        /// </summary>
        static string Sure(TimeSpan t)
        {
            if (t.TotalHours >= 1) return (int)t.TotalHours + " sa " + t.Minutes + " dk";
            if (t.TotalMinutes >= 1) return (int)t.TotalMinutes + " dk " + t.Seconds + " sn";
            return Math.Max(1, t.Seconds) + " sn";
        }

        // ---- Haberler / bildirimler ------------------------------------------------

        void HaberGoster()
        {
            // Redraws everything from the current news object; at most three announcements are
            // listed, and the link buttons are hidden when their link is null.
            BaslikMetin.Text = haber.Baslik;
            AltBaslikMetin.Text = haber.AltBaslik;
            DuyuruListesi.ItemsSource = haber.Duyurular.Take(3).ToList();
            DiscordDugme.Visibility = DiscordMenu.Visibility = haber.Discord != null ? Visibility.Visible : Visibility.Collapsed;
            KayitDugme.Visibility = haber.Kayit != null ? Visibility.Visible : Visibility.Collapsed;

            string etiket; Color renk;
            // Any unrecognised or missing status string shows the unknown label in grey.
            switch (haber.Durum)
            {
                case "acik": etiket = "Sunucu açık"; renk = Color.FromRgb(0x3D, 0xDC, 0x84); break;
                case "bakim": etiket = "Bakımda"; renk = Color.FromRgb(0xF5, 0xC4, 0x51); break;
                case "kapali": etiket = "Sunucu kapalı"; renk = Color.FromRgb(0xF0, 0x52, 0x5A); break;
                default: etiket = "Bilinmiyor"; renk = Color.FromRgb(0x8B, 0x94, 0xA7); break;
            }
            DurumMetin.Text = etiket;
            DurumNokta.Fill = new SolidColorBrush(renk);
            // The halo reuses the status colour at alpha 80 out of 255.
            DurumHalka.Fill = new SolidColorBrush(Color.FromArgb(80, renk.R, renk.G, renk.B));
            // A negative player count shows a dash instead of a number.
            CevrimiciSayi.Text = haber.Cevrimici >= 0 ? haber.Cevrimici.ToString("N0", Tr) : "—";
            DurumMesajMetin.Text = haber.DurumMesaj ?? "";
            DurumMesajMetin.Visibility = string.IsNullOrEmpty(haber.DurumMesaj) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Each link first goes through Haberler.GuvenliLink, and a null result opens nothing.
        /// Shell execute opens it with the system's default handler; failures are only logged.
        /// </summary>
        static void Ac(string url)
        {
            url = Haberler.GuvenliLink(url);
            if (url == null) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { App.Log("link: " + ex.Message); }
        }

        // ---- Pencere ---------------------------------------------------------------

        void Baslik_Surukle(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException when the left button is not down; the
            // exception is swallowed so a click during a state change does nothing.
            if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch (InvalidOperationException) { }
        }

        void Kucult_Tikla(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        void Kapat_Tikla(object s, RoutedEventArgs e)
        {
            // Asks only while an update runs, and any answer other than Yes keeps the window open.
            if (calisiyor && MessageBox.Show(this,
                    "Güncelleme sürüyor. Kapatılsın mı? (Bir sonraki açılışta kaldığı yerden devam eder.)",
                    "ObvaNia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Cancelling the token lets the worker stop before the window closes.
            iptal.Cancel();
            Close();
        }

        void Site_Tikla(object s, RoutedEventArgs e) => Ac(haber.Site);
        void Discord_Tikla(object s, RoutedEventArgs e) => Ac(haber.Discord);
        void Kayit_Tikla(object s, RoutedEventArgs e) => Ac(haber.Kayit);
        /// <summary>
        /// The clicked element's Tag is expected to hold the announcement link as a string.
        /// </summary>
        void Duyuru_Tikla(object s, MouseButtonEventArgs e) => Ac((s as FrameworkElement)?.Tag as string);

        /// <summary>
        /// Repair is refused while an update runs or while Updater.OyunAcikMi reports the game as
        /// running. When there is no manifest, null is passed as the game name.
        /// </summary>
        async void Onar_Tikla(object s, RoutedEventArgs e)
        {
            if (calisiyor) return;
            if (Updater.OyunAcikMi(guncelleyici.SonManifest != null ? guncelleyici.SonManifest.OyunExe : null))
            { Durum("Onarım için önce oyunu kapatın.", "", uyari: true); return; }
            await GuncellemeBaslat(true);
        }

        async void Oyna_Tikla(object s, RoutedEventArgs e)
        {
            // In the retry state the button reruns a normal update instead of launching.
            if (tekrarDene) { await GuncellemeBaslat(false); return; }
            if (!oynanabilir || calisiyor) return;
            string exe = Path.Combine(guncelleyici.OyunKok,
                (guncelleyici.SonManifest != null ? guncelleyici.SonManifest.OyunExe : "Metin2Release.exe").Replace('/', '\\'));

            OynaDurumu("BİLET ALINIYOR", "", false);
            string bilet = null, biletHata = null;

            // The ticket is fetched off the UI thread; the lambda writes the captured locals,
            // which are read after the await.
            await Task.Run(() => { bilet = Bilet.Al(out biletHata); });
            if (bilet == null)
            {
                OynaDurumu("OYNA", "", true);
                var cevap = MessageBox.Show(this,
                    "Giriş bileti alınamadı:\n" + biletHata + "\n\n" +
                    "Bilet olmadan oyuna giriş genellikle reddedilir. İnternet bağlantınızı kontrol edip tekrar deneyin.\n\n" +
                    "Yine de başlatılsın mı?",
                    "ObvaNia", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (cevap != MessageBoxResult.Yes) { Durum("Oyun başlatılmadı.", biletHata, uyari: true); return; }
                // If the user proceeds without a ticket, the literal "yok" is passed on as the
                // ticket.
                bilet = "yok";
            }

            try
            {
                Process p;
                try
                {
                    // The first launch attempt is made without elevation (the third argument is
                    // false).
                    p = Updater.OyunuBaslat(exe, guncelleyici.OyunKok, false, bilet);
                }
                catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 740)
                {
                    // The error this filter matches is the one the code treats as needing admin
                    // rights: the user is asked, and on Yes the launch is repeated with elevation.
                    App.Log("oyun: yukseltme gerekli (740), kullaniciya soruluyor");
                    var cevap = MessageBox.Show(this,
                        "Oyun dosyası yönetici izni istiyor ve normal yetkiyle başlatılamadı.\n\n" +
                        "Yönetici olarak başlatılsın mı? (Windows onay penceresi açılır.)",
                        "ObvaNia", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                    if (cevap != MessageBoxResult.Yes)
                    {
                        Durum("Oyun başlatılmadı.", "Yönetici izni gerekiyordu; vazgeçildi.", uyari: true);
                        OynaDurumu("OYNA", "\uE768", true);
                        return;
                    }
                    p = Updater.OyunuBaslat(exe, guncelleyici.OyunKok, true, bilet);
                }
                App.Log("oyun baslatildi" + (p != null ? " pid=" + p.Id : ""));
                OynaDurumu("BAŞLATILIYOR", "", false);
                // A short pause keeps the starting message visible before the launcher closes
                // itself.
                await Task.Delay(1500);
                Close();
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // This code can come from the elevated retry and is treated as the user declining
                // the consent prompt, so the play button is restored.
                Durum("Oyun başlatılmadı.", "Windows onay penceresinde izin verilmedi.", uyari: true);
                OynaDurumu("OYNA", "\uE768", true);
            }
            catch (Exception ex)
            {
                App.Log("oyun baslatilamadi: " + ex.Message);
                Durum("Oyun başlatılamadı.", ex.Message, uyari: true);
                OynaDurumu("OYNA", "\uE768", true);
            }
        }

        // ---- Ayarlar ---------------------------------------------------------------

        void Ayarlar_Tikla(object s, RoutedEventArgs e)
        {
            // Settings are rebuilt and reread from disk on every open; a read failure is logged
            // and the values already in the object are shown.
            AyarHata.Visibility = Visibility.Collapsed;
            try { ayar = new OyunAyarlari(guncelleyici.OyunKok); ayar.Oku(); }
            catch (Exception ex) { App.Log("ayar okunamadi: " + ex.Message); }

            var liste = OyunAyarlari.Cozunurlukler.Select(c => c[0] + " × " + c[1]).ToList();
            string mevcut = ayar.Genislik + " × " + ayar.Yukseklik;
            // A current resolution that is not in the preset list is inserted at the top so it can
            // be selected; entries must match the exact "W × H" text.
            if (!liste.Contains(mevcut)) liste.Insert(0, mevcut);
            CozunurlukSecim.ItemsSource = liste;
            CozunurlukSecim.SelectedItem = mevcut;

            PencereSecim.IsChecked = ayar.Pencere;
            TamEkranSecim.IsChecked = !ayar.Pencere;
            MuzikSecim.Value = ayar.MuzikSes;
            EfektSecim.Value = ayar.EfektSes;
            // Called by hand because setting a slider to its existing value raises no change
            // event, which would leave the labels stale.
            Ses_Degisti(null, null);

            var diller = ayar.Diller();
            DilSecim.ItemsSource = diller;
            // Falls back to the first language when the saved code matches none.
            DilSecim.SelectedItem = diller.FirstOrDefault(d => d.Kod == ayar.DilKodu) ?? diller[0];

            AyarKatmani.Visibility = Visibility.Visible;
        }

        void Ses_Degisti(object s, RoutedPropertyChangedEventArgs<double> e)
        {
            // The handler can fire while the XAML loads, before the label blocks exist.
            if (MuzikDeger == null || EfektDeger == null) return;
            MuzikDeger.Text = ((int)Math.Round(MuzikSecim.Value)) + "%";
            // Effect level 0 shows the word for off; any other level shows as "n/5".
            EfektDeger.Text = ((int)Math.Round(EfektSecim.Value)) == 0 ? "kapalı" : ((int)Math.Round(EfektSecim.Value)) + "/5";
        }

        void AyarVazgec_Tikla(object s, RoutedEventArgs e) => AyarKatmani.Visibility = Visibility.Collapsed;

        void AyarKaydet_Tikla(object s, RoutedEventArgs e)
        {
            try
            {
                // Parses the "W × H" text back; "1920 × 1080" gives 1920 and 1080. Malformed text,
                // or values outside 640×480 to 7680×4320, leave the previous resolution unchanged.
                var parca = ((string)CozunurlukSecim.SelectedItem ?? "").Split('×');
                if (parca.Length == 2 && int.TryParse(parca[0].Trim(), out int g) && int.TryParse(parca[1].Trim(), out int y)
                    && g >= 640 && y >= 480 && g <= 7680 && y <= 4320) { ayar.Genislik = g; ayar.Yukseklik = y; }
                ayar.Pencere = PencereSecim.IsChecked == true;
                ayar.MuzikSes = (int)Math.Round(MuzikSecim.Value);
                ayar.EfektSes = (int)Math.Round(EfektSecim.Value);
                // The selected language is passed as is; the cast yields null if the selection is
                // not a Dil.
                ayar.Kaydet(DilSecim.SelectedItem as OyunAyarlari.Dil);
                AyarKatmani.Visibility = Visibility.Collapsed;
                Durum("Ayarlar kaydedildi.", ayar.Genislik + "×" + ayar.Yukseklik + (ayar.Pencere ? ", pencere" : ", tam ekran"));
            }
            catch (Exception ex)
            {
                // On failure the overlay stays open and shows the error instead of closing.
                AyarHata.Text = "Kaydedilemedi: " + ex.Message;
                AyarHata.Visibility = Visibility.Visible;
            }
        }

        /* ---- Onizleme kare'leri: video/tanitim amacli ornek gorunum ----------------- */

        public void OrnekDoldur(bool ayarlarAcik)
        {
            // Fills fixed sample news, progress and button text without any network access, for a
            // preview screen. With ayarlarAcik set, it also shows the ready state with the
            // settings overlay open.
            haber = new Haberler
            {
                Baslik = "Sezon 1 başladı!",
                AltBaslik = "1-120 kolay sunucu, sunucu taraflı oto av ve haftalık etkinlikler. Güncellemeler otomatik yüklenir; hazır olduğunda OYNA'ya bas.",
                Discord = "https://discord.gg/example",
                Kayit = "https://obvania.example/kayit",
                Durum = "acik",
                Cevrimici = 1284,
                DurumMesaj = "CH1-CH4 aktif · Lonca savaşı 21:00"
            };
            haber.Duyurular.Add(new Duyuru { Etiket = "Güncelleme", Tarih = "21.11.2026", Baslik = "Battle Pass Sezon 1", Ozet = "30 kademeli ödül yolu, günlük görevler ve özel kozmetikler." });
            haber.Duyurular.Add(new Duyuru { Etiket = "Etkinlik", Tarih = "20.11.2026", Baslik = "Hafta sonu PvP turnuvası", Ozet = "Cumartesi 20:00'de arena açılıyor. İlk üçe özel unvan." });
            haber.Duyurular.Add(new Duyuru { Etiket = "Bakım", Tarih = "19.11.2026", Baslik = "Denge yaması 1.2", Ozet = "Sınıf hasar dengesi ve pazar aramasında iyileştirmeler." });
            HaberGoster();

            SurumMetin.Text = "Launcher v" + 4 + "  ·  Yama #12";
            DurumBaslik.Text = "Güncelleme indiriliyor...";
            Cubuk.Value = 0.62;
            HizMetin.Text = "8,4 MB/sn  ·  kalan 1 dk 12 sn";
            AyrintiMetin.Text = "7/12 dosya  ·  412,6 MB / 668,0 MB";
            OynaDurumu("GÜNCELLENİYOR", "\uE895", false);

            if (ayarlarAcik)
            {
                CozunurlukSecim.ItemsSource = new[] { "1920 × 1080" };
                CozunurlukSecim.SelectedIndex = 0;
                PencereSecim.IsChecked = true;
                MuzikSecim.Value = 70;
                EfektSecim.Value = 4;
                DilSecim.ItemsSource = new[] { new OyunAyarlari.Dil { Ad = "Türkçe", Kod = "tr", KodSayfasi = "1254" } };
                DilSecim.SelectedIndex = 0;
                AyarKatmani.Visibility = Visibility.Visible;
                Cubuk.Value = 1;
                DurumBaslik.Text = "Oyun güncel. İyi oyunlar!";
                HizMetin.Text = "";
                AyrintiMetin.Text = "1.204 dosya doğrulandı";
                OynaDurumu("OYNA", "\uE768", true);
            }
        }

        /// <summary>Pencereyi PNG olarak kaydeder.</summary>
        public void PngKaydet(string yol)
        {
            // UpdateLayout makes ActualWidth and ActualHeight current. With S at 1 the render is
            // at 96 DPI, so the pixel size equals the window's size in device-independent units.
            UpdateLayout();
            const double S = 1;
            var bmp = new RenderTargetBitmap((int)(ActualWidth * S), (int)(ActualHeight * S), 96 * S, 96 * S, PixelFormats.Pbgra32);
            bmp.Render(this);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var f = File.Create(yol))
                enc.Save(f);
        }
    }
}
