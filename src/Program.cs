/*
 * Sets up crash handling and then runs MainForm. Exceptions on the UI thread are logged and
 * reported in a message box while the program keeps running. Other unhandled exceptions are only
 * logged. Both handlers append to the same error.log under local application data. A non-blank
 * first command-line argument is handed to MainForm.StartupUrl before the form is created.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace BridaNix.Client
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to ThreadException instead of ending the
            // process; it has to be set before any form is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            Application.ThreadException += (s, e) =>
            {
                WriteErrorLog("UI", e.Exception);
                MessageBox.Show(
                    "程序遇到一个问题，但您已保存的数据不会丢失。\n\n错误：" + e.Exception.Message +
                    "\n\n请把错误截图发给我们，我们会尽快处理。\n日志文件：" + ErrorLogPath(),
                    "lorrotro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // ExceptionObject need not be an Exception, so the cast can yield null, which the
                // log records as "(null)".
                WriteErrorLog("AppDomain", e.ExceptionObject as Exception);
            };

            if (args != null && args.Length > 0 && !string.IsNullOrWhiteSpace(args[0]))
                MainForm.StartupUrl = args[0].Trim().Trim('"');

            Application.Run(new MainForm());
        }

        private static string ErrorLogPath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "mivoria");
            // A failure here is ignored, and the later append then fails and is swallowed in
            // WriteErrorLog.
            try { Directory.CreateDirectory(dir); } catch {}
            return Path.Combine(dir, "error.log");
        }

        /// <summary>
        /// Every error is swallowed so that logging can never throw from inside an exception
        /// handler.
        /// </summary>
        private static void WriteErrorLog(string tag, Exception ex)
        {
            try
            {
                string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] [" + tag + "] " +
                              (ex == null ? "(null)" : ex.ToString()) + Environment.NewLine + Environment.NewLine;
                File.AppendAllText(ErrorLogPath(), line);
            }
            catch {}
        }
    }
}
