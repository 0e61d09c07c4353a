/*
 * Entry point that hooks the UI-thread and app-domain exception handlers, then runs the
 * BlobInstallManager form with the command-line arguments.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace BlobInstallMgr
{
    static class Program
    {
        [STAThread]
        static void Main(String[] args)
        {
            BlobInstallManager.uiThreadExceptionHandler = new ThreadExceptionEventHandler(BlobInstallManager.UIThreadExceptionHandler);
            Application.ThreadException += BlobInstallManager.uiThreadExceptionHandler;
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(BlobInstallManager.UnhandledExceptionHandler);

            // WinForms requires these two settings before any window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new BlobInstallManager(args));
        }
    }
}
