/*
 * Entry point: starts the Windows Forms message loop on a single-threaded apartment, with
 * ServerForm as the main window.
 */
using System;
using System.Windows.Forms;

namespace CivilizationServer
{
    internal class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ServerForm());
        }
    }
}
