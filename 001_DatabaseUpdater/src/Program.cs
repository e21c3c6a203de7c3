/*
 * Starts the Windows Forms updater. It sends unhandled exceptions to a fatal log entry and an
 * exit, stores server and database names passed as /S: and /D: arguments in the saved settings,
 * then shows MainForm.
 */
using System;
using System.Windows.Forms;

using System.Reflection;

using log4net;

using DatabaseUpdater.Settings;

[assembly: log4net.Config.XmlConfigurator()]

namespace DatabaseUpdater
{
    static class Program
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Must run before any form is created. UI-thread exceptions then go to
            // Application.ThreadException instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if(args.Length > 0)
            {
                foreach (string arg in args)
                {
                    // Prefixes are case-sensitive, and other arguments are ignored. For example,
                    // /S:LAB01 sets ServerName to LAB01.
                    if(arg.StartsWith("/S:"))
                    {
                        CustomSettings.Instance.ServerName = arg.Substring(3);
                    }
                    else if (arg.StartsWith("/D:"))
                    {
                        CustomSettings.Instance.DatabaseName = arg.Substring(3);
                    }
                }
                // Settings are saved whenever any argument was given, even if none matched.
                CustomSettings.Instance.Save();
            }
            
            Application.Run(new MainForm());
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;

            // Throw objects that are not Exception are ignored. Otherwise the error is logged, the
            // user is told, and the process ends with exit code 1.
            if (ex == null)
                return;

            log.Fatal("Unhandled exception", ex);
            MessageBox.Show("There has been an unexpected error, please contact support at support@vendor.example");
            System.Windows.Forms.Application.Exit();
            Environment.Exit(1);
        }

    }
}
