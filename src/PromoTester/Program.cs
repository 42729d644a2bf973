/*
 * Starts the WinForms app: builds the main form and runs its message loop only when
 * UniversalTestReadr is set after construction; otherwise Main returns and the process ends.
 */
using System;
using System.Windows.Forms;

namespace PromoTester
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Form1 form1 = new Form1();
            if (form1.UniversalTestReadr != null)
            {
                Application.Run(form1);
            }
        }
    }
}
