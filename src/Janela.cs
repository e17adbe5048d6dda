/*
 * Shows update progress in a fixed-size window while an Atualizador runs on a background thread,
 * and both share one Painel whose fields are read under p.Trava. A 100 ms timer repaints the
 * window and, once the worker thread has ended, decides once whether to close. Each paint rebuilds
 * Areas from the drawn news links, link buttons and retry button, and mouse clicks are matched
 * against that list. Closing while the worker runs is refused and turned into a cancel, and the
 * timer then closes the window after the worker stops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace EldeZo
{
    /// <summary>
    /// Janela principal: roda o Atualizador numa thread e desenha o Painel.
    /// </summary>
    class Janela : Form
    {
        /// <summary>
        /// Id of the retry button's area; link areas leave Id unset and carry a Url instead.
        /// </summary>
        const string TENTAR = "tentar";

        readonly Opcoes op;
        /// <summary>
        /// Shared with the worker, which writes it while this class paints from it; internal so
        /// tests can read the status.
        /// </summary>
        internal readonly Painel p = new Painel();
        readonly Atualizador at;
        readonly System.Windows.Forms.Timer relogio = new System.Windows.Forms.Timer();
        /// <summary>
        /// Clickable areas of the last paint.
        /// </summary>
        internal readonly List<Area> Areas = new List<Area>();
        /// <summary>
        /// Null when no run is going and the timer has already handled the end of the last one;
        /// retry and the retry button depend on that.
        /// </summary>
        Thread trabalho;
        /// <summary>
        /// (-1, -1) means the pointer is outside; every drawn area starts at x 24 or more, so
        /// nothing shows as hovered.
        /// </summary>
        Point mouse = new Point(-1, -1);
        /// <summary>
        /// Set only when a close request arrives mid-run, which makes CodigoSaida 1 even though the
        /// cancelled run ends Pronto.
        /// </summary>
        bool cancelado;
        /// <summary>
        /// 0 when the last run finished and was not cancelled (a cancelled run also ends Pronto).
        /// </summary>
        public int CodigoSaida { get { lock (p.Trava) return p.Pronto && !cancelado ? 0 : 1; } }

        static readonly Color FUNDO = Color.FromArgb(22, 24, 30), TEXTO = Color.FromArgb(230, 230, 230),
            CINZA = Color.FromArgb(150, 154, 165), OURO = Color.FromArgb(214, 170, 80), VERMELHO = Color.FromArgb(235, 90, 80),
            TRILHO = Color.FromArgb(48, 52, 64);
        readonly Font titulo = new Font("Segoe UI", 15f, FontStyle.Bold), normal = new Font("Segoe UI", 10f),
            pequena = new Font("Segoe UI", 8.5f), negrito = new Font("Segoe UI", 10f, FontStyle.Bold);

        /// <summary>
        /// The timer is wired here but only started in OnShown, so no tick can run before the
        /// worker thread exists.
        /// </summary>
        public Janela(Opcoes op)
        {
            this.op = op;
            at = new Atualizador(op, p);
            Text = "SelsaRel " + Atualizador.VERSAO;
            ClientSize = new Size(640, 440);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = FUNDO;
            DoubleBuffered = true;
            relogio.Interval = 100;
            relogio.Tick += (s, e) => Conferir();
        }

        protected override void OnShown(EventArgs e)
        {
            // The worker starts only once the window is on screen, and the timer after it, so the
            // first tick already sees a thread.
            base.OnShown(e);
            Iniciar();
            relogio.Start();
        }

        void Iniciar()
        {
            // A background thread does not keep the process alive once the window has gone.
            trabalho = new Thread(() => at.Rodar(op.Completa)) { IsBackground = true };
            trabalho.Start();
        }

        /// <summary>
        /// Timer tick: repaints, and acts once when the worker has stopped.
        /// </summary>
        void Conferir()
        {
            // Repaints on every tick, so worker progress shows even without mouse or window
            // events.
            Invalidate();
            // Nulling the thread below makes the rest run once per run, and it lets the retry
            // button appear on the next paint.
            if (trabalho == null || trabalho.IsAlive) return;
            trabalho = null;
            // Closes after a cancel, a restart request or a clean run with --auto; an error
            // without these leaves the window open with TENTAR DE NOVO. Close now succeeds because
            // trabalho is null.
            if (cancelado || at.Reiniciar || (CodigoSaida == 0 && op.Auto)) Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The window waits for the worker, which stops at its next check.
            if (trabalho != null && trabalho.IsAlive)
            {
                // The flag is set before cancelling so the exit code is already 1; e.Cancel keeps
                // the window until a later tick sees the thread dead and closes it.
                cancelado = true;
                at.Cancelar();
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Each move repaints, because hover state is only worked out during paint.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); mouse = e.Location; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); mouse = new Point(-1, -1); Invalidate(); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Areas holds what the last paint drew; the first match wins, in paint order: retry
            // button, news links, link buttons.
            foreach (Area a in Areas)
                if (a.R.Contains(e.Location)) { Clicar(a); return; }
        }

        internal void Clicar(Area a)
        {
            // The guard stops a second worker if a stale retry area is clicked; a new run reuses
            // the same Atualizador and Painel.
            if (a.Id == TENTAR) { if (trabalho == null) Iniciar(); return; }
            // Any failure to open the link is logged and swallowed, so the window stays open.
            try { Process.Start(a.Url); }
            catch (Exception ex) { Log.Escrever("link não abriu: " + a.Url + ": " + ex.Message); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Cleared here and refilled by Marcar during this paint.
            Areas.Clear();
            int w = ClientSize.Width;
            // The whole paint holds the lock, so the worker cannot change the Painel halfway
            // through a frame.
            lock (p.Trava)
            {
                Escrever(g, "SelsaRel " + Atualizador.VERSAO, titulo, OURO, 24, 18);
                // Right-aligned with a 24 px margin: at width 640 and text 100 px wide, x = 640 -
                // 24 - 100 = 516.
                if (p.VersaoCliente != "")
                    Escrever(g, "Cliente " + p.VersaoCliente, normal, CINZA, w - 24 - g.MeasureString("Cliente " + p.VersaoCliente, normal).Width, 26);
                Escrever(g, p.Status, negrito, p.Erro ? VERMELHO : TEXTO, 24, 66);
                Escrever(g, p.Arquivo, normal, CINZA, 24, 92);
                // Bar values are fractions; Barra scales them by the track width.
                Barra(g, 116, p.BarraArquivo);
                Barra(g, 132, p.BarraTotal);
                Escrever(g, p.Detalhe, pequena, CINZA, 24, 146);

                // The retry button needs an error and a worker the timer has already seen finish.
                if (p.Erro && trabalho == null)
                    Botao(g, new Area { R = new RectangleF(24, 172, 170, 32), Id = TENTAR }, "TENTAR DE NOVO");

                float y = 222;
                if (p.Noticias.Count > 0) { Escrever(g, "Notícias", negrito, OURO, 24, y); y += 26; }
                foreach (Noticia n in p.Noticias)
                {
                    // Keeps the bottom 70 px free for link buttons: in a 440 px client area the
                    // header sits at 222 and items at 248, 272 … 368, and the next y of 392 stops
                    // the loop, so at most six items show.
                    if (y > ClientSize.Height - 70) break;
                    Escrever(g, n.Data, pequena, CINZA, 24, y + 2);
                    // Only items with a link are registered as areas, so titles without one are
                    // neither clickable nor highlighted.
                    var a = new Area { R = new RectangleF(110, y, g.MeasureString(n.Titulo, normal).Width, 20) };
                    if (n.Link != "") { a.Url = n.Link; Marcar(a); }
                    Escrever(g, n.Titulo, normal, a.Ativa ? OURO : TEXTO, 110, y);
                    y += 24;
                }

                float x = 24;
                // Buttons run left to right, each its text width plus 24 wide with a 10 px gap: a
                // 40 px label gives a 64 px button and moves x from 24 to 98.
                foreach (var kv in p.Links)
                {
                    var a = new Area { R = new RectangleF(x, ClientSize.Height - 44, g.MeasureString(kv.Key, negrito).Width + 24, 28), Url = kv.Value };
                    Botao(g, a, kv.Key);
                    x += a.R.Width + 10;
                }
            }
            // Set after the lock, from the hover flags Marcar just computed.
            Cursor = Areas.Exists(a => a.Ativa) ? Cursors.Hand : Cursors.Default;
        }

        void Marcar(Area a)
        {
            // Hover is decided from the last known mouse position, which is why mouse events
            // invalidate the window.
            a.Ativa = a.R.Contains(mouse);
            Areas.Add(a);
        }

        void Botao(Graphics g, Area a, string texto)
        {
            Marcar(a);
            using (var b = new SolidBrush(a.Ativa ? OURO : TRILHO)) g.FillRectangle(b, a.R);
            SizeF t = g.MeasureString(texto, negrito);
            // Centres the label: x = R.X + (R.Width - text width) / 2, and likewise for y.
            Escrever(g, texto, negrito, a.Ativa ? FUNDO : TEXTO, a.R.X + (a.R.Width - t.Width) / 2, a.R.Y + (a.R.Height - t.Height) / 2);
        }

        void Barra(Graphics g, float y, double valor)
        {
            // The track spans the width less 24 px margins on each side; a value of 0.5 at width
            // 640 fills 296 of 592 px.
            float w = ClientSize.Width - 48;
            using (var b = new SolidBrush(TRILHO)) g.FillRectangle(b, 24, y, w, 8);
            using (var b = new SolidBrush(OURO)) g.FillRectangle(b, 24, y, (float)(w * valor), 8);
        }

        static void Escrever(Graphics g, string texto, Font f, Color c, float x, float y)
        {
            // A brush is made and disposed for each call.
            using (var b = new SolidBrush(c)) g.DrawString(texto, f, b, x, y);
        }
    }
}
