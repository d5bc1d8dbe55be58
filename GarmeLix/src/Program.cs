/*
 * Starts the WinForms installer window and returns InstallerWindow.LastExitCode as the process
 * exit code once the window closes.
 */
using System;
using System.Windows.Forms;

namespace GarmeLix {
    internal static class Program {
        [STAThread]
        private static int Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (InstallerWindow window = new InstallerWindow()) {
                Application.Run(window);
            }
            return InstallerWindow.LastExitCode;
        }
    }
}
