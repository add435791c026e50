using System;
using System.Windows.Forms;

namespace WelroNia
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Must run before any control is created, or visual styles are not applied to it.
            Application.EnableVisualStyles();
            // Throws InvalidOperationException if called after the first window exists.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdaterForm());
        }
    }
}
