/*
 * Starts the editor. When launched with the helper marker argument it runs the update helper;
 * otherwise it shows the main form and can open a file named on the command line. Unhandled
 * exceptions, UI thread exceptions and startup failures are appended to error.log beside the
 * executable.
 */
using System;
using System.Windows.Forms;

namespace MirScriptEditor
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Helper mode returns before any handlers or UI are set up.
            if (args.Length > 0 && args[0] == UpdateInstaller.HelperArgument)
            {
                UpdateInstaller.RunHelper(args);
                return;
            }

            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            Application.ThreadException += OnThreadException;

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath))
                using (MainForm form = new MainForm())
                {
                    if (icon != null)
                    {
                        form.Icon = icon;
                    }
                    UpdateInstaller.AttachReadySignal(form);
                    // Opening waits for Shown, so the file loads into a form that is already
                    // visible.
                    if (args.Length > 0 && System.IO.File.Exists(args[0]))
                    {
                        string file = args[0];
                        form.Shown += delegate { form.OpenFileExternal(file); };
                    }
                    Application.Run(form);
                }
            }
            catch (Exception ex)
            {
                LogError("Main catch: " + ex.ToString());
            }
        }

        static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LogError("Unhandled: " + e.ExceptionObject);
        }

        static void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            LogError("Thread: " + e.Exception.ToString());
        }

        /// <summary>
        /// Each entry starts with the time of day and ends with a blank line. Failures to write the
        /// log are swallowed, so logging itself never throws.
        /// </summary>
        static void LogError(string msg)
        {
            try
            {
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log");
                System.IO.File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss") + " " + msg + "\r\n\r\n");
            }
            catch { }
        }
    }
}
