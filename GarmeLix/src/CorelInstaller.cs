/*
 * Finds 64-bit CorelDRAW installations and installs an embedded payload into each one. Add-on
 * files go into Programs64\Addons\BeldeRix and runtime files go into Programs64\BeldeRix.Runtime.
 * FindInstallations walks the Corel folders under Program Files and turns each Programs64 folder
 * into a CorelInstallation through CreateInstallation. InstallAll then runs InstallOne for each
 * selected installation. InstallOne checks the target paths, extracts the manifest resources to a
 * staging folder, validates them, backs up the current files, copies the payload and deletes
 * obsolete files. It then validates the result and repairs the user's workspace caches, restoring
 * the backup if any of those steps throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace GarmeLix {
    /// <summary>
    /// One Programs64 folder that holds CorelDRW.exe, together with the data the installer shows
    /// for it and its detected major version.
    /// </summary>
    internal sealed class CorelInstallation {
        public string Programs64;
        public string Name;
        public int MajorVersion;
        /// <summary>
        /// True when the add-on folder holds either the current BeldeRix.dll or the older
        /// BeldeRix.Host.dll, so both layouts show as installed.
        /// </summary>
        public bool PluginInstalled;
        /// <summary>
        /// Text shown in the selection list: the name plus either "installed, will update" or "can
        /// install".
        /// </summary>
        public override string ToString() { return Name + (PluginInstalled ? "  ·  已安装，将更新" : "  ·  可安装"); }
    }

    /// <summary>
    /// Value is a percentage from 0 to 100 and Message is the status text, as reported by
    /// InstallAll.
    /// </summary>
    internal sealed class InstallProgress { public int Value; public string Message; }

    /// <summary>
    /// Outcome for one installation; Backup is only kept for updates, and Warning lists the
    /// workspace files that the cache repair skipped.
    /// </summary>
    internal sealed class InstallResult {
        public CorelInstallation Installation;
        public bool Success, WasUpdate;
        public string Backup, Error, Warning;
    }

    internal static class InstallerEngine {
        public const string Product = "AI 工具箱";
        /// <summary>
        /// Every file embedded as a manifest resource named "payload." plus the file name;
        /// AddonPayload and RuntimePayload split exactly these 14 names between the two target
        /// folders.
        /// </summary>
        private static readonly string[] Payload = new string[] {
            "AI工具箱.exe", "BeldeRix.dll", "BeldeRix.Core.dll", "Newtonsoft.Json.dll",
            "Corel.Interop.VGCore.dll", "Styles.xaml", "presets-original.json", "AppUI.xslt", "UserUI.xslt",
            "CorelDrw.addon", "Uninstall-CDR.ps1", "使用说明.md", "测试报告.md", "模块核查.md"
        };
        private static readonly string[] AddonPayload = new string[] { "BeldeRix.dll", "AppUI.xslt", "UserUI.xslt", "CorelDrw.addon" };
        private static readonly string[] RuntimePayload = new string[] { "AI工具箱.exe", "BeldeRix.Core.dll", "Newtonsoft.Json.dll", "Corel.Interop.VGCore.dll", "Styles.xaml", "presets-original.json", "Uninstall-CDR.ps1", "使用说明.md", "测试报告.md", "模块核查.md" };
        /// <summary>
        /// Names deleted from the add-on folder after copying; apart from BeldeRix.Host.dll these
        /// are exactly the RuntimePayload names, so runtime files never stay next to the add-on.
        /// </summary>
        private static readonly string[] ObsoleteAddonPayload = new string[] { "BeldeRix.Host.dll", "AI工具箱.exe", "BeldeRix.Core.dll", "Newtonsoft.Json.dll", "Corel.Interop.VGCore.dll", "Styles.xaml", "presets-original.json", "Uninstall-CDR.ps1", "使用说明.md", "测试报告.md", "模块核查.md" };
        /// <summary>
        /// Names deleted from the runtime folder, because BeldeRix.dll now lives only in Addons.
        /// </summary>
        private static readonly string[] ObsoleteRuntimePayload = new string[] { "BeldeRix.dll", "BeldeRix.Host.dll" };

        /// <summary>
        /// ProgramW6432 is read as well because a 32-bit process gets the x86 folder from
        /// ProgramFiles; the case-insensitive set merges the two roots when both point at the same
        /// place. The result is sorted newest major version first, then by path.
        /// </summary>
        public static List<CorelInstallation> FindInstallations() {
            HashSet<string> folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] roots = new string[] {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                Environment.GetEnvironmentVariable("ProgramW6432")
            };
            foreach (string candidateRoot in roots) {
                if (string.IsNullOrWhiteSpace(candidateRoot)) continue;
                string corelRoot = Path.Combine(candidateRoot, "Corel");
                if (!Directory.Exists(corelRoot)) continue;
                foreach (string exe in SafeFiles(corelRoot, "CorelDRW.exe")) {
                    string folder = Path.GetDirectoryName(exe);
                    if (!string.Equals(Path.GetFileName(folder), "Programs64", StringComparison.OrdinalIgnoreCase)) continue;
                    folders.Add(Path.GetFullPath(folder));
                }
            }
            return folders.Select(CreateInstallation).Where(x => x != null)
                .OrderByDescending(x => x.MajorVersion).ThenBy(x => x.Programs64, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Depth-first walk with an explicit stack that yields matches lazily; folders that cannot
        /// be listed are skipped instead of aborting the whole search.
        /// </summary>
        private static IEnumerable<string> SafeFiles(string root, string pattern) {
            Stack<string> pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0) {
                string folder = pending.Pop();
                string[] files;
                try { files = Directory.GetFiles(folder, pattern, SearchOption.TopDirectoryOnly); }
                catch (UnauthorizedAccessException) { files = new string[0]; }
                catch (IOException) { files = new string[0]; }
                foreach (string file in files) yield return file;

                string[] children;
                try { children = Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly); }
                catch (UnauthorizedAccessException) { continue; }
                catch (IOException) { continue; }
                foreach (string child in children) pending.Push(child);
            }
        }

        /// <summary>
        /// Accepts either a Programs64 folder or its parent and returns null when no
        /// Programs64\CorelDRW.exe is found there.
        /// </summary>
        public static CorelInstallation CreateInstallation(string selectedPath) {
            if (string.IsNullOrWhiteSpace(selectedPath)) return null;
            string programs = Path.GetFullPath(selectedPath);
            if (!File.Exists(Path.Combine(programs, "CorelDRW.exe"))) {
                string nested = Path.Combine(programs, "Programs64");
                if (File.Exists(Path.Combine(nested, "CorelDRW.exe"))) programs = nested;
                else return null;
            }
            if (!string.Equals(Path.GetFileName(programs), "Programs64", StringComparison.OrdinalIgnoreCase)) return null;
            string exe = Path.Combine(programs, "CorelDRW.exe");
            int major = 0;
            // Any failure reading version info leaves major at 0, so the folder-name fallback
            // below is tried.
            try { major = FileVersionInfo.GetVersionInfo(exe).FileMajorPart; } catch { }
            if (major <= 0) {
                int parsed;
                // The fallback parses the folder above Programs64, e.g. a parent named "25" gives
                // major 25; a non-numeric name keeps 0 and the display name "CorelDRAW 64 位".
                string name = Path.GetFileName(Path.GetDirectoryName(programs));
                if (int.TryParse(name, out parsed)) major = parsed;
            }
            string display = major > 0 ? "CorelDRAW " + major : "CorelDRAW 64 位";
            return new CorelInstallation {
                Programs64 = programs,
                MajorVersion = major,
                Name = display,
                PluginInstalled = File.Exists(Path.Combine(programs, "Addons", "BeldeRix", "BeldeRix.dll"))
                    || File.Exists(Path.Combine(programs, "Addons", "BeldeRix", "BeldeRix.Host.dll"))
            };
        }

        /// <summary>
        /// Each installation runs in turn, and an exception becomes a failed result so the rest
        /// still run. With 3 items, the reports for the second one are 33 before it runs and 66
        /// after it, because the values are truncated.
        /// </summary>
        public static List<InstallResult> InstallAll(IList<CorelInstallation> installations, IProgress<InstallProgress> progress) {
            List<InstallResult> results = new List<InstallResult>();
            for (int i = 0; i < installations.Count; i++) {
                CorelInstallation item = installations[i];
                progress.Report(new InstallProgress { Value = (int)((i * 100.0) / installations.Count), Message = "正在处理 " + item.Name + "…" });
                try { results.Add(InstallOne(item)); }
                catch (Exception ex) { results.Add(new InstallResult { Installation = item, Success = false, Error = ex.Message }); }
                progress.Report(new InstallProgress { Value = (int)(((i + 1) * 100.0) / installations.Count), Message = "已完成 " + (i + 1) + " / " + installations.Count });
            }
            return results;
        }

        private static InstallResult InstallOne(CorelInstallation installation) {
            // The path is resolved again here because the installation may come from a path the
            // user picked.
            string programs = Path.GetFullPath(installation.Programs64);
            if (!File.Exists(Path.Combine(programs, "CorelDRW.exe"))) throw new DirectoryNotFoundException("CorelDRAW 主程序不存在。");
            string addons = Path.GetFullPath(Path.Combine(programs, "Addons"));
            string destination = Path.GetFullPath(Path.Combine(addons, "BeldeRix"));
            string runtime = Path.GetFullPath(Path.Combine(programs, "BeldeRix.Runtime"));
            // The targets must lie strictly inside Addons and Programs64; the separator is
            // appended so that a sibling folder sharing the same prefix does not pass.
            if (!destination.StartsWith(addons + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("插件安装目录校验失败。");
            if (!runtime.StartsWith(programs + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("独立程序目录校验失败。");
            // Writing through a junction or symbolic link would put files outside Programs64, so
            // existing link folders stop the install.
            if (Directory.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("插件目录是链接目录，已停止安装。");
            if (Directory.Exists(runtime) && (File.GetAttributes(runtime) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("独立程序目录是链接目录，已停止安装。");

            // Either the current or the older add-on layout counts as an existing install. The
            // older layout has Host.dll in Addons, or BeldeRix.dll in the runtime folder.
            bool isUpdate = File.Exists(Path.Combine(destination, "BeldeRix.dll")) || File.Exists(Path.Combine(destination, "BeldeRix.Host.dll")) || File.Exists(Path.Combine(runtime, "BeldeRix.Core.dll")) || File.Exists(Path.Combine(runtime, "BeldeRix.dll"));
            // A non-empty folder with none of the known files is refused rather than overwritten.
            if (Directory.Exists(destination) && !isUpdate && Directory.EnumerateFileSystemEntries(destination).Any()) throw new InvalidOperationException("目标目录已存在，但不是可识别的 AI 工具箱安装。");
            if (Directory.Exists(runtime) && !isUpdate && Directory.EnumerateFileSystemEntries(runtime).Any()) throw new InvalidOperationException("独立程序目录已存在，但不是可识别的 AI 工具箱安装。");
            Directory.CreateDirectory(addons);
            // Staging sits inside Addons under a unique GUID name and is removed in the finally
            // block whether the install succeeds or fails.
            string staging = Path.Combine(addons, ".BeldeRix-install-" + Guid.NewGuid().ToString("N"));
            string backup = null;
            WorkspaceRepairReport workspaceReport = null;
            try {
                Extract(staging);
                ValidateExtracted(staging);
                // The backup is taken only after the payload has been extracted and validated, and
                // before anything in the target folders changes.
                backup = Backup(destination, runtime, installation.MajorVersion);
                try {
                    Directory.CreateDirectory(destination);
                    Directory.CreateDirectory(runtime);
                    foreach (string file in AddonPayload) File.Copy(Path.Combine(staging, file), Path.Combine(destination, file), true);
                    foreach (string file in RuntimePayload) File.Copy(Path.Combine(staging, file), Path.Combine(runtime, file), true);
                    // Deletion runs after copying; BeldeRix.dll is not in ObsoleteAddonPayload, so
                    // the freshly copied add-on stays.
                    foreach (string file in ObsoleteAddonPayload) { string path = Path.Combine(destination, file); if (File.Exists(path)) File.Delete(path); }
                    foreach (string file in ObsoleteRuntimePayload) { string path = Path.Combine(runtime, file); if (File.Exists(path)) File.Delete(path); }
                    ValidateInstallation(destination, runtime);
                    // The workspace repair is inside the same try block, so an exception that
                    // escapes it also rolls back the installed files.
                    workspaceReport = WorkspaceCacheRepair.RepairCurrentUser();
                }
                catch { Restore(destination, runtime, backup); throw; }
                // A fresh install has nothing worth keeping, so its backup is removed on a
                // best-effort basis and not reported.
                if (!isUpdate) { try { Directory.Delete(backup, true); } catch { } backup = null; }
                // Warning becomes an empty string when no workspace file was skipped.
                return new InstallResult { Installation = installation, Success = true, WasUpdate = isUpdate, Backup = backup, Warning = workspaceReport == null ? null : string.Join("\r\n", workspaceReport.Skipped) };
            }
            finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        }

        /// <summary>
        /// File.Create overwrites any file of the same name, and a missing resource aborts with
        /// InvalidDataException before the targets are touched.
        /// </summary>
        private static void Extract(string destination) {
            Directory.CreateDirectory(destination);
            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (string fileName in Payload) {
                using (Stream input = assembly.GetManifestResourceStream("payload." + fileName)) {
                    if (input == null) throw new InvalidDataException("安装包缺少文件：" + fileName);
                    using (FileStream output = File.Create(Path.Combine(destination, fileName))) input.CopyTo(output);
                }
            }
        }

        private static void ValidateExtracted(string folder) {
            // GetAssemblyName reads only the assembly metadata, and it throws if the file is not a
            // .NET assembly.
            if (AssemblyName.GetAssemblyName(Path.Combine(folder, "BeldeRix.dll")).Name != "BeldeRix") throw new InvalidDataException("CDR 隔离启动组件校验失败。");
            if (AssemblyName.GetAssemblyName(Path.Combine(folder, "BeldeRix.Core.dll")).Name != "BeldeRix.Core") throw new InvalidDataException("独立程序程序集校验失败。");
            if (!File.Exists(Path.Combine(folder, "AI工具箱.exe"))) throw new InvalidDataException("独立运行程序缺失。");
        }

        /// <summary>
        /// Re-checks the copied files. BeldeRix.dll must have an empty public key token, no runtime
        /// file may remain in Addons, and no obsolete file may remain in the runtime folder.
        /// </summary>
        private static void ValidateInstallation(string destination, string runtime) {
            AssemblyName addonAssembly = AssemblyName.GetAssemblyName(Path.Combine(destination, "BeldeRix.dll"));
            if (addonAssembly.Name != "BeldeRix" || addonAssembly.GetPublicKeyToken().Length != 0) throw new InvalidDataException("CDR 隔离启动组件校验失败。");
            if (AssemblyName.GetAssemblyName(Path.Combine(runtime, "BeldeRix.Core.dll")).Name != "BeldeRix.Core") throw new InvalidDataException("独立程序程序集校验失败。");
            if (!File.Exists(Path.Combine(runtime, "AI工具箱.exe"))) throw new InvalidDataException("独立运行程序缺失。");
            if (RuntimePayload.Any(name => File.Exists(Path.Combine(destination, name)))) throw new InvalidDataException("业务文件不得留在 CDR Addons 目录。");
            if (ObsoleteRuntimePayload.Any(name => File.Exists(Path.Combine(runtime, name)))) throw new InvalidDataException("旧版宿主文件不得留在独立程序目录。");
        }

        private static string Backup(string destination, string runtime, int majorVersion) {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string backupRoot = Path.Combine(local, "BeldeRix", "backups");
            // The backup path has the form
            // LocalApplicationData\BeldeRix\backups\Installer-CDR<major or Unknown>-<timestamp to
            // milliseconds>.
            string backup = Path.Combine(backupRoot, "Installer-CDR" + (majorVersion > 0 ? majorVersion.ToString() : "Unknown") + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            string addonBackup = Path.Combine(backup, "Addon");
            string runtimeBackup = Path.Combine(backup, "Runtime");
            Directory.CreateDirectory(addonBackup);
            Directory.CreateDirectory(runtimeBackup);
            // Marker files record which target folders existed, so Restore can delete only the
            // folders this install created.
            if (Directory.Exists(destination)) File.WriteAllText(Path.Combine(backup, "addon.existed"), "");
            if (Directory.Exists(runtime)) File.WriteAllText(Path.Combine(backup, "runtime.existed"), "");
            // Every name that the install might overwrite or delete is saved, including obsolete
            // ones.
            foreach (string file in Payload.Concat(ObsoleteAddonPayload).Distinct()) {
                string source = Path.Combine(destination, file);
                if (File.Exists(source)) File.Copy(source, Path.Combine(addonBackup, file));
            }
            foreach (string file in RuntimePayload.Concat(ObsoleteRuntimePayload).Distinct()) {
                string source = Path.Combine(runtime, file);
                if (File.Exists(source)) File.Copy(source, Path.Combine(runtimeBackup, file));
            }
            return backup;
        }

        /// <summary>
        /// Deletes every known payload name, copies the backed-up files back, then removes a folder
        /// only if it had no marker and is empty. For example, a failed fresh install leaves no
        /// folders behind.
        /// </summary>
        private static void Restore(string destination, string runtime, string backup) {
            Directory.CreateDirectory(destination);
            Directory.CreateDirectory(runtime);
            foreach (string file in Payload.Concat(ObsoleteAddonPayload).Distinct()) { string path = Path.Combine(destination, file); if (File.Exists(path)) File.Delete(path); }
            foreach (string file in RuntimePayload.Concat(ObsoleteRuntimePayload).Distinct()) { string path = Path.Combine(runtime, file); if (File.Exists(path)) File.Delete(path); }
            string addonBackup = Path.Combine(backup, "Addon");
            string runtimeBackup = Path.Combine(backup, "Runtime");
            foreach (string file in Directory.GetFiles(addonBackup)) File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
            foreach (string file in Directory.GetFiles(runtimeBackup)) File.Copy(file, Path.Combine(runtime, Path.GetFileName(file)), true);
            if (!File.Exists(Path.Combine(backup, "addon.existed")) && !Directory.EnumerateFileSystemEntries(destination).Any()) Directory.Delete(destination);
            if (!File.Exists(Path.Combine(backup, "runtime.existed")) && !Directory.EnumerateFileSystemEntries(runtime).Any()) Directory.Delete(runtime);
        }
    }
}
