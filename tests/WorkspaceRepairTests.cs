// The installer's repair of the user's CorelDRAW workspaces, on workspace files made here.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using GarmeLix;
using Xunit;

namespace BeldeRix.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so each test gets its
    /// own root folder, deleted with all it holds.
    /// </summary>
    public sealed class WorkspaceRepairTests : IDisposable
    {
        /// <summary>
        /// The test expects the repair to place this toolbar directly after the Standard toolbar.
        /// </summary>
        private const string Toolbar = "4b44d8c8-56b5-4ecb-9a9a-2e61ac972401";
        private const string Standard = "c2b44f69-6dec-444e-a37e-5dbf7ff43dae";
        /// <summary>
        /// The folder is not created here; WriteWorkspace creates it when it writes the first file
        /// under it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "belderix-workspace-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Builds a workspace file as a zip whose one entry, content/workspace.xml, holds the given
        /// text.
        /// </summary>
        private static void WriteWorkspace(string file, string xml)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The writer is disposed before the archive, so the entry's text is flushed before the
            // archive is finished.
            using (ZipArchive archive = ZipFile.Open(file, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("content/workspace.xml").Open()))
            {
                writer.Write(xml);
            }
        }

        /// <summary>
        /// Reads the content/workspace.xml entry back as XML, so the test can check the repaired
        /// layout.
        /// </summary>
        private static XmlDocument ReadWorkspace(string file)
        {
            var document = new XmlDocument();
            using (ZipArchive archive = ZipFile.OpenRead(file))
            using (Stream input = archive.GetEntry("content/workspace.xml").Open())
            {
                document.Load(input);
            }
            return document;
        }

        [Fact]
        public void RepairRemovesLegacyEntriesPlacesOneToolbarOnceAndSetsBadFilesAside()
        {
            string corel = Path.Combine(root, "Corel"), backups = Path.Combine(root, "backups");
            // Only this file is expected to change; the copy under Other, outside the CorelDRAW
            // 2024 folder, must stay byte for byte the same.
            string workspace = Path.Combine(corel, "CorelDRAW 2024", "Draw", "Workspace", "Mine.cdws");
            // Toolbar is docked left and comes before Standard, beside an unrelated toolbar; this
            // layout goes into both containers.
            string layout = "<toolbar guidRef='" + Toolbar + "' dock='left' /><toolbar guidRef='" + Standard + "' /><toolbar guidRef='other' />";
            // Two legacy entries must go and the kept item must stay; one container is reached
            // through guidRef with a dock in between, the other through guid.
            string xml = "<uiConfig><items><itemData guid='da239483-054f-4b15-a786-c8fa7a1f2128' /><itemData guid='kept' /></items>" +
                "<frame><container guidRef='Framework_MainFrame-layout'><dock>" + layout + "</dock></container>" +
                "<container guid='Framework_SDI-layout'>" + layout + "</container></frame>" +
                "<item guidRef='27647389-bd4c-41eb-a61c-a72c3382a35c' /></uiConfig>";
            WriteWorkspace(workspace, xml);
            string elsewhere = Path.Combine(corel, "Other", "Elsewhere.cdws");
            WriteWorkspace(elsewhere, xml);
            byte[] elsewhereBytes = File.ReadAllBytes(elsewhere);
            string broken = Path.Combine(corel, "CorelDRAW 2024", "Draw", "Workspace", "Broken.cdws");
            // Not a zip, so the repair cannot read it and must set it aside.
            File.WriteAllText(broken, "not a workspace");
            string indented = Path.Combine(corel, "CorelDRAW 2024", "Draw", "Workspace", "Indented.cdws");
            // Toolbar already follows Standard, docked top with size (514,40), the values the
            // repaired file's placed toolbar must carry; this file must stay unchanged.
            WriteWorkspace(indented, "<uiConfig>\n  <container guid='Framework_MainFrame-layout'>\n    <toolbar guidRef='" + Standard + "' />\n    <toolbar guidRef='" + Toolbar + "' dock='top' dockHost.size='(514,40)' />\n  </container>\n</uiConfig>");
            byte[] indentedBytes = File.ReadAllBytes(indented);

            WorkspaceRepairReport report = WorkspaceCacheRepair.RepairDirectory(corel, backups);
            // Mine is the one changed file; Indented is already right, Broken is skipped and
            // Elsewhere is outside the scanned folders.
            Assert.Equal(1, report.Changed);
            XmlDocument repaired = ReadWorkspace(workspace);
            Assert.Null(repaired.SelectSingleNode("//*[@guid='da239483-054f-4b15-a786-c8fa7a1f2128' or @guidRef='27647389-bd4c-41eb-a61c-a72c3382a35c']"));
            Assert.NotNull(repaired.SelectSingleNode("//itemData[@guid='kept']"));
            // Each Standard toolbar must be followed directly by Toolbar, with its dock changed
            // from left to top and its size set.
            foreach (XmlElement standard in repaired.SelectNodes("//toolbar[@guidRef='" + Standard + "']"))
            {
                var placed = (XmlElement)standard.NextSibling;
                Assert.Equal(Toolbar, placed.GetAttribute("guidRef"));
                Assert.Equal("top", placed.GetAttribute("dock"));
                Assert.Equal("(514,40)", placed.GetAttribute("dockHost.size"));
                // The left-docked Toolbar was moved rather than copied, so each container holds
                // exactly one.
                Assert.Single(standard.ParentNode.SelectNodes("toolbar[@guidRef='" + Toolbar + "']").Cast<XmlNode>());
            }
            Assert.Equal(2, repaired.SelectNodes("//toolbar[@guidRef='" + Standard + "']").Count);
            Assert.Equal(elsewhereBytes, File.ReadAllBytes(elsewhere));
            Assert.Equal(indentedBytes, File.ReadAllBytes(indented));
            // The unreadable file is reported once by path and copied whole into backups under an
            // -unreadable- name, and Mine is backed up once before being rewritten.
            string skipped = Assert.Single(report.Skipped);
            Assert.Contains(broken, skipped);
            Assert.Equal("not a workspace", File.ReadAllText(Directory.GetFiles(backups, "Broken-unreadable-*.cdws").Single()));
            Assert.Single(Directory.GetFiles(backups, "Mine-*.cdws"));

            // A second run must change nothing and leave the bytes identical, so the repair does
            // not stack another Toolbar or edit again.
            byte[] once = File.ReadAllBytes(workspace);
            Assert.Equal(0, WorkspaceCacheRepair.RepairDirectory(corel, backups).Changed);
            Assert.Equal(once, File.ReadAllBytes(workspace));
        }
    }
}
