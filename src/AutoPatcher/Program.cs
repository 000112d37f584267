/*
 * Starts the Windows Forms settings window on an STA thread and runs its message loop until that
 * window closes.
 */
using System;
using System.Windows.Forms;

namespace AutoPatcher
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new FrmSettings());
        }
    }
}
