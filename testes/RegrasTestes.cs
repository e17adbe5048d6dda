/*
 * Unit tests of argument parsing in Opcoes and manifest checks in Manifesto.Ler, with no network
 * or window. Man wraps an optional updater block and a list of items in a manifest carrying links
 * and news, and Item assembles one item from raw JSON fragments so a test can leave out or break a
 * single field.
 */
using System.IO;
using Xunit;

namespace EldeZo
{
    public class RegrasTestes
    {
        [Fact]
        public void OpcoesLeFlagsSemCaixaEAceitaSoBaseSegura()
        {
            // Flags ignore case and the unknown --outra is ignored; the base gains a trailing
            // slash and the folder becomes absolute.
            var op = new Opcoes(new[] { "--AUTO", "--Completa", "--sem-autoatualizar", "--REINICIADO", "--base", "http://127.0.0.1:8080/u", "--pasta", "cli", "--outra" });
            Assert.True(op.Auto && op.Completa && op.SemAuto && op.Reiniciado);
            Assert.Equal("http://127.0.0.1:8080/u/", op.Base);
            Assert.Equal(Path.GetFullPath("cli"), op.Pasta);

            // A rejected base keeps the default, and its value is not read as a flag.
            foreach (string b in new[] { "http://l2.example/", "ftp://127.0.0.1/", "--auto", "nada" })
            {
                var r = new Opcoes(new[] { "--base", b });
                Assert.Equal(Opcoes.BASE_PADRAO, r.Base);
                Assert.False(r.Auto);
            }
            // Any https host is accepted, but http only for a local host, and a slash is added if
            // missing.
            Assert.Equal("https://outro.example/", new Opcoes(new[] { "--base", "https://outro.example/" }).Base);
            Assert.Equal("http://localhost/", new Opcoes(new[] { "--base", "http://localhost" }).Base);
        }

        const string SHA = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        /// <summary>
        /// The link with a number value and the news item with no title are dropped, so one link
        /// and one news item are left.
        /// </summary>
        static string Man(string updater, string arquivos) =>
            "{\"formato\":1,\"versao\":\"v7\"," + updater + "\"links\":{\"Site\":\"https://s.example/\",\"x\":3}," +
            "\"noticias\":[{\"titulo\":\"Evento\",\"link\":\"https://n.example/\"},{\"data\":\"01/01\"}],\"arquivos\":[" + arquivos + "]}";

        /// <summary>
        /// Size, gz and mode come as ready fragments with leading commas, so passing "" leaves the
        /// field out.
        /// </summary>
        static string Item(string caminho, string sha, string tamanho, string gz, string modo = "") =>
            "{\"caminho\":\"" + caminho + "\",\"sha256\":\"" + sha + "\"" + tamanho + gz + modo + "}";

        [Fact]
        public void ManifestoValidaItensEBlocoUpdater()
        {
            // A size of 0 is allowed, unlike a gz of 0 below.
            string bom = Item("System/a.dat", SHA, ",\"tamanho\":0", ",\"gz\":20", ",\"modo\":\"preservar\"");
            var m = Manifesto.Ler(Man("\"updater\":{\"arquivo\":\"SelsaRel.exe\",\"sha256\":\"" + SHA + "\",\"tamanho\":99,\"versao\":\"2\"},", bom));
            Assert.Equal("v7", m.Versao);
            Assert.Equal("SelsaRel.exe", m.UpdArquivo);
            Assert.Equal(99, m.UpdTamanho);
            var it = Assert.Single(m.Arquivos);
            Assert.True(it.Preservar);
            Assert.Equal(20, it.Gz);
            Assert.Equal("https://s.example/", Assert.Single(m.Links).Value);
            Assert.Equal("https://n.example/", Assert.Single(m.Noticias).Link);

            // An updater block with a folder in its name, or without a size, is dropped whole.
            foreach (string u in new[] { "{\"arquivo\":\"../SelsaRel.exe\",\"sha256\":\"" + SHA + "\",\"tamanho\":9}",
                                         "{\"arquivo\":\"SelsaRel.exe\",\"sha256\":\"" + SHA + "\"}" })
            {
                var s = Manifesto.Ler(Man("\"updater\":" + u + ",", bom));
                Assert.Null(s.UpdSha);
                Assert.Null(s.UpdArquivo);
            }

            // Malformed items and unknown formats reject the whole manifest.
            foreach (string ruim in new[] {
                Item("a", SHA.ToUpperInvariant(), ",\"tamanho\":1", ",\"gz\":1"),
                Item("a", SHA, "", ",\"gz\":1"),
                Item("a", SHA, ",\"tamanho\":1", ",\"gz\":0"),
                "3" })
                Assert.Throws<InvalidDataException>(() => Manifesto.Ler(Man("", ruim)));
            // An unknown format number and a manifest without an arquivos list are both rejected.
            Assert.Throws<InvalidDataException>(() => Manifesto.Ler("{\"formato\":2,\"arquivos\":[]}"));
            Assert.Throws<InvalidDataException>(() => Manifesto.Ler("{\"formato\":1}"));
        }
    }
}
