/*
 * Runs the Atualizador straight on the test thread, with no window, against the stub server
 * serving a temp folder, and checks Painel status, client files and the log. xUnit builds a new
 * instance for each test, so each gets fresh folders, port and server, and Dispose stops the
 * server. Rodar makes a new Painel on each run, so p always reflects the last run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using EldeZo.Stubs;
using Xunit;

namespace EldeZo
{
    public class AtualizadorTestes : IDisposable
    {
        readonly string srv = Ajuda.Pasta(), cli = Ajuda.Pasta();
        /// <summary>
        /// Not readonly: one test repoints it at a port with nothing listening.
        /// </summary>
        string url;
        readonly Servidor servidor;
        Painel p;

        public AtualizadorTestes()
        {
            int porta = Ajuda.PortaLivre();
            url = "http://127.0.0.1:" + porta + "/";
            servidor = new Servidor(srv, porta);
            // The client folder needs a System folder; without it the run stops with an error, as
            // JanelaTestes shows.
            Directory.CreateDirectory(Path.Combine(cli, "System"));
            // The log goes to SelsaRel.log in the client folder, which some tests read.
            Log.Abrir(cli);
        }

        public void Dispose() { servidor.Dispose(); }

        string Rodar(params string[] mais)
        {
            var a = new System.Collections.Generic.List<string> { "--pasta", cli, "--base", url };
            a.AddRange(mais);
            var op = new Opcoes(a.ToArray());
            p = new Painel();
            new Atualizador(op, p).Rodar(op.Completa);
            return p.Status;
        }

        /// <summary>
        /// Manifest paths use forward slashes; this maps them to the platform separator.
        /// </summary>
        string Cli(string c) => Path.Combine(cli, c.Replace('/', Path.DirectorySeparatorChar));
        string Gz(string c) => Path.Combine(srv, "arquivos", c + ".gz");
        static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

        [Fact]
        public void BaixaOQueMudouEFaltaEMantemOResto()
        {
            // Three cases at once: a file that matches, one that changed and one that is missing.
            Ajuda.Publicar(srv, "", "System/igual.dat", B("igual"), "System/mudou.dat", B("novo conteudo"), "Maps/falta.dat", B("mapa"));
            File.WriteAllText(Cli("System/igual.dat"), "igual");
            File.WriteAllText(Cli("System/mudou.dat"), "velho conteudo");
            // The matching file cannot be downloaded at all, so it must be kept as it is.
            File.Delete(Gz("System/igual.dat"));

            Assert.Equal("Atualização concluída. Bom jogo!", Rodar());
            Assert.Equal("novo conteudo", File.ReadAllText(Cli("System/mudou.dat")));
            Assert.Equal("mapa", File.ReadAllText(Cli("Maps/falta.dat")));
            // After success the file line is empty, the total bar is full and the SelsaRel.tmp
            // download folder is gone.
            Assert.Equal("", p.Arquivo);
            Assert.Equal(1, p.BarraTotal);
            Assert.False(Directory.Exists(Cli("SelsaRel.tmp")));
            // With nothing left to do, the second run reports a different message.
            Assert.Equal("Jogo atualizado. Bom jogo!", Rodar());
        }

        [Fact]
        public void CompletaNaoConfiaNoCache()
        {
            Ajuda.Publicar(srv, "", "System/a.dat", B("AAAA"));
            Assert.Equal("Atualização concluída. Bom jogo!", Rodar());
            // A whole second, which the file system keeps exactly.
            var t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(Cli("System/a.dat"), t);
            // Only the write time changed, and this run still finds nothing to download.
            Assert.Equal("Jogo atualizado. Bom jogo!", Rodar());
            // Same size and write time: only a full check sees the change.
            File.WriteAllText(Cli("System/a.dat"), "BBBB");
            File.SetLastWriteTimeUtc(Cli("System/a.dat"), t);
            Assert.Equal("Jogo atualizado. Bom jogo!", Rodar());
            // Only --completa downloads again, restoring AAAA.
            Assert.Equal("Atualização concluída. Bom jogo!", Rodar("--completa"));
            Assert.Equal("AAAA", File.ReadAllText(Cli("System/a.dat")));
        }

        [Fact]
        public void PreservadoSoBaixaQuandoFaltaOuOServidorMuda()
        {
            Ajuda.Publicar(srv, "", "!System/user.ini", B("padrao"), "!System/novo.ini", B("novo"));
            File.WriteAllText(Cli("System/user.ini"), "meu jeito");
            // The preserved file that already exists is kept even though it differs; the missing
            // one is downloaded.
            Assert.Equal("Atualização concluída. Bom jogo!", Rodar());
            Assert.Equal("meu jeito", File.ReadAllText(Cli("System/user.ini")));
            Assert.Equal("novo", File.ReadAllText(Cli("System/novo.ini")));

            // Changing the preserved file on the server makes the next run overwrite the local
            // copy.
            Ajuda.Publicar(srv, "", "!System/user.ini", B("padrao 2"), "!System/novo.ini", B("novo"));
            Assert.Equal("Atualização concluída. Bom jogo!", Rodar());
            Assert.Equal("padrao 2", File.ReadAllText(Cli("System/user.ini")));
        }

        [Fact]
        public void RetomaDoArquivoParcial()
        {
            byte[] dados = new byte[200000];
            // Seeded random bytes barely compress, so the .gz stays large enough to split.
            new Random(1).NextBytes(dados);
            Ajuda.Publicar(srv, "", "System/grande.dat", dados);
            byte[] gz = File.ReadAllBytes(Gz("System/grande.dat"));
            int meio = gz.Length / 2;
            Directory.CreateDirectory(Cli("SelsaRel.tmp"));
            // The partial download is named after the SHA-256 of the uncompressed content.
            File.WriteAllBytes(Path.Combine(Cli("SelsaRel.tmp"), Ajuda.Sha(dados) + ".gz"), gz.Take(meio).ToArray());
            // The server's first half is spoiled: only a resumed download gives a good file.
            Array.Clear(gz, 0, meio);
            File.WriteAllBytes(Gz("System/grande.dat"), gz);

            // Success here shows the run asked only for the bytes from the partial file's length
            // on, which the stub answers with 206.
            Assert.Equal("Atualização concluída. Bom jogo!", Rodar());
            Assert.Equal(dados, File.ReadAllBytes(Cli("System/grande.dat")));
        }

        [Fact]
        public void DefeitoCaminhoRecusadoEServidorForaViramMensagens()
        {
            const string DEFEITO = "Um arquivo chegou com defeito. Clique em TENTAR DE NOVO.";
            Ajuda.Publicar(srv, "", "System/a.dat", B("conteudo certo"));
            // A .gz of the same size that holds other content fails the hash check.
            File.WriteAllBytes(Gz("System/a.dat"), Ajuda.Gz(B("conteudo certa")));
            Assert.Equal(DEFEITO, Rodar());
            Assert.True(p.Erro);
            Assert.Contains("refazendo (defeito): System/a.dat", File.ReadAllText(Cli("SelsaRel.log")));
            // A file that fails the check is not installed.
            Assert.False(File.Exists(Cli("System/a.dat")));

            // A path leaving the client folder and the updater's own state file name are both
            // refused, with the same defect message.
            foreach (string recusado in new[] { "System/../../fora.dat", "SelsaRel.estado" })
            {
                Ajuda.Publicar(srv, "", recusado, B("x"));
                Assert.Equal(DEFEITO, Rodar());
            }

            // A port with no listener yields the connection error message.
            url = "http://127.0.0.1:" + Ajuda.PortaLivre() + "/";
            Assert.Equal("Não foi possível falar com o servidor de atualização. Confira a internet e tente de novo.", Rodar());
        }

        [Fact]
        public void JogoAbertoImpedeODownload()
        {
            Ajuda.Publicar(srv, "", "System/a.dat", B("a"));
            // A copy of the system sleep program runs for 30 s from System, so a process runs from
            // the client folder during the update.
            File.Copy("/bin/sleep", Cli("System/l2"));
            using (Process l2 = Process.Start(Cli("System/l2"), "30"))
            {
                // The message carries the number of files waiting.
                try { Assert.Equal("Feche o jogo para baixar a atualização (1 arquivo).", Rodar()); }
                finally { l2.Kill(); }
            }
        }
    }
}
