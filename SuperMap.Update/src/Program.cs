/*
 * Runs the updater's main window and can refuse to start when another copy of the same executable
 * is already running. A program named after /p is started once the window closes, or after an
 * unhandled exception has been reported. Unhandled exceptions from the UI thread and from other
 * threads both end in OutputException, which sends the details through HttpRequest, shows them to
 * the user, relaunches that program and exits.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using SuperMap.Update.WebRequester;
using System.Text;

namespace SuperMap.Update
{
    internal static class Program
    {
        /// <summary>
        /// Holds the path given after /p; null or empty means no program is started.
        /// </summary>
        private static string g_callProgram = null;
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary> 
        [STAThread]
        static void Main(string[] args)
        {
            // The instance check is skipped only when the first argument is /n and at least one
            // more argument follows it.
            if (args == null || args.Length <= 1 || args[0] != "/n")
            {
                Process[] objProcessCollection = Process.GetProcessesByName("Updater");
                int appCount = 0;
                foreach (Process examinedProcesses in objProcessCollection)
                {
                    // This process matches as well, so a second match means another copy of the
                    // same executable is already running and this one returns.
                    if (examinedProcesses.MainModule.FileName == Application.ExecutablePath)
                    {
                        appCount++;
                    }
                    if (appCount > 1)
                    {
                        return;
                    }
                }
            }

            if (args != null && args.Length > 1 && args[0] == "/p" && !string.IsNullOrEmpty(args[1]))
            {
                g_callProgram = args[1];
            }
            

            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // This is set before the form is created. CatchException routes UI-thread exceptions
            // to ThreadException instead of the default error dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            Application.ThreadException += Application_ThreadException;

            // This covers exceptions on non-UI threads, which ThreadException does not receive.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            Application.Run(new MainForm(args));

            StartCallProgram();
        }


        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;

            OutputException(ex);
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            OutputException(e.Exception);
        }

        private static void OutputException(Exception exception)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(exception.Message);

            if (exception.InnerException != null)
            {
                sb.Append("InnerException:");
                sb.AppendLine(exception.InnerException.Message);
            }
            sb.Append("异常堆栈信息:");
            sb.AppendLine(exception.StackTrace);
            // The report is sent before the user-facing header is prepended, so the request
            // carries only the message, the inner message and the stack trace.
            HttpRequest.Request("sendError", sb.ToString());
            sb.Insert(0, Environment.NewLine);
            sb.Insert(0, "应用程序发生异常，请重新运行程序！");
            MessageBox.Show(sb.ToString(), exception.Message, MessageBoxButtons.OK);
            StartCallProgram();
            Application.Exit();
        }

        private static void StartCallProgram()
        {
            if (!string.IsNullOrEmpty(g_callProgram))
            {
                Process.Start(g_callProgram);
            }
        }
    }
}
