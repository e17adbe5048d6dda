/*
 * Runs the built exe under mono from a client folder and lets it update itself: the server offers
 * the same exe with extra bytes in the manifest's updater block, plus one data file. After --AUTO
 * the test waits for every process from that folder to end, then checks the exe was replaced, no
 * .velho copy remains, the data file is installed and the log names both steps. Reading /proc
 * limits it to Linux.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using EldeZo.Stubs;
using Xunit;

namespace EldeZo
{
    public class ExeTestes
    {
        /// <summary>
        /// Whether any process runs from the folder (Linux: read from /proc).
        /// </summary>
        static bool RodaDe(string pasta) => Directory.GetDirectories("/proc").Any(d =>
        {
            // Folders without a readable cmdline, or whose process has already ended, count as no
            // match.
            try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(pasta); } catch { return false; }
        });

        [Fact]
        public void AutoAtualizaReiniciaTerminaESaiComZero()
        {
            string srv = Ajuda.Pasta(), cli = Ajuda.Pasta();
            Directory.CreateDirectory(Path.Combine(cli, "System"));
            string exe = Path.Combine(cli, "SelsaRel.exe");
            File.Copy(typeof(Janela).Assembly.Location, exe);
            // The same exe with a few bytes appended still runs, and its hash differs.
            byte[] novo = File.ReadAllBytes(exe).Concat(Encoding.ASCII.GetBytes("novo")).ToArray();
            File.WriteAllBytes(Path.Combine(srv, "SelsaRel.exe"), novo);
            // The updater block ends with a comma, as Publicar needs of extra.
            Ajuda.Publicar(srv, "\"updater\":{\"arquivo\":\"SelsaRel.exe\",\"versao\":\"2\",\"sha256\":\"" + Ajuda.Sha(novo) + "\",\"tamanho\":" + novo.Length + "},",
                "System/l2.ini", Encoding.ASCII.GetBytes("[URL]"));

            int porta = Ajuda.PortaLivre();
            using (new Servidor(srv, porta))
            using (Process pr = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --AUTO --base http://127.0.0.1:" + porta + "/") { UseShellExecute = false }))
            {
                // The first process must end within 60 s with exit code 0.
                Assert.True(pr.WaitForExit(60000));
                Assert.Equal(0, pr.ExitCode);
                // The relaunched exe closes by itself only after a finished run (--auto).
                Ajuda.Esperar(() => !RodaDe(cli), 60);
            }
            Assert.Equal(novo, File.ReadAllBytes(exe));
            Assert.False(File.Exists(exe + ".velho"));
            Assert.Equal("[URL]", File.ReadAllText(Path.Combine(cli, "System", "l2.ini")));
            string log = File.ReadAllText(Path.Combine(cli, "SelsaRel.log"));
            Assert.Contains("updater novo: 2", log);
            Assert.Contains("instalado: System/l2.ini", log);
        }
    }
}
