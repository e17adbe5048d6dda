using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EldeZo
{
    // ================= configurações vindas da linha de comando =================

    class Opcoes
    {
        public const string BASE_PADRAO = "https://l2.updates.example/updater/";
        public string Base   = BASE_PADRAO;
        public string Pasta;                 // pasta do cliente (a que contém o updater)
        public bool   Auto, Completa, SemAuto, Reiniciado;
        public string[] Originais;

        public Opcoes(string[] a)
        {
            Originais = a;
            Pasta = Path.GetDirectoryName(Application.ExecutablePath);
            for (int i = 0; i < a.Length; i++)
            {
                // Flags match without regard to case, and unknown arguments are ignored.
                string v = a[i].ToLowerInvariant();
                if (v == "--auto") Auto = true;
                else if (v == "--completa") Completa = true;
                else if (v == "--sem-autoatualizar") SemAuto = true;
                else if (v == "--reiniciado") Reiniciado = true;
                else if (v == "--base" && i + 1 < a.Length)
                {
                    // The value after --base is consumed even when it is rejected, so it is never
                    // read as a flag; a rejected base leaves BASE_PADRAO in place.
                    string b = a[++i];
                    // The trailing slash lets relative file paths be joined straight onto the
                    // base.
                    if (BaseValida(b)) Base = b.EndsWith("/") ? b : b + "/";
                }
                else if (v == "--pasta" && i + 1 < a.Length)
                    Pasta = Path.GetFullPath(a[++i]);
            }
        }

        // A base é o que decide em qual servidor o cliente confia: prefixo
        // arbitrário não basta. Só https, ou http apontando para a própria máquina.
        static bool BaseValida(string b)
        {
            Uri u;
            if (!Uri.TryCreate(b, UriKind.Absolute, out u)) return false;
            if (u.Scheme == "https") return true;
            return u.Scheme == "http"
                && (u.Host == "127.0.0.1" || u.Host == "localhost");
        }
    }
    class ItemManifesto
    {
        public string Caminho, Sha;
        public long Tamanho, Gz;
        public bool Preservar;
    }
    class Noticia { public string Titulo, Data, Link; }

    // O manifesto que descreve o que o cliente deveria ter: tamanho e hash de
    // cada arquivo, para que o updater confira a versão instalada por conteúdo.
    class Manifesto
    {
        public string Versao = "";
        // Campos com o "updater" no nome vêm do bloco updater do manifesto.
        public string UpdArquivo, UpdSha;
        public long UpdTamanho;
        public string UpdVersao;
        public Dictionary<string, string> Links = new Dictionary<string, string>();
        public List<Noticia> Noticias = new List<Noticia>();
        public List<ItemManifesto> Arquivos = new List<ItemManifesto>();

        /// <summary>
        /// SHA-256 in lowercase hex, 64 characters; an uppercase hash fails this check.
        /// </summary>
        static readonly Regex SHA = new Regex("^[0-9a-f]{64}$");
        /// <summary>
        /// Only a bare file name is accepted for the updater executable, so it cannot carry a
        /// folder or "..", and the name must end in ".exe".
        /// </summary>
        static readonly Regex EXE = new Regex(@"^[A-Za-z0-9_.\-]+\.exe$");

        static string S(Dictionary<string,object> d, string k)
        {
            // Absent key and JSON null both give null, so callers can apply "?? \"\"" without
            // telling them apart.
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        static long L(Dictionary<string,object> d, string k)
        {
            // -1 marks an absent size; the item check treats it as invalid, since Tamanho must be
            // at least 0 and Gz above 0.
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return -1;
            return Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        public static Manifesto Ler(string json)
        {
            var s = new JavaScriptSerializer(); s.MaxJsonLength = 8 * 1024 * 1024;
            var r = s.DeserializeObject(json) as Dictionary<string, object>;
            // The serializer yields numbers as int or decimal, so L converts them; a missing
            // "formato" gives -1 and is rejected like any other value than 1.
            if (r == null || L(r, "formato") != 1) throw new InvalidDataException("manifesto em formato desconhecido");
            var m = new Manifesto();
            m.Versao = S(r, "versao") ?? "";

            // O bloco updater é opcional: um manifesto sem ele continua valendo.
            // Quando vem, os três campos são validados aqui mesmo — um arquivo sem
            // tamanho ou sem SHA não tem como ser conferido.
            object u;
            if (r.TryGetValue("updater", out u) && u is Dictionary<string,object>)
            {
                var ud = (Dictionary<string,object>)u;
                string arq = S(ud, "arquivo"), sha = S(ud, "sha256");
                // The updater block is taken only when all three fields pass; if any fails, all
                // Upd fields stay null or zero, the same as a manifest with no block.
                if (arq != null && EXE.IsMatch(arq) && sha != null && SHA.IsMatch(sha) && L(ud, "tamanho") > 0)
                {
                    m.UpdArquivo = arq; m.UpdSha = sha; m.UpdTamanho = L(ud, "tamanho");
                    m.UpdVersao = S(ud, "versao") ?? "";
                }
            }

            object lg;
            if (r.TryGetValue("links", out lg) && lg is Dictionary<string,object>)
                foreach (var kv in (Dictionary<string,object>)lg)
                    if (kv.Value is string) m.Links[kv.Key] = (string)kv.Value;

            object no;
            if (r.TryGetValue("noticias", out no) && no is object[])
                foreach (object o in (object[])no)
                {
                    var e = o as Dictionary<string,object>;
                    // News without a title is dropped; date and link default to empty.
                    if (e != null && S(e, "titulo") != null)
                        m.Noticias.Add(new Noticia{ Titulo = S(e,"titulo"), Data = S(e,"data") ?? "", Link = S(e,"link") ?? "" });
                }

            object ar;
            if (!r.TryGetValue("arquivos", out ar) || !(ar is object[]))
                throw new InvalidDataException("manifesto sem lista de arquivos");
            foreach (object o in (object[])ar)
            {
                // A non-object entry gives e == null; S and L then return null and -1, so the
                // entry fails validation below rather than throwing a NullReferenceException.
                var e = o as Dictionary<string,object>;
                var it = new ItemManifesto {
                    Caminho   = S(e, "caminho"),
                    Sha       = S(e, "sha256"),
                    Tamanho   = L(e, "tamanho"),
                    Gz        = L(e, "gz"),
                    Preservar = S(e, "modo") == "preservar"
                };
                // Item malformado é erro do manifesto, não pulo silencioso: se ficasse
                // de fora, o cliente declararia versão em dia faltando o arquivo.
                if (it.Caminho == null || it.Sha == null || !SHA.IsMatch(it.Sha) || it.Tamanho < 0 || it.Gz <= 0)
                    throw new InvalidDataException("item inválido no manifesto");
                m.Arquivos.Add(it);
            }
            return m;
        }
    }

    class Painel
    {
        public readonly object Trava = new object();
        public string Status = "Iniciando...";
        public string Arquivo = "";
        public string Detalhe = "";
        public double BarraArquivo, BarraTotal;
        public bool Pronto, Erro;
        public string VersaoCliente = "";
        public bool Ocupado = true;
        public Dictionary<string,string> Links = new Dictionary<string,string>();
        public List<Noticia> Noticias = new List<Noticia>();
    }
    class AvisoException : Exception { public AvisoException(string m) : base(m) {} }

    // ================= registro do que já foi baixado =================
    class Registro { public long Tamanho, Data; public string ShaLocal, ShaServidor; }
    class Estado
    {
        readonly string arq;
        /// <summary>
        /// Paths match without regard to case, as on Windows file systems, so one file never gets
        /// two records.
        /// </summary>
        readonly Dictionary<string, Registro> registros = new Dictionary<string, Registro>(StringComparer.OrdinalIgnoreCase);
        public Estado(string arquivo)
        {
            arq = arquivo;
            if (!File.Exists(arq)) return;
            try
            {
                foreach (string l in File.ReadAllLines(arq, Encoding.UTF8))
                {
                    string[] p = l.Split('\t');
                    // Campo vazio significa hash ausente.
                    if (p.Length == 5) registros[p[0]] = new Registro { Tamanho = long.Parse(p[1]), Data = long.Parse(p[2]),
                        ShaLocal = p[3] == "" ? null : p[3], ShaServidor = p[4] == "" ? null : p[4] };
                }
            }
            catch { registros.Clear(); }
        }
        public Registro Pegar(string caminho)
        {
            Registro r; return registros.TryGetValue(caminho, out r) ? r : null;
        }
        public void Marcar(string caminho, FileInfo fi, string shaLocal, string shaServidor)
        {
            // É o tamanho/data do arquivo já escrito que vai valer da próxima vez —
            // gravar os valores de antes do download faria toda próxima abertura
            // achar o arquivo alterado e baixá-lo de novo.
            fi.Refresh();
            // Data holds UTC ticks, so changing the time zone does not make files look modified.
            registros[caminho] = new Registro { Tamanho = fi.Length, Data = fi.LastWriteTimeUtc.Ticks,
                ShaLocal = shaLocal, ShaServidor = shaServidor };
        }
        public void Salvar()
        {
            var sb = new StringBuilder();
            foreach (var kv in registros) sb.Append(kv.Key).Append('\t').Append(kv.Value.Tamanho).Append('\t')
                .Append(kv.Value.Data).Append('\t').Append(kv.Value.ShaLocal ?? "").Append('\t').Append(kv.Value.ShaServidor ?? "").Append("\r\n");
            // Escrita via arquivo temporário e com o erro de volta: se este arquivo
            // encolhe por causa de escrita parcial, o comportamento estável vira "sempre baixa".
            string tmp = arq + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            // File.Move does not overwrite on this framework, so the old file must be removed
            // first; a failure between these lines leaves only the .tmp.
            if (File.Exists(arq)) File.Delete(arq);
            File.Move(tmp, arq);
        }
    }

    static class Log
    {
        static string arq;
        static readonly object trava = new object();
        public static void Abrir(string pasta)
        {
            arq = Path.Combine(pasta, "SelsaRel.log");
            // The log is dropped once it passes 512 KB, when the updater starts, so it never grows
            // without limit.
            try { if (File.Exists(arq) && new FileInfo(arq).Length > 512 * 1024) File.Delete(arq); } catch {}
        }
        public static void Escrever(string t)
        {
            // Nothing is written until Abrir has set the path.
            if (arq == null) return;
            // The lock keeps lines from several threads from mixing, and log failures are
            // swallowed so they never stop an update.
            lock (trava) { try { File.AppendAllText(arq, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + t + "\r\n", Encoding.UTF8); } catch {} }
        }
    }
}
