using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldeZo
{
    static class Ajuda
    {
        public static string Pasta()
        {
            string d = Path.Combine(Path.GetTempPath(), "selsarel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Waits for a condition while the window's messages keep flowing on this thread.
        /// </summary>
        public static void Esperar(Func<bool> cond, int segundos = 30)
        {
            var r = Stopwatch.StartNew();
            while (!cond())
            {
                Assert.True(r.Elapsed.TotalSeconds < segundos, "tempo esgotado");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Answers one HTTP request on a loopback port, once the test lets it.
        /// </summary>
        public class UmaResposta
        {
            readonly TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            public readonly ManualResetEventSlim Liberar = new ManualResetEventSlim(true);
            public volatile bool Pedido;
            public string Base => "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/";

            public UmaResposta(string corpo)
            {
                l.Start();
                new Thread(() =>
                {
                    using (TcpClient c = l.AcceptTcpClient())
                    using (NetworkStream s = c.GetStream())
                    {
                        s.Read(new byte[8192], 0, 8192);
                        Pedido = true;
                        Liberar.Wait();
                        byte[] b = Encoding.UTF8.GetBytes(corpo);
                        byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + b.Length + "\r\nConnection: close\r\n\r\n");
                        s.Write(h, 0, h.Length); s.Write(b, 0, b.Length);
                    }
                    l.Stop();
                }) { IsBackground = true }.Start();
            }
        }
    }
}
