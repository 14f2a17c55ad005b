/*
 * Starts the app: sets up error reporting, applies visual styles, then runs MainForm as the
 * message loop when any argument contains "-tester", and otherwise hands control to
 * WindowManager.Run. Any exception that escapes startup ends in a "Fatal error" message box.
 */
using System;
using System.Windows.Forms;
using Ixnevia.Troubleshooter.App.web_view;
using Ixnevia.Troubleshooter.Services;

namespace Ixnevia.Troubleshooter.App
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                InitSentry();
                Application.EnableVisualStyles();
                // Both calls must come before the first window is created, because
                // SetCompatibleTextRenderingDefault throws after that point.
                Application.SetCompatibleTextRenderingDefault(false);

                if (ShouldRunTester(args))
                {
                    Application.Run(new MainForm());
                }
                else
                {
                    WindowManager mg = new WindowManager();
                    mg.Run();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Fatal error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static bool ShouldRunTester(string[] args)
        {
            var shouldRunTester = false;

            foreach (var arg in args)
            {
                // This is a substring match, so "--tester" also selects tester mode, and the first
                // matching argument returns at once.
                if (arg.Contains("-tester"))
                {
                    return true;
                }

                shouldRunTester = false;
            }

            return shouldRunTester;
        }

        private static void InitSentry()
        {
            try
            {
                SentryReporter.Instance.Init();
            }
            catch (Exception)
            {
            }
        }
    }
}
