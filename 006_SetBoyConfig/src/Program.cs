using System;
using System.IO;
using System.Windows.Forms;

namespace SetBoyConfig
{
    internal static class Program
    {
        /// <summary>
        /// Edits byctrl.conf beside the program.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // BaseDirectory is the executable's folder, not the working directory. It is set
            // before MainForm is created.
            MainForm.ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "byctrl.conf");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
