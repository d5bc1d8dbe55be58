/*
 * Builds a fixed-height horizontal strip of tool buttons from a local settings file and rebuilds
 * it whenever that file changes while the control is loaded. The constructor and every refresh
 * read the tool ids, build buttons in catalog order and pin the control's width to the measured
 * strip. File watcher events arrive on background threads and are merged into one queued
 * dispatcher call back into the rebuild. A click passes the tool id to a launcher; the default
 * launcher registers the host application object once per process and then starts the companion
 * executable with that id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BeldeRix
{
    public sealed class ToolbarHost : UserControl
    {
        /// <summary>
        /// Catalog entry; Id is both the key matched against the settings file and the value passed
        /// to the companion program as --tool.
        /// </summary>
        private sealed class Tool
        {
            public readonly string Id;
            public readonly string Name;
            public readonly string Icon;

            public Tool(string id, string name, string icon)
            {
                Id = id;
                Name = name;
                Icon = icon;
            }
        }

        /// <summary>
        /// Catalog order decides button order on the strip, whatever order the settings file lists
        /// ids in; ids missing here are dropped when the settings file is read.
        /// </summary>
        private static readonly Tool[] Tools = {
            new Tool("AI", "绘图", "\uE790"),
            new Tool("OCR", "文本", "\uE8D2"),
            new Tool("CD", "AI菜单", "\uE8F1"),
            new Tool("XGT", "一键效果图", "\uE91B"),
            new Tool("DB", "待办事项", "\uE73E"),
            new Tool("DC", "导出图片", "\uE74E"),
            new Tool("BC", "尺寸标注", "\uE9E9"),
            new Tool("US", "统一尺寸", "\uE740"),
            new Tool("AD", "对齐分布", "\uE8E4"),
            new Tool("PG", "自动分页", "\uE8A5"),
            new Tool("MX", "矩阵拼版", "\uE80A"),
            new Tool("KT", "抠图巡边", "\uE91B"),
            new Tool("ZQ", "一键转曲", "\uE70F"),
            new Tool("QZ", "重叠群组", "\uE8A9"),
            new Tool("UI", "界面设置", "\uE713"),
            new Tool("Font", "常用字体", "\uE8D2"),
            new Tool("Color", "常用颜色", "\uE2B1"),
            new Tool("XM", "项目目录", "\uE8B7"),
            new Tool("CJ", "插件目录", "\uE8B7"),
            new Tool("UP", "插件更新", "\uE895")
        };
        /// <summary>
        /// Used when the settings file is missing, unreadable or has no Toolbar array; an empty
        /// array is not replaced by these.
        /// </summary>
        private static readonly string[] Defaults = { "AI", "OCR", "DC", "BC", "ZQ", "QZ" };

        private readonly string settingsPath;
        private readonly Action<string> launcher;
        private FileSystemWatcher watcher;
        /// <summary>
        /// Set to 1 while a refresh is waiting on the dispatcher (0 otherwise), so a burst of
        /// watcher events schedules at most one rebuild.
        /// </summary>
        private int refreshQueued;
        [DllImport("oleaut32.dll")]
        private static extern int RegisterActiveObject(
            [MarshalAs(UnmanagedType.IUnknown)] object activeObject,
            ref Guid classId,
            uint flags,
            out uint register);

        /// <summary>
        /// Nonzero once the application object is registered; static so registration happens once
        /// per process, not once per toolbar.
        /// </summary>
        private static uint rotCookie;
        private static readonly object RotGate = new object();

        public ToolbarHost(Corel.Interop.VGCore.Application app)
            : this(app, DefaultSettingsPath, null)
        {
        }

        public ToolbarHost(Corel.Interop.VGCore.Application app, string settingsPath)
            : this(app, settingsPath, null)
        {
        }

        /// <summary>
        /// A null settingsPath falls back to the default file and a null launcher to the external
        /// companion launch; GetFullPath makes a relative path absolute before the watcher splits
        /// it into folder and file name.
        /// </summary>
        public ToolbarHost(Corel.Interop.VGCore.Application app, string settingsPath, Action<string> launcher)
        {
            Trace("ToolbarHost constructor started; CDR=" + (app == null ? "null" : "available"));
            this.settingsPath = Path.GetFullPath(settingsPath ?? DefaultSettingsPath);
            this.launcher = launcher ?? (id => LaunchExternal(id, app));
            Height = 32;
            MinHeight = 32;
            MaxHeight = 32;
            HorizontalAlignment = HorizontalAlignment.Left;
            HorizontalContentAlignment = HorizontalAlignment.Left;
            VerticalContentAlignment = VerticalAlignment.Center;
            Background = Brushes.Transparent;
            ClipToBounds = true;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            FontSize = 14;
            UseLayoutRounding = true;
            // Builds content immediately so the width is known before the host lays the control
            // out.
            RefreshToolbar();
            Trace("ToolbarHost content created; width=" + Width);
            Loaded += delegate
            {
                Trace("ToolbarHost loaded");
                // Watching runs only while loaded; the extra refresh picks up edits made while the
                // control was unloaded and unwatched.
                StartWatching();
                RefreshToolbar();
            };
            Unloaded += delegate { StopWatching(); };
        }

        private static string DefaultSettingsPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BeldeRix", "tools.json");
            }
        }

        /// <summary>
        /// Resets the queued flag first, so a file change that lands during this rebuild queues a
        /// new one instead of being lost.
        /// </summary>
        public void RefreshToolbar()
        {
            Interlocked.Exchange(ref refreshQueued, 0);
            var visible = ReadVisibleTools();
            var panel = new StackPanel {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(1, 0, 1, 0),
                Background = Brushes.Transparent
            };
            panel.Children.Add(new Border {
                Width = 28, Height = 28, Background = Brush("#E0EDE8"), CornerRadius = new CornerRadius(7),
                Margin = new Thickness(0, 0, 4, 0),
                Child = Icon("\uE790", 17d)
            });
            foreach (var tool in Tools.Where(x => visible.Contains(x.Id))) panel.Children.Add(Button(tool));
            panel.Children.Add(Button(new Tool("more", "更多", "\uE80A")));
            Content = panel;
            // Measures with unlimited width so the panel reports its natural width; rounding up
            // and pinning Min, Max and Width keeps the host from stretching or clipping the strip.
            panel.Measure(new Size(double.PositiveInfinity, 30));
            double width = Math.Ceiling(panel.DesiredSize.Width);
            MinWidth = width;
            MaxWidth = width;
            Width = width;
            InvalidateMeasure();
            InvalidateArrange();
        }

        /// <summary>
        /// Reads the Toolbar array with regular expressions rather than a JSON parser. Example:
        /// "Toolbar": ["DC","AI","XYZ","AI"] captures DC, AI, XYZ and AI; XYZ is not in the catalog
        /// and the repeated AI collapses, giving {DC, AI}, which still displays as AI then DC.
        /// </summary>
        private HashSet<string> ReadVisibleTools()
        {
            if (!File.Exists(settingsPath)) return new HashSet<string>(Defaults, StringComparer.Ordinal);
            try
            {
                string text = File.ReadAllText(settingsPath);
                // The lazy match stops at the first closing bracket after the key, so only a flat
                // array of strings is read.
                Match m = Regex.Match(text, "\\\"Toolbar\\\"\\s*:\\s*\\[(.*?)\\]", RegexOptions.Singleline);
                if (!m.Success) return new HashSet<string>(Defaults, StringComparer.Ordinal);
                var ids = Regex.Matches(m.Groups[1].Value, "\\\"([^\\\"]*)\\\"").Cast<Match>().Select(x => x.Groups[1].Value);
                return new HashSet<string>(ids.Where(id => Tools.Any(x => x.Id == id)), StringComparer.Ordinal);
            }
            catch (IOException) { return new HashSet<string>(Defaults, StringComparer.Ordinal); }
            catch (UnauthorizedAccessException) { return new HashSet<string>(Defaults, StringComparer.Ordinal); }
        }

        private Button Button(Tool tool)
        {
            var content = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            content.Children.Add(Icon(tool.Icon, 14d));
            content.Children.Add(new TextBlock {
                Text = tool.Name, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            });
            var button = new Button {
                Content = content, Tag = tool.Id, FontSize = 14d, FontFamily = FontFamily,
                Padding = new Thickness(7, 1, 7, 1), MinHeight = 28, Height = 28,
                Margin = new Thickness(0, 0, 2, 0), Background = Brush("#F5F7FA"),
                Foreground = Brush("#183148"), BorderBrush = Brush("#E0E6ED"), BorderThickness = new Thickness(1)
            };
            // Captures the tool, so every click sends that button's own id.
            button.Click += delegate { Open(tool.Id); };
            return button;
        }

        private static TextBlock Icon(string glyph, double size)
        {
            return new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = size, Foreground = Brush("#226F64"), VerticalAlignment = VerticalAlignment.Center };
        }

        private static Brush Brush(string value)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        }

        /// <summary>
        /// Any launch failure, including a missing executable or a failed registration, becomes a
        /// message box instead of escaping into the host.
        /// </summary>
        private void Open(string id)
        {
            try { launcher(id); }
            catch (Exception ex)
            {
                MessageBox.Show("AI 工具箱启动失败：" + ex.Message, "AI 工具箱", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private static void LaunchExternal(string id, Corel.Interop.VGCore.Application app)
        {
            EnsureActiveObject(app);
            // Example: an assembly at C:\P\Host\Addons\Studio\X.dll gives plugin
            // C:\P\Host\Addons\Studio, program C:\P\Host and runtime
            // C:\P\Host\BeldeRix.Runtime.
            string assembly = Assembly.GetExecutingAssembly().Location, plugin = Path.GetDirectoryName(assembly);
            string program = Path.GetDirectoryName(Path.GetDirectoryName(plugin));
            string runtime = Path.Combine(program, "BeldeRix.Runtime");
            string exe = Path.Combine(runtime, "AI工具箱.exe");
            if (!File.Exists(exe)) throw new FileNotFoundException("缺少独立运行程序，请重新安装最新版。", exe);
            // The tool id goes to the companion program only through this argument; the host
            // object reaches it through the registration above. The Process object is disposed at
            // once; the companion program keeps running.
            Process.Start(new ProcessStartInfo(exe, "--tool=" + id) {
                WorkingDirectory = runtime, UseShellExecute = false, CreateNoWindow = true
            })?.Dispose();
        }

        /// <summary>
        /// Puts the host application object into the running object table under a fixed class id so
        /// another process can look it up; a failing HRESULT throws to the caller.
        /// </summary>
        private static void EnsureActiveObject(Corel.Interop.VGCore.Application app)
        {
            if (app == null) return;
            // The lock and the cookie check keep concurrent or repeated launches from registering
            // twice.
            lock (RotGate)
            {
                if (rotCookie != 0) return;
                var clsid = new Guid("23BC0002-82E4-4B4B-8408-99B11EFDA631");
                uint cookie;
                int hr = RegisterActiveObject(app, ref clsid, 0, out cookie);
                if (hr < 0) Marshal.ThrowExceptionForHR(hr);
                rotCookie = cookie;
            }
        }

        /// <summary>
        /// Appends timestamped lines to host.log and swallows every error, so logging can never
        /// break construction or loading.
        /// </summary>
        private static void Trace(string message)
        {
            try
            {
                string root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BeldeRix");
                Directory.CreateDirectory(root);
                File.AppendAllText(Path.Combine(root, "host.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
            catch { }
        }

        private void StartWatching()
        {
            // Loaded can fire more than once, so any earlier watcher is disposed before a new one
            // is made; if the folder does not exist yet, nothing is watched until the next load.
            StopWatching();
            string folder = Path.GetDirectoryName(settingsPath);
            if (!Directory.Exists(folder)) return;
            watcher = new FileSystemWatcher(folder, Path.GetFileName(settingsPath))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            watcher.Changed += SettingsChanged;
            watcher.Created += SettingsChanged;
            watcher.Deleted += SettingsChanged;
            watcher.Renamed += SettingsRenamed;
            watcher.EnableRaisingEvents = true;
        }

        private void SettingsChanged(object sender, FileSystemEventArgs e)
        {
            QueueRefresh();
        }

        private void SettingsRenamed(object sender, RenamedEventArgs e)
        {
            QueueRefresh();
        }

        private void QueueRefresh()
        {
            // Watcher callbacks run off the UI thread, so the rebuild is sent to the dispatcher;
            // only the caller that flips the flag from 0 to 1 posts it.
            if (Interlocked.Exchange(ref refreshQueued, 1) != 0) return;
            Dispatcher.BeginInvoke(
                new Action(RefreshToolbar),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Disabling events before Dispose stops further callbacks from queuing refreshes after
        /// unload.
        /// </summary>
        private void StopWatching()
        {
            if (watcher == null) return;
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
            watcher = null;
        }
    }
}
