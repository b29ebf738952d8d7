using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Resources;
using System.Globalization;

namespace PelsaVo
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Runs the UI only when fewer than two processes named "Brivinia" exist. If this
            // process has that name, it is counted too, so this allows just one running copy.
            Process[] curproc=Process.GetProcessesByName("Brivinia");
            if (curproc.Length < 2)
            {
                // The culture is set on the thread before Form1 is built, so the form's resources
                // load in that culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
                System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.CurrentCulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
                Application.Run(new Form1());
            }
            curproc = null;
        }
    }
}
