using System;
using System.Windows.Forms;

namespace MuLauncher
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for its message loop.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm(LauncherConfig.Load()));
        }
    }
}
