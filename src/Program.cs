/*
 * Runs the main window's message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace FloatingCamera
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
