/*
 * Starts the Windows Forms application with visual styles and runs MainForm's message loop on an
 * STA thread.
 */
using System;
using System.Windows.Forms;

namespace arinc_1553_CSharpGUI
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
