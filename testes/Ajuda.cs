/*
 * Test helpers: unique temp folders, loopback ports, SHA-256 hex and gzip, publishing a server
 * folder in the layout the updater reads, waiting while window messages keep flowing, and a
 * one-shot HTTP responder whose answer can be held back. The assembly attribute runs the tests one
 * at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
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
            // The GUID makes each folder unique; nothing here deletes it afterwards.
            string d = Path.Combine(Path.GetTempPath(), "selsarel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int PortaLivre()
        {
            // Port 0 lets the system pick a free port, which is read and then released for the
            // caller to bind, or left unbound so connections to it fail.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        /// <summary>
        /// Lowercase hex without dashes, 64 characters, the form the manifest accepts.
        /// </summary>
        public static string Sha(byte[] b) => BitConverter.ToString(SHA256.Create().ComputeHash(b)).Replace("-", "").ToLowerInvariant();

        public static byte[] Gz(byte[] b)
        {
            var ms = new MemoryStream();
            // Disposing the GZipStream writes the gzip ending first; ToArray still works on the
            // closed MemoryStream.
            using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(b, 0, b.Length);
            return ms.ToArray();
        }

        /// <summary>
        /// Publishes files as the server holds them: arquivos/PATH.gz and manifesto.json listing them
        /// (a path starting with "!" is preserved). Extra goes into the manifest as it is.
        /// </summary>
        public static void Publicar(string srv, string extra, params object[] caminhoEDados)
        {
            var itens = new StringBuilder();
            // Arguments alternate path and bytes, so ("!System/a.ini", data) writes
            // arquivos/System/a.ini.gz and a preserved item for System/a.ini.
            for (int i = 0; i < caminhoEDados.Length; i += 2)
            {
                string c = ((string)caminhoEDados[i]).TrimStart('!');
                byte[] b = (byte[])caminhoEDados[i + 1], gz = Gz(b);
                string arq = Path.Combine(srv, "arquivos", c + ".gz");
                Directory.CreateDirectory(Path.GetDirectoryName(arq));
                File.WriteAllBytes(arq, gz);
                // Size and hash are of the uncompressed bytes, gz is the compressed length.
                itens.Append(i > 0 ? "," : "").Append("{\"caminho\":\"" + c + "\",\"tamanho\":" + b.Length + ",\"gz\":" + gz.Length
                    + ",\"sha256\":\"" + Sha(b) + "\"" + (((string)caminhoEDados[i])[0] == '!' ? ",\"modo\":\"preservar\"" : "") + "}");
            }
            // Extra goes in before "arquivos", so a non-empty extra must end with a comma.
            File.WriteAllText(Path.Combine(srv, "manifesto.json"), "{\"formato\":1,\"versao\":\"v1\"," + extra + "\"arquivos\":[" + itens + "]}");
        }

        /// <summary>
        /// Waits for a condition while the window's messages keep flowing on this thread.
        /// </summary>
        public static void Esperar(Func<bool> cond, int segundos = 30)
        {
            var r = Stopwatch.StartNew();
            while (!cond())
            {
                // Fails the test once the time is up instead of hanging.
                Assert.True(r.Elapsed.TotalSeconds < segundos, "tempo esgotado");
                // Pumping messages lets the window's timer tick and paint on this thread, which is
                // what fills Areas.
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
            /// <summary>
            /// Starts set, so the answer goes out at once unless the test resets it first.
            /// </summary>
            public readonly ManualResetEventSlim Liberar = new ManualResetEventSlim(true);
            public volatile bool Pedido;
            /// <summary>
            /// Valid once the constructor has started the listener.
            /// </summary>
            public string Base => "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/";

            public UmaResposta(string corpo)
            {
                l.Start();
                new Thread(() =>
                {
                    using (TcpClient c = l.AcceptTcpClient())
                    using (NetworkStream s = c.GetStream())
                    {
                        // A single read takes the request; Pedido then tells the test the client
                        // is waiting for its answer.
                        s.Read(new byte[8192], 0, 8192);
                        Pedido = true;
                        Liberar.Wait();
                        byte[] b = Encoding.UTF8.GetBytes(corpo);
                        // "Connection: close" with Content-Length lets the client read the body
                        // and finish; only this one connection is served before the listener
                        // stops.
                        byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + b.Length + "\r\nConnection: close\r\n\r\n");
                        s.Write(h, 0, h.Length); s.Write(b, 0, b.Length);
                    }
                    l.Stop();
                }) { IsBackground = true }.Start();
            }
        }
    }
}
