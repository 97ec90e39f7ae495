using System;
using System.Windows.Forms;

namespace SMCServerLoader
{
    static class Program
    {
        /// <summary>
        /// The loader's start: runs its main window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new Form1());
        }
    }
}
