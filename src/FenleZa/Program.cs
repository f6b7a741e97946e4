/*
 * Runs the updater form as the application's main window, with visual styles and GDI+ text
 * rendering turned off by default.
 */
using System;
using System.Windows.Forms;

namespace FenleZa
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new updater());
        }
    }
}
