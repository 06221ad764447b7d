using System;
using System.Windows.Forms;

namespace BookSplitter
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
            // All work happens in Form1's Load handler, which then exits the application.
            Application.Run(new Form1());
        }
    }
}
