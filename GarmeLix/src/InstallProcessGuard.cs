using System;
using System.Diagnostics;

namespace GarmeLix {
    public static class InstallProcessGuard {
        /// <summary>
        /// Names are compared without the .exe suffix, matching Process.ProcessName.
        /// </summary>
        public static bool IsBlockingName(string name) {
            return string.Equals(name, "CorelDRW", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "AI工具箱", StringComparison.OrdinalIgnoreCase);
        }

        public static string BlockingProduct() {
            // Every Process object is disposed, including the one that caused an early return.
            foreach (Process process in Process.GetProcesses()) {
                try {
                    if (IsBlockingName(process.ProcessName)) {
                        return string.Equals(process.ProcessName, "CorelDRW", StringComparison.OrdinalIgnoreCase)
                            ? "CorelDRAW"
                            : InstallerEngine.Product;
                    }
                }
                // A process that exits between the listing and reading its name no longer blocks;
                // Mono only reads the name then, and throws for it.
                catch (InvalidOperationException) { }
                finally {
                    process.Dispose();
                }
            }
            return null;
        }
    }
}
