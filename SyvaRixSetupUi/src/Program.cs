/*
 * Starts the setup window on an STA thread with visual styles and runs its message loop until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace SyvaRix.SetupUi
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }
    }
}
