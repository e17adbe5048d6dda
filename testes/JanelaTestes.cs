/*
 * Drives a real Janela on the test thread: Abrir opens the log and shows the window, which starts
 * the worker, and Ajuda.Esperar pumps messages so timer ticks repaint and refill Areas. The tests
 * cover the retry button, news and link areas with a link click that fails, and closing mid-run,
 * each checking status and exit code.
 */
using System.IO;
using Xunit;

namespace EldeZo
{
    public class JanelaTestes
    {
        static Janela Abrir(string pasta, params string[] mais)
        {
            Log.Abrir(pasta);
            var a = new System.Collections.Generic.List<string> { "--pasta", pasta };
            a.AddRange(mais);
            var j = new Janela(new Opcoes(a.ToArray()));
            j.Show();
            return j;
        }

        [Fact]
        public void ErroMostraTentarDeNovoQueRodaOUpdateDeNovo()
        {
            string pasta = Ajuda.Pasta();
            // The missing System folder stops the run before any request to this port.
            var j = Abrir(pasta, "--base", "http://127.0.0.1:1/");
            // An area with an Id is the retry button, which appears only after the timer has seen
            // the worker end.
            Ajuda.Esperar(() => j.Areas.Exists(a => a.Id != null));
            Assert.True(j.p.Erro);
            Assert.Equal("Coloque o SelsaRel.exe na pasta do Lineage II, ao lado da pasta System.", j.p.Status);
            Assert.Equal(1, j.CodigoSaida);

            Directory.CreateDirectory(Path.Combine(pasta, "System"));
            // Now System exists, so the retried run gets as far as the server and fails to
            // connect.
            j.Clicar(j.Areas.Find(a => a.Id != null));
            Ajuda.Esperar(() => j.p.Status.StartsWith("Não foi possível falar com o servidor") && j.Areas.Exists(a => a.Id != null));
            // No worker is running, so this close goes through at once.
            j.Close();
            Assert.True(j.IsDisposed);
            Assert.Equal(1, j.CodigoSaida);
        }

        [Fact]
        public void MostraNoticiasELinksEOCliqueNaoDerrubaAJanela()
        {
            string pasta = Ajuda.Pasta();
            Directory.CreateDirectory(Path.Combine(pasta, "System"));
            var s = new Ajuda.UmaResposta("{\"formato\":1,\"versao\":\"v2\",\"links\":{\"Site\":\"https://site.example/\"}," +
                "\"noticias\":[{\"titulo\":\"Evento de Natal\",\"data\":\"20/12\",\"link\":\"https://site.example/natal\"},{\"titulo\":\"Sem link\"}],\"arquivos\":[]}");
            var j = Abrir(pasta, "--base", s.Base);
            // Two areas: the news item with a link and the Site button; the news without a link is
            // not clickable.
            Ajuda.Esperar(() => j.p.Pronto && j.Areas.Count == 2);
            Assert.Equal("Jogo atualizado. Bom jogo!", j.p.Status);
            // News areas come before link buttons because they are painted first.
            Assert.Equal(new[] { "https://site.example/natal", "https://site.example/" }, j.Areas.ConvertAll(a => a.Url).ToArray());

            // Mono cannot open a link; the failure is logged and the window stays.
            j.Clicar(j.Areas[1]);
            Assert.False(j.IsDisposed);
            Assert.Contains("https://site.example/", File.ReadAllText(Path.Combine(pasta, "SelsaRel.log")));
            j.Close();
            // A finished run not cancelled exits with 0, even without --auto.
            Assert.Equal(0, j.CodigoSaida);
        }

        [Fact]
        public void FecharDuranteORodarCancelaEAutoSaiComUm()
        {
            string pasta = Ajuda.Pasta();
            Directory.CreateDirectory(Path.Combine(pasta, "System"));
            var s = new Ajuda.UmaResposta("{\"formato\":1,\"arquivos\":[{\"caminho\":\"System/a.dat\",\"tamanho\":1,\"gz\":21," +
                "\"sha256\":\"0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef\"}]}");
            // Holding the answer keeps the worker waiting mid-request.
            s.Liberar.Reset();
            var j = Abrir(pasta, "--base", s.Base, "--auto");
            Ajuda.Esperar(() => s.Pedido);
            // Refused while the worker runs, and turned into a cancel.
            j.Close();
            Assert.False(j.IsDisposed);
            // Once released the worker finishes, and the next timer tick closes the window.
            s.Liberar.Set();
            Ajuda.Esperar(() => j.IsDisposed);
            Assert.Equal("Cancelado.", j.p.Status);
            // A cancelled run exits with 1 even though --auto was given.
            Assert.Equal(1, j.CodigoSaida);
        }
    }
}
