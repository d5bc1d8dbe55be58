/*
 * Starts the toolbox: it reads the tool name from the command line, tries to connect to a running
 * CorelDRAW, and builds either the assistant window or the toolbox home window. Once the window
 * has a handle it is owned by the CorelDRAW main window, and an update check runs when it loads.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;

internal static class Program
{
    /// <summary>
    /// Used to skip CorelDRAW main windows that are minimized when picking an owner.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);

    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            // Takes the first argument starting with "--tool=" (any case) and strips the
            // seven-character prefix, so "--TOOL=CD" gives "CD". Null arguments count as empty,
            // and the default is "AI".
            string tool = (args ?? new string[0]).Select(x => x ?? "").FirstOrDefault(x => x.StartsWith("--tool=", StringComparison.OrdinalIgnoreCase))?.Substring(7) ?? "AI";
            // The process exits only after every window closes, including an assistant window
            // opened from the home window.
            var app = new Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
            Corel.Interop.VGCore.Application cdr = null;
            // A connection is tried only if CorelDRAW is running. Failures are swallowed, so
            // windows may receive a null application.
            if (Process.GetProcessesByName("CorelDRW").Any())
            {
                try { cdr = new BeldeRix.CorelBridge().Connect(); }
                catch { }
            }
            Window window = CreateWindow(tool, cdr);
            // 必须在窗口句柄创建后（第一个 WM_PAINT 之前）设置 owner，
            // 否则运行时改 owner 会触发窗口销毁重建，可视句柄与 RootVisual 拆离，窗口永久空白。
            window.SourceInitialized += (s, e) => AttachToCdr(window);
            window.Loaded += (s, e) => BeldeRix.UpdateService.CheckAtStartup(window);
            app.Run(window);
        }
        catch (Exception ex)
        {
            // Any startup exception ends the process after this message.
            MessageBox.Show("启动失败：" + ex.Message, "AI 工具箱");
        }
    }

    private static Window CreateWindow(string tool, Corel.Interop.VGCore.Application cdr)
    {
        // These names are matched case-sensitively, so "ai" falls through to the toolbox window.
        if (tool == "AI" || tool == "CD" || tool == "XGT")
        {
            var w = new BeldeRix.MainWindow(cdr);
            if (tool == "CD") w.SelectPreset("菜单生成");
            else if (tool == "XGT") w.SelectPreset("一键效果");
            return w;
        }
        BeldeRix.MainWindow aiWindow = null;
        // Reuses one assistant window. Closing it clears the reference, so the next call creates a
        // new one.
        Action<string> openAi = preset =>
        {
            if (aiWindow == null)
            {
                aiWindow = new BeldeRix.MainWindow(cdr);
                aiWindow.Closed += (s, e) => { aiWindow = null; };
            }
            if (preset != null) aiWindow.SelectPreset(preset);
            if (!aiWindow.IsVisible) aiWindow.Show();
            // Restores the window from minimized before activating it; a maximized window stays maximized.
            if (aiWindow.WindowState == WindowState.Minimized) aiWindow.WindowState = WindowState.Normal;
            aiWindow.Activate();
        };
        // An empty or whitespace tool name opens "home"; other names pass through unchanged.
        return new BeldeRix.ToolboxWindow(new BeldeRix.CorelBridge(cdr), openAi, string.IsNullOrWhiteSpace(tool) ? "home" : tool);
    }

    /// <summary>工具箱是独立进程，主窗口必须和 CorelDRW 绑定关系才能正确“置顶但不抢 Corel 子窗口”。</summary>
    private static void AttachToCdr(Window window)
    {
        var cdr = Process.GetProcessesByName("CorelDRW")
            .FirstOrDefault(x => x.MainWindowHandle != IntPtr.Zero && !IsIconic(x.MainWindowHandle));
        if (cdr != null)
        {
            // The process object is disposed after use. If no suitable CorelDRAW window exists, no
            // owner is set.
            using (cdr)
            {
                BeldeRix.NativeWindowOwner.Set(window, cdr.MainWindowHandle);
            }
        }
    }
}
