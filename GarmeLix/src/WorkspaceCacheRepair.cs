/*
 * Edits the current user's CorelDRAW workspace files, which are .cdws zip archives found in
 * folders named Workspace under AppData\Corel. It removes elements tied to the two GUIDs in
 * LegacyProductGuids and places a toolbar element for ToolbarGuid right after the
 * StandardToolbarGuid toolbar in the main-frame and SDI layouts. Each file is edited as a
 * temporary copy; the original is backed up, then swapped out with File.Replace. Unreadable files
 * are copied aside and reported as skipped, so one bad file does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;

namespace GarmeLix {
    /// <summary>
    /// Changed counts the files rewritten, and Skipped holds one message per file that could not be
    /// processed.
    /// </summary>
    public sealed class WorkspaceRepairReport {
        public int Changed;
        public readonly List<string> Skipped = new List<string>();
    }

    public static class WorkspaceCacheRepair {
        private static readonly string[] LegacyProductGuids = new string[] {
            "da239483-054f-4b15-a786-c8fa7a1f2128",
            "27647389-bd4c-41eb-a61c-a72c3382a35c"
        };
        private const string ToolbarGuid = "4b44d8c8-56b5-4ecb-9a9a-2e61ac972401";
        private const string StandardToolbarGuid = "c2b44f69-6dec-444e-a37e-5dbf7ff43dae";

        public static WorkspaceRepairReport RepairCurrentUser() {
            string corel = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Corel");
            // Each run gets its own timestamped backup folder, so earlier backups are never
            // overwritten.
            string backup = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BeldeRix",
                "workspace-backups",
                DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            return RepairDirectory(corel, backup);
        }

        public static WorkspaceRepairReport RepairDirectory(string corelDirectory, string backupDirectory) {
            WorkspaceRepairReport report = new WorkspaceRepairReport();
            if (!Directory.Exists(corelDirectory)) return report;
            // Only files whose direct parent folder is named Workspace are touched; other .cdws
            // files found in the tree are ignored.
            foreach (string file in Directory.GetFiles(corelDirectory, "*.cdws", SearchOption.AllDirectories)) {
                DirectoryInfo parent = Directory.GetParent(file);
                if (parent == null ||
                    !string.Equals(parent.Name, "Workspace", StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                try {
                    if (RepairFile(file, backupDirectory)) report.Changed++;
                }
                catch (Exception ex) when (
                    ex is InvalidDataException ||
                    ex is IOException ||
                    ex is UnauthorizedAccessException ||
                    ex is XmlException) {
                    string backupMessage;
                    try {
                        Directory.CreateDirectory(backupDirectory);
                        string copy = Path.Combine(
                            backupDirectory,
                            Path.GetFileNameWithoutExtension(file) + "-unreadable-" +
                            Guid.NewGuid().ToString("N") + Path.GetExtension(file));
                        // The copy has a unique name and overwrite is off, and a failed copy is
                        // recorded in the message instead of being thrown.
                        File.Copy(file, copy, false);
                        backupMessage = "已备份：" + copy;
                    }
                    catch (Exception backupException) {
                        backupMessage = "备份失败：" + backupException.Message;
                    }
                    report.Skipped.Add("已跳过异常工作区 " + file + " · " + ex.Message + " · " + backupMessage);
                }
            }
            return report;
        }

        /// <summary>
        /// Returns false and leaves the original untouched, with no backup, when nothing needed
        /// removing or adding.
        /// </summary>
        public static bool RepairFile(string workspaceFile, string backupDirectory) {
            string file = Path.GetFullPath(workspaceFile);
            string temporary = file + ".belderix-" + Guid.NewGuid().ToString("N") + ".tmp";
            File.Copy(file, temporary, true);
            try {
                using (ZipArchive archive = ZipFile.Open(temporary, ZipArchiveMode.Update)) {
                    ZipArchiveEntry entry = archive.GetEntry("content/workspace.xml");
                    if (entry == null) throw new InvalidDataException("CDR 工作区缺少 content/workspace.xml。");
                    // The XML is loaded with DTDs prohibited and no resolver, so no external
                    // content is fetched, and whitespace is kept so the rest of the layout keeps
                    // its form.
                    XmlDocument document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                    using (Stream input = entry.Open())
                    using (XmlReader reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) {
                        document.Load(reader);
                    }
                    if (!RemoveProductCache(document)) return false;
                    // The entry is deleted and created again, so the new XML starts from an empty
                    // entry instead of being written over the old data.
                    entry.Delete();
                    ZipArchiveEntry replacement = archive.CreateEntry("content/workspace.xml", CompressionLevel.Optimal);
                    using (Stream output = replacement.Open())
                    using (XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), Indent = false, CloseOutput = false })) {
                        document.Save(writer);
                    }
                }
                Directory.CreateDirectory(backupDirectory);
                string backup = Path.Combine(
                    backupDirectory,
                    Path.GetFileNameWithoutExtension(file) + "-" + Guid.NewGuid().ToString("N") + Path.GetExtension(file));
                // The untouched original is copied to the backup folder before it is replaced.
                File.Copy(file, backup, false);
                // The temporary file is moved into place and no longer exists afterwards, so the
                // next line stops the finally block from deleting it.
                File.Replace(temporary, file, null, true);
                temporary = null;
                return true;
            }
            finally {
                if (temporary != null && File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Two passes, each setting changed when it edits the document. First, every element whose
        /// guid or guidRef matches a GUID in LegacyProductGuids is removed. The matches are copied
        /// to an array first so that removing nodes does not disturb the iteration.
        /// </summary>
        private static bool RemoveProductCache(XmlDocument document) {
            bool changed = false;
            foreach (string guid in LegacyProductGuids) {
                XmlNodeList matches = document.SelectNodes("//*[@guid='" + guid + "' or @guidRef='" + guid + "']");
                if (matches == null) continue;
                foreach (XmlNode node in matches.Cast<XmlNode>().ToArray()) {
                    if (node.ParentNode == null) continue;
                    node.ParentNode.RemoveChild(node);
                    changed = true;
                }
            }
            // The union selects the StandardToolbarGuid toolbar under both the main-frame and SDI
            // layout containers, matching each container by guid or guidRef.
            XmlNodeList primaryToolbars = document.SelectNodes(
                "//container[@guid='Framework_MainFrame-layout' or @guidRef='Framework_MainFrame-layout']" +
                "//toolbar[@guidRef='" + StandardToolbarGuid + "'] | " +
                "//container[@guid='Framework_SDI-layout' or @guidRef='Framework_SDI-layout']" +
                "//toolbar[@guidRef='" + StandardToolbarGuid + "']");
            if (primaryToolbars != null) {
                foreach (XmlElement primary in primaryToolbars) {
                    XmlElement[] existingToolbars = primary.ParentNode.SelectNodes(
                        "toolbar[@guidRef='" + ToolbarGuid + "']")
                        .Cast<XmlElement>()
                        .ToArray();
                    // If exactly one toolbar already sits right after the standard toolbar (with
                    // only whitespace between them) with the expected dock and size and no
                    // userVisibility, the layout is left as is. This keeps repeated runs from
                    // rewriting the file.
                    if (existingToolbars.Length == 1 &&
                        ReferenceEquals(existingToolbars[0].SelectSingleNode("preceding-sibling::*[1]"), primary) &&
                        existingToolbars[0].GetAttribute("dock") == "top" &&
                        existingToolbars[0].GetAttribute("dockHost.size") == "(514,40)" &&
                        !existingToolbars[0].HasAttribute("userVisibility")) {
                        continue;
                    }
                    // Otherwise every copy among the siblings is removed and one fresh element is
                    // inserted. For example, two existing copies become one and changed is set.
                    foreach (XmlElement toolbar in existingToolbars) {
                        toolbar.ParentNode.RemoveChild(toolbar);
                        changed = true;
                    }
                    XmlElement newToolbar = document.CreateElement("toolbar");
                    newToolbar.SetAttribute("guidRef", ToolbarGuid);
                    newToolbar.SetAttribute("dock", "top");
                    newToolbar.SetAttribute("dockHost.size", "(514,40)");
                    primary.ParentNode.InsertAfter(newToolbar, primary);
                    changed = true;
                }
            }
            return changed;
        }
    }
}
