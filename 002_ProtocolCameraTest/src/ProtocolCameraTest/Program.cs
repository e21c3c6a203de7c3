/*
 * Starts the camera test window on a single-threaded apartment thread with visual styles, and runs
 * its message loop until the window closes.
 */
using System;
using System.Windows.Forms;

namespace ProtocolCameraTest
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
            Application.Run( new MainForm() );
        }
    }
}
