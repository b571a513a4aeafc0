/*
 * Enables visual styles, then runs MainForm with the command-line arguments until it closes.
 */
using System;
using System.Windows.Forms;

namespace Ookiku
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(args));
        }
    }
}
