/*
 * Fetches a one-time login ticket. Al resolves the ticket address to at most three IPv4 addresses
 * and hands each in turn to Iste, which opens its own TCP and TLS connection, sends an empty
 * HTTP/1.0 POST and reads the whole reply until the server closes it. Only connection-level
 * failures move on to the next address, while any server reply, accepted or refused, ends the
 * loop. Callers get a ticket string, or null with a user-facing message in hata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

// Oyun girişi için tek kullanımlık bilet: launcher siteye HTTPS üzerinden
// POST isteği gönderir, site geçerli bir bilet döndürürse o kullanılır.
namespace NormeTo
{
    internal static class Bilet
    {
        /// <summary>
        /// Mutable at run time, and Al reads it on every call, so changing it redirects the next
        /// request; anything but an absolute https URI makes Al return null.
        /// </summary>
        public static string Adres = VarsayilanAdres;
        public const string VarsayilanAdres = "https://obvania.example/api/launcher/bilet";
        private const int AzamiYanit = 16 * 1024;
        /// <summary>
        /// Accepted tickets are 32 to 64 characters of letters, digits, underscore or hyphen;
        /// anything else in the reply counts as a refusal.
        /// </summary>
        private static readonly Regex Bicim = new Regex(@"^[A-Za-z0-9_-]{32,64}$");

        public static string Al(out string hata)
        {
            hata = null;
            try
            {
                Uri u = new Uri(Adres);
                if (u.Scheme != Uri.UriSchemeHttps) { hata = "Bilet adresi https değil."; return null; }

                IPAddress[] adaylar = Dns.GetHostAddresses(u.DnsSafeHost)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .Take(3).ToArray();
                if (adaylar.Length == 0) { hata = "Siteye IPv4 ile ulaşılamadı (DNS)."; return null; }
                Exception son = null;
                // A return from Iste, including null for a refused ticket, leaves the loop at
                // once; exceptions outside this filter skip the remaining addresses and reach the
                // outer catch.
                foreach (IPAddress ip in adaylar)
                    try { return Iste(u, ip, out hata); }
                    catch (Exception ex) when (ex is IOException || ex is SocketException || ex is TimeoutException || ex is AggregateException)
                    {
                        // task.Wait() hatayı AggregateException içine sarar; asıl neden loglanır.
                        son = (ex is AggregateException && ex.InnerException != null) ? ex.InnerException : ex;
                        App.Log("bilet: " + ip + " baglanti hatasi: " + son.Message);
                    }
                // Reached only when every candidate failed with a filtered exception; the last
                // cause is shown.
                hata = "Siteye bağlanılamadı" + (son != null ? ": " + son.Message : ".");
                return null;
            }
            catch (Exception ex)
            {
                App.Log("bilet: hata " + ex.GetType().Name + ": " + ex.Message);
                hata = "Giriş bileti alınamadı: " + ex.Message; return null;
            }
        }

        private static string Iste(Uri u, IPAddress ip, out string hata)
        {
            hata = null;
            using (TcpClient tcp = new TcpClient(AddressFamily.InterNetwork))
            {
                // The connect is waited on for 10 seconds, after which only the 15-second send and
                // receive timeouts bound the exchange.
                if (!tcp.ConnectAsync(ip, u.Port).Wait(10000))
                    throw new TimeoutException("bağlantı zaman aşımı");
                tcp.ReceiveTimeout = 15000; tcp.SendTimeout = 15000;
                using (SslStream ssl = new SslStream(tcp.GetStream(), false))
                {
                    ssl.AuthenticateAsClient(u.DnsSafeHost);
                    string istek = "POST " + u.PathAndQuery + " HTTP/1.0\r\n"
                        + "Host: " + u.Host + "\r\n"
                        + "User-Agent: ObvaNia-Launcher/" + 4 + "\r\n"
                        + "Accept: application/json\r\n"
                        + "X-NormeTo: 1\r\n"
                        + "Content-Length: 0\r\n"
                        + "Connection: close\r\n\r\n";
                    byte[] ib = Encoding.ASCII.GetBytes(istek);
                    ssl.Write(ib, 0, ib.Length); ssl.Flush();
                    using (MemoryStream ms = new MemoryStream())
                    {
                        byte[] buf = new byte[4096]; int n;
                        // With HTTP/1.0 and Connection: close the reply ends when Read returns 0;
                        // the size check runs after each chunk, so a reply over 16 KiB throws
                        // instead of growing the buffer.
                        while ((n = ssl.Read(buf, 0, buf.Length)) > 0)
                        { ms.Write(buf, 0, n); if (ms.Length > AzamiYanit) throw new IOException("yanıt çok büyük"); }
                        string ham = Encoding.UTF8.GetString(ms.ToArray());
                        int bas = ham.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                        if (bas < 0) throw new IOException("geçersiz yanıt");
                        // The header terminator found above contains a CRLF, so the first line
                        // always exists; for "HTTP/1.1 200 OK" the second space-separated part
                        // gives kod 200, and an unparsable status leaves kod at 0.
                        string durum = ham.Substring(0, ham.IndexOf("\r\n", StringComparison.Ordinal));
                        string govde = ham.Substring(bas + 4);
                        string[] parcalar = durum.Split(' ');
                        int kod = 0;
                        if (parcalar.Length > 1) int.TryParse(parcalar[1], out kod);
                        Dictionary<string, object> j = null;
                        // A body that is not a JSON object leaves j null, which still leads to a
                        // message below rather than an exception.
                        try { j = Json.Coz(govde); } catch (Exception) { j = null; }
                        if (kod == 200 && j != null)
                        {
                            string t = Json.Metin(j, "bilet", null);
                            if (t != null && Bicim.IsMatch(t))
                            {
                                App.Log("bilet: alindi (omur " + Json.Sayi(j, "omur", 0) + " sn)");
                                return t;
                            }
                        }
                        string mesaj = j != null ? Json.Metin(j, "mesaj", null) : null;
                        App.Log("bilet: red HTTP " + kod + " " + (j != null ? Json.Metin(j, "hata", null) : "?"));
                        // A server-supplied message is shown only when non-empty and at most 200
                        // characters; otherwise a generic text with the status code is used.
                        hata = !string.IsNullOrEmpty(mesaj) && mesaj.Length <= 200 ? mesaj : ("Site bilet vermedi (HTTP " + kod + ").");
                        return null;
                    }
                }
            }
        }
    }
}
