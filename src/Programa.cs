/*
 * Program entry point: sets TLS 1.2, prepares WinForms rendering, parses arguments, opens the log
 * in the chosen folder, runs the window and returns its exit code.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace EldeZo
{
    static class Programa
    {
        [STAThread]
        static int Main(string[] args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Opcoes op = new Opcoes(args);
            Log.Abrir(op.Pasta);

            Janela janela = new Janela(op);
            Application.Run(janela);
            return janela.CodigoSaida;
        }
    }
}
