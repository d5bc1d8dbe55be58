// The installer's jobs as its window runs them, on a temporary Program Files root with stand-in
// CorelDRAW folders and a temporary user profile.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GarmeLix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeldeRix.Tests
{
    public sealed class InstallerTests : IDisposable
    {
        /// <summary>
        /// These are the expected file lists of the add-on and runtime folders, written in the
        /// ordinal order that Names sorts into.
        /// </summary>
        private static readonly string[] AddonFiles = { "AppUI.xslt", "BeldeRix.dll", "CorelDrw.addon", "UserUI.xslt" };
        private static readonly string[] RuntimeFiles = {
            "AI工具箱.exe", "BeldeRix.Core.dll", "Corel.Interop.VGCore.dll", "Newtonsoft.Json.dll", "Styles.xaml",
            "Uninstall-CDR.ps1", "presets-original.json", "使用说明.md", "模块核查.md", "测试报告.md"
        };
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own fresh root.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "belderix-installer-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The tests rely on these variables to send the engine's Program Files, data and config
        /// lookups into root; because environment variables are process-wide, the assembly disables
        /// parallel tests.
        /// </summary>
        public InstallerTests()
        {
            Environment.SetEnvironmentVariable("ProgramW6432", Path.Combine(root, "Program Files"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "home", "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "home", "config"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ProgramW6432", null);
            // The recursive delete removes everything a test created, including backups and the
            // copied process file.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Builds root/Program Files/Corel/&lt;version&gt;/&lt;programs&gt; with an empty
        /// CorelDRW.exe; for example Corel("26", "Programs") gives a folder the engine must reject.
        /// </summary>
        private string Corel(string version, string programs = "Programs64")
        {
            string folder = Path.Combine(root, "Program Files", "Corel", version, programs);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "CorelDRW.exe"), "");
            return folder;
        }

        /// <summary>
        /// Each path goes through CreateInstallation as the window's Browse does, and the Progress
        /// has no handler, so reports are discarded.
        /// </summary>
        private static List<InstallResult> Install(params string[] programs)
        {
            return InstallerEngine.InstallAll(programs.Select(InstallerEngine.CreateInstallation).ToList(),
                new Progress<InstallProgress>());
        }

        private static string[] Names(string folder)
        {
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }

        private string Backups
        {
            get { return Path.Combine(root, "home", "local", "BeldeRix", "backups"); }
        }

        [Fact]
        public void FindsInstallationsNewestFirstAndAcceptsOnlyProgramsFolders()
        {
            string older = Corel("24"), newer = Corel("25"), x86 = Corel("26", "Programs");
            List<CorelInstallation> found = InstallerEngine.FindInstallations();
            // 25 comes before 24, and version 26, which has only a Programs folder, is not listed
            // at all.
            Assert.Equal(new[] { newer, older }, found.Select(x => x.Programs64));
            Assert.Equal("CorelDRAW 25", found[0].Name);
            Assert.Equal(newer, InstallerEngine.CreateInstallation(newer).Programs64);
            // The parent version folder is accepted and resolves to its Programs64 folder.
            Assert.Equal(newer, InstallerEngine.CreateInstallation(Path.GetDirectoryName(newer)).Programs64);
            Assert.Null(InstallerEngine.CreateInstallation(x86));
            // The Corel folder, two levels above Programs64, is rejected.
            Assert.Null(InstallerEngine.CreateInstallation(Path.Combine(root, "Program Files", "Corel")));
        }

        [Fact]
        public void FreshInstallPutsEveryPayloadFileInPlaceAndKeepsNoBackup()
        {
            string programs = Corel("25");
            InstallResult result = Install(programs).Single();
            Assert.True(result.Success, result.Error);
            Assert.False(result.WasUpdate);
            Assert.Null(result.Backup);
            Assert.Equal(AddonFiles, Names(Path.Combine(programs, "Addons", "BeldeRix")));
            Assert.Equal(RuntimeFiles, Names(Path.Combine(programs, "BeldeRix.Runtime")));
            // GetDirectories throws if the folder is missing, so this also requires the backups
            // folder to exist, and be empty, after a fresh install.
            Assert.Empty(Directory.GetDirectories(Backups));
            Assert.True(InstallerEngine.CreateInstallation(programs).PluginInstalled);
        }

        [Fact]
        public void UpdateOverTheOlderLayoutRemovesObsoleteFilesAndKeepsTheBackup()
        {
            string programs = Corel("25");
            string addon = Path.Combine(programs, "Addons", "BeldeRix"), runtime = Path.Combine(programs, "BeldeRix.Runtime");
            Directory.CreateDirectory(addon);
            Directory.CreateDirectory(runtime);
            // These older-layout files are in neither expected list, so the equality checks below
            // prove that the update removed them.
            File.WriteAllText(Path.Combine(addon, "BeldeRix.Host.dll"), "old host");
            File.WriteAllText(Path.Combine(addon, "presets-original.json"), "old presets");
            File.WriteAllText(Path.Combine(runtime, "BeldeRix.dll"), "old runtime");
            // These files alone already count as an installed add-on, which makes the run an
            // update.
            Assert.True(InstallerEngine.CreateInstallation(programs).PluginInstalled);

            InstallResult result = Install(programs).Single();
            Assert.True(result.Success, result.Error);
            Assert.True(result.WasUpdate);
            Assert.Equal(AddonFiles, Names(addon));
            Assert.Equal(RuntimeFiles, Names(runtime));
            // The backup sits under Backups and keeps the old add-on files in Addon and the old
            // runtime files in Runtime.
            Assert.StartsWith(Backups, result.Backup);
            Assert.Equal("old host", File.ReadAllText(Path.Combine(result.Backup, "Addon", "BeldeRix.Host.dll")));
            Assert.Equal("old presets", File.ReadAllText(Path.Combine(result.Backup, "Addon", "presets-original.json")));
            Assert.Equal("old runtime", File.ReadAllText(Path.Combine(result.Backup, "Runtime", "BeldeRix.dll")));
        }

        [Fact]
        public void ForeignBeldeRixFolderIsRefusedUnchangedAndTheNextInstallationGoesOn()
        {
            string foreign = Corel("25"), clean = Corel("24");
            string addon = Path.Combine(foreign, "Addons", "BeldeRix");
            Directory.CreateDirectory(addon);
            File.WriteAllText(Path.Combine(addon, "other.txt"), "not ours");

            // Results come back in input order, so index 0 is the foreign folder and index 1 the
            // clean one.
            List<InstallResult> results = Install(foreign, clean);
            Assert.False(results[0].Success);
            Assert.Contains("不是可识别的 AI 工具箱安装", results[0].Error);
            Assert.Equal(new[] { "other.txt" }, Names(addon));
            // A refused folder gains no new entries in Addons and no runtime folder.
            Assert.Equal(new[] { "BeldeRix" }, Directory.GetFileSystemEntries(Path.Combine(foreign, "Addons")).Select(Path.GetFileName));
            Assert.False(Directory.Exists(Path.Combine(foreign, "BeldeRix.Runtime")));
            // One refused installation does not stop the next one from installing.
            Assert.True(results[1].Success, results[1].Error);
            Assert.Equal(RuntimeFiles, Names(Path.Combine(clean, "BeldeRix.Runtime")));
        }

        [Fact]
        public void RunningCorelDrawOrToolboxBlocksAnInstall()
        {
            Assert.True(InstallProcessGuard.IsBlockingName("CorelDRW"));
            Assert.True(InstallProcessGuard.IsBlockingName("coreldrw"));
            Assert.True(InstallProcessGuard.IsBlockingName("AI工具箱"));
            Assert.False(InstallProcessGuard.IsBlockingName("CorelDRW.exe"));
            // CorelPP shows that the whole name must match, not a prefix.
            Assert.False(InstallProcessGuard.IsBlockingName("CorelPP"));
            // This assumes nothing with a blocking name is running on the test machine.
            Assert.Null(InstallProcessGuard.BlockingProduct());

            // A program named like CorelDRAW's process blocks while it runs.
            Directory.CreateDirectory(root);
            string corel = Path.Combine(root, "CorelDRW");
            // Copying /bin/sleep needs a Unix-like system; the process name comes from the file
            // name, and the 30-second sleep keeps it running for the check.
            File.Copy("/bin/sleep", corel);
            using (Process process = Process.Start(new ProcessStartInfo(corel, "30") { UseShellExecute = false }))
            {
                // Kill and WaitForExit run even if the assertion fails, so the process has ended
                // before Dispose deletes root.
                try { Assert.Equal("CorelDRAW", InstallProcessGuard.BlockingProduct()); }
                finally { process.Kill(); process.WaitForExit(); }
            }
        }
    }
}
