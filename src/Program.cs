using System;
using System.Windows.Forms;

namespace calsaza.NET
{
    static class Program
    {
        /// <summary>
        /// Starts the station window; an argument such as "no=3" gives the station number.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
