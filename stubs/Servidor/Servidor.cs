// Stand-in for the update server, which is static hosting of manifesto.json, arquivos/<path>.gz and
// the updater exe: serves one folder on http://127.0.0.1:PORT/. A GET gives 200 with the file,
// "Range: bytes=N-" gives 206 with the rest, and a missing file gives 404.
// Start: mono Servidor.exe FOLDER PORT
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace EldeZo.Stubs
{
    public class Servidor : IDisposable
    {
        readonly string pasta;
        readonly HttpListener http = new HttpListener();

        public Servidor(string pasta, int porta)
        {
            this.pasta = Path.GetFullPath(pasta);
            http.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            http.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        void Atender()
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                try { c = http.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Responder(c));
            }
        }

        void Responder(HttpListenerContext c)
        {
            try
            {
                string arq = Path.GetFullPath(Path.Combine(pasta, Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/')));
                if (!arq.StartsWith(pasta + Path.DirectorySeparatorChar) || !File.Exists(arq)) { c.Response.StatusCode = 404; return; }
                byte[] b = File.ReadAllBytes(arq);
                string range = c.Request.Headers["Range"];
                long de;
                if (range != null && range.StartsWith("bytes=") && range.EndsWith("-")
                    && long.TryParse(range.Substring(6, range.Length - 7), out de) && de < b.Length)
                {
                    c.Response.StatusCode = 206;
                    c.Response.AddHeader("Content-Range", "bytes " + de + "-" + (b.Length - 1) + "/" + b.Length);
                }
                else de = 0;
                c.Response.ContentLength64 = b.Length - de;
                c.Response.OutputStream.Write(b, (int)de, (int)(b.Length - de));
            }
            catch (Exception ex) { Console.Error.WriteLine(c.Request.Url + ": " + ex.Message); }
            finally { c.Response.Close(); }
        }

        public void Dispose() { http.Close(); }

        static void Main(string[] a)
        {
            using (new Servidor(a[0], int.Parse(a[1])))
            {
                Console.WriteLine("servindo " + Path.GetFullPath(a[0]) + " em http://127.0.0.1:" + a[1] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
