/*
 * Gives tests an HTTP server and scratch folders. The constructor picks a free loopback port,
 * starts the listener on it and answers requests on a background thread. Yaz places the files that
 * this thread then serves, and Dispose closes the listener, which ends the loop, and deletes the
 * folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NormeTo.Tests
{
    /// <summary>
    /// The patch server of the tests: a temporary folder served as static files over HttpListener
    /// on 127.0.0.1. Istenen holds every requested path.
    /// </summary>
    sealed class YamaSunucu : IDisposable
    {
        public readonly string Klasor = GeciciKlasor();
        public readonly string Url;
        /// <summary>
        /// A concurrent queue, since the listener thread adds to it while test code reads it.
        /// </summary>
        public readonly ConcurrentQueue<string> Istenen = new ConcurrentQueue<string>();
        readonly HttpListener dinleyici = new HttpListener();

        public YamaSunucu()
        {
            Url = "http://127.0.0.1:" + BosPort() + "/";
            dinleyici.Prefixes.Add(Url);
            dinleyici.Start();
            new Thread(Dinle) { IsBackground = true }.Start();
        }

        public static string GeciciKlasor()
        {
            // A GUID in the name keeps tests running in parallel from sharing a folder.
            string k = Path.Combine(Path.GetTempPath(), "normeto-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(k);
            return k;
        }

        public static int BosPort()
        {
            // Port 0 makes the system pick a free port, which is read back before the listener is
            // stopped so the caller can bind to it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Yaz(string yol, byte[] veri)
        {
            // yol may contain '/' subfolders, which are created before the file is written.
            string tam = Path.Combine(Klasor, yol);
            Directory.CreateDirectory(Path.GetDirectoryName(tam));
            File.WriteAllBytes(tam, veri);
        }

        void Dinle()
        {
            while (true)
            {
                HttpListenerContext c;
                // Closing the listener makes GetContext throw, which ends the thread.
                try { c = dinleyici.GetContext(); } catch (Exception) { return; }
                // The path is unescaped and stripped of its leading '/', then recorded before the
                // lookup, so requests for absent files are counted too.
                string yol = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
                Istenen.Enqueue(yol);
                string tam = Path.Combine(Klasor, yol);
                if (File.Exists(tam))
                {
                    byte[] b = File.ReadAllBytes(tam);
                    // Setting the length before writing sends the body with a known size.
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                }
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }

        public void Dispose()
        {
            dinleyici.Close();
            try { Directory.Delete(Klasor, true); } catch (Exception) { }
        }
    }
}
