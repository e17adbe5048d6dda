/*
 * Updates a game folder from a web server. Rodar runs Executar and turns its result or exception
 * into the final status on the shared Painel, with every write made under p.Trava. Executar reads
 * a JSON manifest and may replace and relaunch this executable. It then checks each listed file by
 * size and SHA-256, using a state file to skip rehashing unchanged files, and downloads the
 * missing or changed gzip files into a temp folder with resume and retries before installing them.
 * Cancelar only sets a flag that the hashing and download loops poll, and they stop by throwing
 * OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace EldeZo
{
    /// <summary>
    /// Faz o download do manifesto, varre o jogo, baixa o que muda e instala.
    /// A janela so' mostra o que estiver no Painel.
    /// Erro nao escapa de Rodar(): vira "erro" no painel.
    /// </summary>
    class Atualizador
    {
        /// <summary>
        /// Sent in the User-Agent header and written to the log at start.
        /// </summary>
        public const string VERSAO = "1.0.0";
        /// <summary>
        /// Lives in the game root, and Alvo refuses any manifest path starting with SelsaRel, so
        /// the manifest can never overwrite it.
        /// </summary>
        const string NOME_ESTADO = "SelsaRel.estado";

        readonly Opcoes op;
        readonly Painel p;
        readonly string raiz;
        readonly string raizBarra;
        readonly string tmp;
        /// <summary>
        /// Volatile so a Cancelar call from another thread is seen by the loops that poll it.
        /// </summary>
        volatile bool cancelar;
        /// <summary>
        /// Set only after the new executable has been swapped in and started.
        /// </summary>
        public bool Reiniciar;

        public Atualizador(Opcoes op, Painel p)
        {
            this.op = op; this.p = p;
            // Trailing separators are trimmed so that raizBarra ends in exactly one; Alvo and
            // JogoAberto compare prefixes against that form.
            raiz     = op.Pasta.TrimEnd(Path.DirectorySeparatorChar);
            raizBarra= raiz + Path.DirectorySeparatorChar;
            // The temp folder starts with SelsaRel, so Alvo also refuses manifest paths that would
            // point into it.
            tmp      = Path.Combine(raiz, "SelsaRel.tmp");
        }

        public void Cancelar() { cancelar = true; }

        /// <summary>Caminho curto para nome longo; se falhar, fica o mesmo.</summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int GetLongPathName(string curto, StringBuilder longo, int tamanho);

        /// <summary>
        /// A null text or a negative bar value leaves that field unchanged, and bars are capped at
        /// 1. For example, Mostrar(null, it.Caminho, null, 1, -1) updates only the file name and
        /// fills the file bar.
        /// </summary>
        void Mostrar(string status, string arquivo, string detalhe, double barraArquivo, double barraTotal)
        {
            lock (p.Trava)
            {
                if (status != null)     p.Status = status;
                if (arquivo != null)    p.Arquivo = arquivo;
                if (detalhe != null)    p.Detalhe = detalhe;
                if (barraArquivo >= 0)  p.BarraArquivo = Math.Min(1, barraArquivo);
                if (barraTotal >= 0)    p.BarraTotal = Math.Min(1, barraTotal);
            }
        }

        public void Rodar(bool completa)
        {
            // Resets the flags before work starts, so the panel never shows the previous run's
            // outcome while busy.
            lock (p.Trava) { p.Ocupado = true; p.Erro = false; p.Pronto = false; }

            string erro = null;
            string msg;
            try { msg = Executar(completa); }
            catch (OperationCanceledException) { msg = "Cancelado."; }
            catch (Exception ex)
            {
                // AvisoException is an expected user notice and is logged by message only. Other
                // exceptions are logged with their full text.
                Log.Escrever((ex is AvisoException ? "aviso: " + ex.Message : "ERRO " + ex));
                erro = Amigavel(ex);
                msg = erro;
            }

            // Cancellation leaves erro null, so it ends with Pronto true and both bars full, just
            // like success, with the message "Cancelado.".
            lock (p.Trava)
            {
                p.Ocupado = false;
                p.Erro = erro != null;
                p.Pronto = erro == null;
                p.Status = msg;
                if (erro == null) { p.Arquivo = ""; p.BarraArquivo = 1; p.BarraTotal = 1; }
            }
        }

        /// <summary>
        /// Picks the message by exception type in this order, and anything unmatched gets the
        /// generic text with the raw message. Because IOException is checked, the "download
        /// incompleto" failure that outlasts the retries also shows the file-in-use text.
        /// </summary>
        static string Amigavel(Exception e)
        {
            if (e is AvisoException) return e.Message;
            if (e is WebException) return "Não foi possível falar com o servidor de atualização. Confira a internet e tente de novo.";
            if (e is UnauthorizedAccessException) return "Sem permissão para gravar na pasta do jogo. Tire o jogo de \"Arquivos de Programas\" ou abra o updater como administrador.";
            if (e is InvalidDataException) return "Um arquivo chegou com defeito. Clique em TENTAR DE NOVO.";
            if (e is IOException) return "Um arquivo do jogo está em uso. Feche o jogo e tente de novo.";
            return "Erro inesperado: " + e.Message;
        }

        string Executar(bool completa)
        {
            Log.Escrever("início v" + VERSAO + " base " + op.Base + " pasta " + raiz + (completa ? " (completa)" : ""));
            // Removes the .velho copy left behind when a previous run replaced this executable.
            LimparVelho();

            if (!Directory.Exists(Path.Combine(raiz, "System")))
                throw new AvisoException("Coloque o SelsaRel.exe na pasta do Lineage II, ao lado da pasta System.");

            // Manifesto
            Mostrar("Buscando atualizações...", "", "", 0, 0);
            // The UTC ticks query value makes each manifest URL unique, so an HTTP cache cannot
            // return an older manifest.
            Manifesto m = Manifesto.Ler(BaixarTexto(op.Base + "manifesto.json?t=" + DateTime.UtcNow.Ticks));
            // Links, news and version reach the panel before the scan starts, so they show even if
            // a later step fails.
            lock (p.Trava) { p.Links = m.Links; p.Noticias = m.Noticias; p.VersaoCliente = m.Versao; }
            Log.Escrever("manifesto " + m.Versao + ": " + m.Arquivos.Count + " arquivos");

            // So' na partida principal; o reiniciado nao se atualiza de novo.
            if (!op.SemAuto && !op.Reiniciado && m.UpdSha != null)
                if (AutoAtualizar(m)) return "Reiniciando o updater...";

            // Inventario, na ordem da lista: preservar, pular (cache), hash, comparar.
            Estado est = new Estado(Path.Combine(raiz, NOME_ESTADO));
            // Items that must be downloaded, kept in manifest order, which is also the download
            // order.
            List<ItemManifesto> faltam = new List<ItemManifesto>();
            // The uncompressed total drives the overall bar during verification. Math.Max(1,
            // total) below avoids dividing by zero for an empty manifest.
            long total = 0; foreach (ItemManifesto it in m.Arquivos) total += it.Tamanho;
            long feitos = 0;
            int indice = 0;

            foreach (ItemManifesto it in m.Arquivos)
            {
                if (cancelar) throw new OperationCanceledException();
                indice++;
                string alvo = Alvo(it.Caminho);
                FileInfo fi = new FileInfo(alvo);
                Registro reg = est.Pegar(it.Caminho);
                // Bytes of all earlier items, added to this file's hash progress. For items of 100
                // and 300 bytes, hashing the second at 150 bytes read gives (100 + 150) / 400 =
                // 0.625 on the overall bar.
                long base0 = feitos;
                Mostrar("Verificando arquivos...", it.Caminho, indice + " de " + m.Arquivos.Count + " arquivos", 0, (double)feitos / Math.Max(1, total));

                // Preserved files are never hashed. A missing one is downloaded. An existing one
                // seen for the first time is recorded with the current server hash, so later local
                // edits are kept, and it is downloaded again only once the manifest hash differs
                // from the one recorded.
                if (it.Preservar)
                {
                    if (!fi.Exists) faltam.Add(it);
                    else if (reg == null || reg.ShaServidor == null) { est.Marcar(it.Caminho, fi, null, it.Sha); }
                    else if (reg.ShaServidor != it.Sha) faltam.Add(it);
                }
                else
                {
                    // A size mismatch is enough to queue the file, with no hashing.
                    if (!fi.Exists || fi.Length != it.Tamanho) { faltam.Add(it); }
                    else
                    {
                        // The stored local hash is reused only outside a full check, and only
                        // while the file's size and last-write ticks still match the record.
                        bool cache = !completa && reg != null && reg.ShaLocal != null &&
                                     reg.Tamanho == fi.Length && reg.Data == fi.LastWriteTimeUtc.Ticks;
                        string hash = cache ? reg.ShaLocal
                                            : HashArquivo(alvo, lidos => Mostrar(null, null, null, 1.0 * lidos / Math.Max(1, it.Tamanho), (double)(base0 + lidos) / Math.Max(1, total)));
                        // On a mismatch, the fresh local hash is recorded but the old server hash
                        // is kept, because this file has not been installed from the current
                        // manifest yet.
                        if (hash != it.Sha) { est.Marcar(it.Caminho, fi, hash, reg != null ? reg.ShaServidor : null); faltam.Add(it); }
                        else est.Marcar(it.Caminho, fi, hash, it.Sha);
                    }
                }
                // Advances by the manifest size even for cached or preserved items, so the overall
                // bar stays in step with the list.
                feitos += it.Tamanho;
            }
            // Saved once after the scan, so hashes computed here are reused next time even if the
            // download step fails.
            est.Salvar();
            Log.Escrever("verificação: " + faltam.Count + " para baixar");

            if (faltam.Count == 0) { ApagarTmp(); return "Jogo atualizado. Bom jogo!"; }
            // The running-game check happens only when there is something to replace.
            if (JogoAberto()) throw new AvisoException("Feche o jogo para baixar a atualização (" + faltam.Count + " arquivo" + (faltam.Count > 1 ? "s" : "") + ").");

            // Baixar e instalar, um por um.
            Directory.CreateDirectory(tmp);
            // Download progress is measured in compressed (Gz) bytes, not installed size.
            long totalGz = 0; foreach (ItemManifesto it in faltam) totalGz += it.Gz;
            long baixado = 0;
            Stopwatch relogio = Stopwatch.StartNew();
            // Speed is resampled at most every 700 ms. For example, 3,500,000 new bytes over 700
            // ms gives 5,000,000 B/s, shown by MB as "4,8 MB/s".
            long amostraBytes = 0, amostraMs = 0;
            double velocidade = 0;
            int atual = 0;

            foreach (ItemManifesto it in faltam)
            {
                atual++;
                // The partial file is named after the expected hash, so an interrupted download of
                // the same content resumes in a later run, while new content starts a fresh file.
                string part = Path.Combine(tmp, it.Sha + ".gz");
                string url = op.Base + "arquivos/" + Escapar(it.Caminho) + ".gz";
                long base0 = baixado;
                string titulo = "Baixando atualização (" + atual + " de " + faltam.Count + ")...";
                Action<long> prog = ja =>
                {
                    long agora = relogio.ElapsedMilliseconds;
                    long acum = base0 + ja;
                    if (agora - amostraMs >= 700) { velocidade = (acum - amostraBytes) * 1000.0 / Math.Max(1, agora - amostraMs); amostraBytes = acum; amostraMs = agora; }
                    Mostrar(titulo, it.Caminho, MB(acum) + " de " + MB(totalGz) + (velocidade > 0 ? "  ·  " + MB((long)velocidade) + "/s" : ""), 1.0 * ja / Math.Max(1, it.Gz), (double)acum / Math.Max(1, totalGz));
                };

                // Network retries happen inside BaixarComRetomada. This loop only handles corrupt
                // data: it deletes the partial file and downloads from scratch once more, and a
                // second InvalidDataException propagates.
                for (int tentou = 1; ; tentou++)
                {
                    try { BaixarComRetomada(url, part, it.Gz, prog); Mostrar(null, it.Caminho, null, 1, -1); Instalar(it, part); break; }
                    catch (InvalidDataException) { if (File.Exists(part)) File.Delete(part); if (tentou >= 2) throw; Log.Escrever("refazendo (defeito): " + it.Caminho); }
                }
                // Records size and timestamp after the move, so the next scan can take the
                // cached-hash path for this file.
                FileInfo novo = new FileInfo(Alvo(it.Caminho));
                est.Marcar(it.Caminho, novo, it.Sha, it.Sha);
                // Saved after each install, so a failure on a later item keeps the record of what
                // is already done.
                est.Salvar();
                baixado += it.Gz;
                Log.Escrever("instalado: " + it.Caminho);
            }

            ApagarTmp();
            return "Atualização concluída. Bom jogo!";
        }

        // --- Caminhos ---------------------------------------------------

        string Alvo(string caminho)
        {
            // Manifest paths must be '/'-separated segments of letters, digits and _ - . space ( )
            // [ ], with no "." or ".." segment. Rejection is an InvalidDataException, which the
            // user sees as a defective file.
            string[] segs = caminho.Split('/');
            if (!CAMINHO.IsMatch(caminho) || Array.IndexOf(segs, "..") >= 0 || Array.IndexOf(segs, ".") >= 0)
                throw new InvalidDataException("caminho recusado: " + caminho);
            // GetFullPath resolves the combined path so the prefix checks below compare real
            // locations.
            string alvo = Path.GetFullPath(Path.Combine(raiz, caminho.Replace('/', Path.DirectorySeparatorChar)));
            // After resolving, the target must stay under the game folder and cannot be this
            // executable or any SelsaRel* file (state, tmp, log).
            if (!alvo.StartsWith(raizBarra, StringComparison.OrdinalIgnoreCase)
                || string.Equals(alvo, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase)
                || alvo.StartsWith(Path.Combine(raiz, "SelsaRel"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("caminho recusado: " + caminho);
            return alvo;
        }

        /// <summary>
        /// Escapes each segment on its own and keeps the slashes, so "System/a b.u" becomes
        /// "System/a%20b.u".
        /// </summary>
        static string Escapar(string caminho)
        {
            string[] segs = caminho.Split('/');
            for (int i = 0; i < segs.Length; i++) segs[i] = Uri.EscapeDataString(segs[i]);
            return string.Join("/", segs);
        }

        /// <summary>
        /// Produces lowercase hex. The hash comparisons in this class use ordinal string equality,
        /// so case matters.
        /// </summary>
        static string Hex(byte[] h)
        {
            StringBuilder sb = new StringBuilder(h.Length * 2);
            foreach (byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// The share flags let files held open by other processes still be read. The 1 MiB chunks
        /// make progress and cancellation respond between reads, and the final zero-length block
        /// completes the hash.
        /// </summary>
        string HashArquivo(string arq, Action<long> prog)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(arq, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
            {
                byte[] buf = new byte[1 << 20];
                long lidos = 0; int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    if (cancelar) throw new OperationCanceledException();
                    sha.TransformBlock(buf, 0, n, null, 0);
                    lidos += n;
                    if (prog != null) prog(lidos);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        void Instalar(ItemManifesto it, string part)
        {
            string alvo = Alvo(it.Caminho);
            Directory.CreateDirectory(Path.GetDirectoryName(alvo));
            // Decompresses into a side file first, so the current file stays intact until the new
            // content is proven by size and hash.
            string novo = alvo + ".dsnovo";

            // gzip -> .dsnovo: so' substitui o arquivo depois de soma e tamanho baterem.
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (GZipStream gz = new GZipStream(new FileStream(part, FileMode.Open, FileAccess.Read), CompressionMode.Decompress))
                using (FileStream fs = new FileStream(novo, FileMode.Create, FileAccess.Write))
                {
                    byte[] buf = new byte[1 << 16];
                    long escrito = 0; int n;
                    while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                    {
                        escrito += n;
                        // Stops as soon as output passes the manifest size, instead of writing an
                        // unbounded stream to disk.
                        if (escrito > it.Tamanho) throw new InvalidDataException("maior que o esperado: " + it.Caminho);
                        sha.TransformBlock(buf, 0, n, null, 0);
                        fs.Write(buf, 0, n);
                    }
                    sha.TransformFinalBlock(buf, 0, 0);
                    if (escrito != it.Tamanho || Hex(sha.Hash) != it.Sha)
                        throw new InvalidDataException("hash diferente: " + it.Caminho);
                }
            }
            catch
            {
                // Any failure, including a bad hash, removes the side file and rethrows for the
                // caller's retry handling.
                try { File.Delete(novo); } catch { }
                throw;
            }

            // Attributes are reset first because Delete fails on read-only files.
            if (File.Exists(alvo)) { File.SetAttributes(alvo, FileAttributes.Normal); File.Delete(alvo); }
            File.Move(novo, alvo);
            // The partial download is removed only after a successful install, so it remains
            // available for a retry otherwise.
            File.Delete(part);
        }

        void ApagarTmp()
        {
            // Leftover temp files are harmless, so errors here are ignored.
            try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
        }

        static void LimparVelho()
        {
            string v = Application.ExecutablePath + ".velho";
            // Up to 10 attempts 300 ms apart, roughly 3 seconds, in case the file is still locked.
            // After that it gives up silently.
            for (int i = 0; i < 10 && File.Exists(v); i++)
            {
                try { File.Delete(v); } catch { Thread.Sleep(300); }
            }
        }

        // --- Jogo aberto ------------------------------------------------

        static string Longo(string caminho)
        {
            // GetLongPathName returns 0 on failure, or the needed size when the buffer is too
            // small. Both cases fall back to the input path.
            StringBuilder sb = new StringBuilder(1024);
            int n = GetLongPathName(caminho, sb, sb.Capacity);
            return n > 0 && n < sb.Capacity ? sb.ToString() : caminho;
        }

        /// <summary>
        /// Reports the game as open in two cases. The first is when L2.exe in System cannot be
        /// opened for read/write because of a sharing IOException; a read-only L2.exe is skipped
        /// and access denial is ignored. The second is when any process named l2 runs from inside
        /// this folder.
        /// </summary>
        bool JogoAberto()
        {
            string l2 = Path.Combine(Path.Combine(raiz, "System"), "L2.exe");
            if (File.Exists(l2) && (File.GetAttributes(l2) & FileAttributes.ReadOnly) == 0)
            {
                try { using (new FileStream(l2, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete)) { } }
                catch (IOException) { return true; }
                catch (UnauthorizedAccessException) { }
            }
            // Both paths are expanded to long names so an 8.3 short path still matches the prefix.
            string raizLonga = Longo(raizBarra);
            foreach (Process pr in Process.GetProcessesByName("l2"))
            {
                // A process whose module path cannot be read is treated as the game, erring toward
                // asking the user to close it.
                try { if (Longo(pr.MainModule.FileName).StartsWith(raizLonga, StringComparison.OrdinalIgnoreCase)) return true; }
                catch { return true; }
            }
            return false;
        }

        // --- Rede -------------------------------------------------------

        HttpWebRequest Pedido(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "SelsaRel/" + VERSAO;
            // 30-second limits apply to connecting and to each read. Redirects are not followed,
            // so a redirected URL ends as a WebException through the status checks.
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            req.AllowAutoRedirect = false;
            return req;
        }

        string BaixarTexto(string url)
        {
            using (HttpWebResponse resp = (HttpWebResponse)Pedido(url).GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                // A non-200 answer becomes a WebException, which Amigavel reports as a server
                // problem.
                if (resp.StatusCode != HttpStatusCode.OK) throw new WebException("status " + (int)resp.StatusCode);
                byte[] buf = new byte[1 << 16]; int n;
                // The body is capped at 8 MiB (8 << 20 = 8,388,608 bytes).
                while ((n = s.Read(buf, 0, buf.Length)) > 0) { ms.Write(buf, 0, n); if (ms.Length > 8 << 20) throw new InvalidDataException("manifesto grande demais"); }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>Retoma do .part e retenta falha de rede. 404 nao retenta (arquivo sumiu do deploy).</summary>
        void BaixarComRetomada(string url, string part, long tamanho, Action<long> prog)
        {
            // Up to three attempts, waiting 1.5 s and then 3 s between them. A 404 is rethrown at
            // once. Exceptions other than WebException and IOException, such as
            // InvalidDataException or cancellation, pass through without retry.
            for (int tentativa = 1; ; tentativa++)
            {
                try { BaixarUmaVez(url, part, tamanho, prog); return; }
                catch (WebException we)
                {
                    HttpWebResponse r = we.Response as HttpWebResponse;
                    if (tentativa >= 3 || (r != null && r.StatusCode == HttpStatusCode.NotFound)) throw;
                }
                catch (IOException) { if (tentativa >= 3) throw; }
                Log.Escrever("tentando de novo (" + tentativa + "): " + url);
                Thread.Sleep(1500 * tentativa);
            }
        }

        void BaixarUmaVez(string url, string part, long tamanho, Action<long> prog)
        {
            // Resumes from whatever is already in the partial file. A file larger than expected is
            // discarded, and an exact size means it is already complete, with no request made.
            long ja = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (ja > tamanho) { File.Delete(part); ja = 0; }
            if (ja == tamanho) { prog(ja); return; }

            HttpWebRequest req = Pedido(url);
            // For example, with 40,000 of 100,000 bytes on disk, the request asks for bytes 40000
            // onward and a 206 reply is appended.
            if (ja > 0) req.AddRange(ja);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                bool retomou = resp.StatusCode == HttpStatusCode.PartialContent;
                if (!retomou && resp.StatusCode != HttpStatusCode.OK) throw new WebException("status " + (int)resp.StatusCode);
                if (!retomou) ja = 0; // servidor ignorou o Range e mandou o arquivo todo
                using (Stream s = resp.GetResponseStream())
                using (FileStream fs = new FileStream(part, retomou ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    prog(ja);
                    byte[] buf = new byte[1 << 16]; int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (cancelar) throw new OperationCanceledException();
                        ja += n;
                        // Too many bytes mean the content does not match the manifest.
                        // InvalidDataException makes Executar delete the partial file instead of
                        // resuming from it.
                        if (ja > tamanho) throw new InvalidDataException("download maior que o esperado");
                        fs.Write(buf, 0, n);
                        prog(ja);
                    }
                }
            }
            if (ja != tamanho) throw new IOException("download incompleto"); // o .part fica; a proxima tentativa retoma
        }

        // --- Auto-update do proprio exe ---------------------------------

        bool AutoAtualizar(Manifesto m)
        {
            string eu = Application.ExecutablePath;
            // Nothing to do when this executable already has the advertised hash.
            if (HashArquivo(eu, null) == m.UpdSha) return false;

            Log.Escrever("updater novo: " + m.UpdVersao);
            string novo = eu + ".novo";
            // Downloads next to the executable with the same resume and retry logic, so an
            // interrupted .novo resumes in a later run.
            BaixarComRetomada(op.Base + Uri.EscapeDataString(m.UpdArquivo), novo, m.UpdTamanho,
                ja => Mostrar("Atualizando o updater...", m.UpdArquivo, MB(ja) + " de " + MB(m.UpdTamanho), 1.0 * ja / m.UpdTamanho, 1.0 * ja / m.UpdTamanho));
            // The new executable is checked by hash before anything is renamed.
            if (HashArquivo(novo, null) != m.UpdSha) { File.Delete(novo); throw new InvalidDataException("updater novo com defeito"); }

            string velho = eu + ".velho";
            if (File.Exists(velho)) File.Delete(velho);
            File.Move(eu, velho); // o executavel em execucao pode ser renomeado, nao regravado
            File.Move(novo, eu);

            // The relaunch gets --reiniciado so the new process skips self-update. Each original
            // argument is requoted; for example C:\Jogo\ becomes "C:\Jogo\\", so the closing quote
            // is not escaped.
            StringBuilder args = new StringBuilder("--reiniciado");
            // Quotes are stripped and trailing backslashes doubled so an argument cannot break the
            // quoting of the relaunch command line.
            foreach (string o in op.Originais) args.Append(" \"").Append(Regex.Replace(o.Replace("\"", ""), @"\\+$", "$0$0")).Append('"');
            // Started directly with the executable's own folder as working directory.
            Process.Start(new ProcessStartInfo(eu, args.ToString()) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(eu) });
            Reiniciar = true;
            return true;
        }

        // --- Formatacao -------------------------------------------------

        static readonly Regex CAMINHO = new Regex(@"^[A-Za-z0-9_\-. ()\[\]]+(/[A-Za-z0-9_\-. ()\[\]]+)*$");
        /// <summary>
        /// The pt-BR culture makes MB print a decimal comma.
        /// </summary>
        static readonly CultureInfo BR = new CultureInfo("pt-BR");

        /// <summary>
        /// Uses one decimal below 10 MiB and whole numbers above. For example, 5,242,880 bytes
        /// gives "5,0 MB" and 15,728,640 bytes gives "15 MB".
        /// </summary>
        public static string MB(long b)
        {
            double mb = b / 1024.0 / 1024.0;
            return mb.ToString(b < 10485760 ? "0.0" : "0", BR) + " MB";
        }
    }
}
