/*
 * Runs a fixed-size installer window that lists detected 64-bit installations of the host
 * application, lets the user add one by folder, and installs or updates the plugin on every
 * checked entry. The constructor builds the controls, runs detection once the window is first
 * shown, and starts a timer that keeps polling InstallProcessGuard. The start button stays enabled
 * only while something is checked and nothing blocking is running. InstallSelected hands the
 * checked items to InstallerEngine.InstallAll on a worker thread, reports progress back on the UI
 * thread, and then locks the window into a finished state with an exit code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace GarmeLix
{
    internal sealed class InstallerWindow : Form
    {
        /// <summary>
        /// Stays 2 until a run finishes, then becomes 0 if every result succeeded or 1 if any
        /// failed.
        /// </summary>
        public static int LastExitCode = 2;
        private readonly CheckedListBox installations = new CheckedListBox();
        private readonly Label state = new Label();
        private readonly Label selectedPath = new Label();
        private readonly Label runningHint = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly TextBox log = new TextBox();
        private readonly System.Windows.Forms.Timer processTimer = new System.Windows.Forms.Timer();
        private Button primary;
        private Button close;
        /// <summary>
        /// Set once an install run ends; from then on RefreshPrimary does nothing, so the hidden
        /// start button is never re-enabled.
        /// </summary>
        private bool completed;

        private static readonly Color Green = Color.FromArgb(33, 122, 105);
        private static readonly Color Dark = Color.FromArgb(24, 48, 72);
        private static readonly Color Muted = Color.FromArgb(105, 120, 135);
        private static readonly Color Border = Color.FromArgb(220, 228, 235);

        public InstallerWindow()
        {
            Text = "AI 工具箱 · 安装与更新";
            ClientSize = new Size(660, 560);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(246, 248, 251);
            Font = new Font("Microsoft YaHei UI", 9F);
            BuildInterface();
            // Detection waits for Shown, so the window is already visible while
            // InstallerEngine.FindInstallations runs.
            Shown += delegate { DetectInstallations(); };
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // During a run the close button is disabled, so closing is refused until
                // InstallSelected re-enables it or sets completed.
                if (!completed && !close.Enabled) e.Cancel = true;
            };
            processTimer.Interval = 900;
            // Polling every 900 ms means that closing or starting a blocking program shows up in
            // the hint and the button state within about a second.
            processTimer.Tick += delegate { RefreshRunningState(); };
            processTimer.Start();
            // ItemCheck fires before CheckedItems reflects the new state, so the refresh is posted
            // with BeginInvoke to run after the change is applied.
            installations.ItemCheck += delegate { BeginInvoke((Action)RefreshPrimary); };
            installations.SelectedIndexChanged += delegate { ShowSelectedPath(); };
        }

        private void BuildInterface()
        {
            Panel header = new Panel{ Dock = DockStyle.Top, Height = 88, BackColor = Green };
            Controls.Add(header);
            header.Controls.Add(new Label{ Text = InstallerEngine.Product, ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 20F, FontStyle.Bold), AutoSize = true, Location = new Point(24, 15) });
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            header.Controls.Add(new Label{ Text = "安装与更新中心  ·  v" + version, ForeColor = Color.FromArgb(220,245,238), Font = new Font("Microsoft YaHei UI", 9.5F), AutoSize = true, Location = new Point(27, 56) });

            Panel card = new Panel{ BackColor = Color.White, Location = new Point(18, 105), Size = new Size(624, 430) };
            Controls.Add(card);
            // The rectangle is drawn at Width - 1 and Height - 1 because a pen outline covers its
            // right and bottom edge pixels, and the full size would clip them.
            card.Paint += delegate(object s, PaintEventArgs e) { using (Pen p = new Pen(Border)) e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1); };
            card.Controls.Add(new Label{ Text = "选择要安装的 CorelDRAW", ForeColor = Dark, Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold), AutoSize = true, Location = new Point(18, 16) });
            card.Controls.Add(new Label{ Text = "自动识别所有 64 位版本；已安装插件的版本会优先选中。", ForeColor = Muted, AutoSize = true, Location = new Point(20, 47) });

            installations.CheckOnClick = true; installations.BorderStyle = BorderStyle.FixedSingle;
            installations.Location = new Point(20, 75); installations.Size = new Size(584, 120);
            installations.Font = new Font("Microsoft YaHei UI", 9F);
            card.Controls.Add(installations);

            selectedPath.AutoSize = false; selectedPath.AutoEllipsis = true; selectedPath.ForeColor = Muted;
            selectedPath.Location = new Point(20, 200); selectedPath.Size = new Size(584, 20);
            card.Controls.Add(selectedPath);

            Button detect = FlatButton("重新检测", false); detect.Location = new Point(20, 226); detect.Size = new Size(96, 32);
            detect.Click += delegate { DetectInstallations(); }; card.Controls.Add(detect);
            Button browse = FlatButton("选择其他位置", false); browse.Location = new Point(126, 226); browse.Size = new Size(118,32);
            browse.Click += Browse; card.Controls.Add(browse);
            state.AutoSize = false; state.TextAlign = ContentAlignment.MiddleRight; state.ForeColor = Muted;
            state.Location = new Point(260, 226); state.Size = new Size(344,32); card.Controls.Add(state);
            runningHint.AutoSize = false; runningHint.Location = new Point(20, 270); runningHint.Size = new Size(584, 34);
            runningHint.TextAlign = ContentAlignment.MiddleLeft; runningHint.Padding = new Padding(10, 0, 10, 0);
            card.Controls.Add(runningHint);
            progress.Location = new Point(20, 316); progress.Size = new Size(584, 8); progress.Style = ProgressBarStyle.Continuous; card.Controls.Add(progress);
            log.Location = new Point(20, 337); log.Size = new Size(584, 45); log.Multiline = true; log.ReadOnly = true;
            log.BorderStyle = BorderStyle.None; log.BackColor = Color.White; log.ForeColor = Muted; log.ScrollBars = ScrollBars.Vertical; card.Controls.Add(log);
            card.Controls.Add(new Label{ Text = "只清理 AI 工具箱自身旧工具栏缓存；不改其他插件和设计文件。", ForeColor = Muted, AutoSize = true, Location = new Point(20,398) });
            close = FlatButton("取消", false); close.Location = new Point(392,390); close.Size = new Size(90,32); close.Click += delegate { Close(); }; card.Controls.Add(close);
            primary = FlatButton("开始安装 / 更新", true); primary.Location = new Point(492,390); primary.Size = new Size(112,32); primary.Click += InstallSelected; card.Controls.Add(primary);
        }

        /// <summary>
        /// Builds the two button styles: main buttons get the green fill, white bold text and no
        /// border, and the others get white fill, dark text and a one-pixel border.
        /// </summary>
        private static Button FlatButton(string text, bool main)
        {
            Button b = new Button{ Text = text, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = new Font("Microsoft YaHei UI", 9F, main ? FontStyle.Bold : FontStyle.Regular) };
            b.FlatAppearance.BorderSize = main ? 0 : 1; b.FlatAppearance.BorderColor = Border; b.BackColor = main ? Green : Color.White; b.ForeColor = main ? Color.White : Dark; return b;
        }

        /// <summary>
        /// Rebuilds the list from scratch, so any folder added through Browse is dropped on
        /// re-detection.
        /// </summary>
        private void DetectInstallations()
        {
            installations.Items.Clear();
            List<CorelInstallation> found = InstallerEngine.FindInstallations();
            foreach (CorelInstallation item in found) installations.Items.Add(item, false);
            List<CorelInstallation> withPlugin = found.Where(delegate(CorelInstallation x) { return x.PluginInstalled; }).ToList();
            // Entries that already have the plugin are all checked; with none, only the first
            // entry is checked. For example, three found with the plugin on entries 1 and 2 checks
            // those two, and three found without it checks entry 0.
            if (withPlugin.Count > 0) {
                for (int i = 0; i < found.Count; i++) if (found[i].PluginInstalled) installations.SetItemChecked(i, true);
            } else if (found.Count > 0) installations.SetItemChecked(0, true);
            if (found.Count > 0) installations.SelectedIndex = 0;
            state.Text = found.Count == 0 ? "未发现，请手动选择目录" : "已发现 " + found.Count + " 个版本";
            log.Text = found.Count == 0 ? "请选择包含 CorelDRW.exe 的 Programs64 目录。" : "可同时勾选多个版本。更新时会分别备份原插件。";
            // Refreshing the running state also calls RefreshPrimary, and the second call only
            // recomputes the same enabled state.
            RefreshRunningState(); RefreshPrimary();
        }

        private void ShowSelectedPath()
        {
            // SelectedItem is null when the list is empty or nothing is selected, which clears the
            // path label.
            CorelInstallation current = installations.SelectedItem as CorelInstallation;
            selectedPath.Text = current == null ? "" : "位置：" + current.Programs64;
        }

        private void Browse(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                dialog.Description = "选择 CorelDRAW 的 Programs64 目录或其上一级版本目录"; dialog.ShowNewFolderButton = false;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // A null result means the chosen folder was not accepted as an installation, and
                // the list is left untouched.
                CorelInstallation manual = InstallerEngine.CreateInstallation(dialog.SelectedPath);
                if (manual == null) { state.Text = "所选目录不是有效的 64 位 CorelDRAW"; return; }
                for (int i = 0; i < installations.Items.Count; i++) {
                    CorelInstallation existing = (CorelInstallation)installations.Items[i];
                    // Paths are compared case-insensitively, so picking a folder that is already
                    // listed just checks that entry instead of adding a duplicate.
                    if (string.Equals(existing.Programs64, manual.Programs64, StringComparison.OrdinalIgnoreCase)) { installations.SetItemChecked(i, true); return; }
                }
                // Items.Add returns the new index, which is used to select the entry so its path
                // appears in the label below the list.
                int index = installations.Items.Add(manual, true);
                installations.SelectedIndex = index;
                state.Text = "已添加 " + manual.Name; RefreshPrimary();
            }
        }

        private void RefreshRunningState()
        {
            // A non-null value names the program that must be closed and is inserted into the hint
            // text.
            string running = InstallProcessGuard.BlockingProduct();
            bool blocked = running != null;
            runningHint.Text = blocked ? "请关闭所有 " + running + " 窗口，关闭后即可继续。" : "准备就绪，可以安全安装或更新。";
            runningHint.BackColor = blocked ? Color.FromArgb(255,246,219) : Color.FromArgb(231,247,241);
            runningHint.ForeColor = blocked ? Color.FromArgb(151,103,0) : Green;
            RefreshPrimary();
        }

        private void RefreshPrimary()
        {
            if (completed) return;
            // The guard is queried again here rather than reusing the hint, so clicks on
            // checkboxes between timer ticks still see the current running state.
            primary.Enabled = installations.CheckedItems.Count > 0 && InstallProcessGuard.BlockingProduct() == null;
            primary.BackColor = primary.Enabled ? Green : Color.FromArgb(183,199,195);
        }

        private async void InstallSelected(object sender, EventArgs e)
        {
            // Checked again at click time because a blocking program may have started after the
            // last timer tick.
            if (InstallProcessGuard.BlockingProduct() != null) { RefreshRunningState(); return; }
            // The checked items are copied into a list on the UI thread, so the worker thread
            // never reads the control.
            List<CorelInstallation> selected = installations.CheckedItems.Cast<CorelInstallation>().ToList();
            if (selected.Count == 0) return;
            // Disabling the close button also makes the FormClosing handler cancel any attempt to
            // close the window while the install runs.
            primary.Enabled = false; close.Enabled = false; installations.Enabled = false;
            progress.Value = 1; log.Text = "开始校验安装包…";
            // The reporter is created on the UI thread, so its callback runs there and can update
            // controls. Values are clamped to 0–100 because the progress bar rejects values
            // outside its default range.
            Progress<InstallProgress> reporter = new Progress<InstallProgress>(delegate(InstallProgress p)
            { progress.Value = Math.Max(0, Math.Min(100, p.Value)); log.Text = p.Message; });
            // InstallAll runs on a thread-pool thread so the window keeps repainting and handling
            // progress callbacks. The method resumes on the UI thread after await.
            List<InstallResult> results = await System.Threading.Tasks.Task.Run<List<InstallResult>>(
                delegate { return InstallerEngine.InstallAll(selected, reporter); });
            // With three results and two successes, failed is 1, the exit code becomes 1 and the
            // state reads "完成 2，失败 1".
            int success = results.Count(delegate(InstallResult r) { return r.Success; });
            int failed = results.Count - success;
            progress.Value = 100;
            // Writes one line per installation with its update-or-install status or its error,
            // followed by any warning on its own line, and ends with a fixed note.
            log.Text = string.Join(Environment.NewLine, results.Select(delegate(InstallResult r) {
                return r.Installation.Name + "：" + (r.Success ? (r.WasUpdate ? "更新完成" : "安装完成") : "失败 · " + r.Error) + (string.IsNullOrWhiteSpace(r.Warning) ? "" : "\r\n" + r.Warning);
            })) + "\r\n仅修复本工具箱旧缓存，未修改其他插件。";
            // Results are kept on screen and the primary button is hidden, so the window can only
            // be closed after a run. The timer stops so that it does not replace the result hint.
            completed = true; LastExitCode = failed == 0 ? 0 : 1; processTimer.Stop();
            // The list is re-enabled, but checking items no longer changes anything because
            // RefreshPrimary returns early once completed is set.
            installations.Enabled = true; close.Enabled = true; close.Text = "关闭"; primary.Visible = false;
            state.Text = failed == 0 ? "全部完成" : "完成 " + success + "，失败 " + failed;
            runningHint.Text = failed == 0 ? "安装完成，重新打开 CorelDRAW 即可使用。" : "部分版本未完成，请查看上方结果后重试。";
            runningHint.BackColor = failed == 0 ? Color.FromArgb(231,247,241) : Color.FromArgb(255,235,235);
            runningHint.ForeColor = failed == 0 ? Green : Color.FromArgb(180,45,45);
        }
    }
}
