/*
 * What both toolbox windows read from beside the program: the presets of presets-original.json,
 * loaded through one loader, and Styles.xaml, merged into a window's resources when it opens.
 * Prepare also gives each window the same look and the CorelDRAW connection line at its top.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Newtonsoft.Json;

namespace BeldeRix
{
    /// <summary>
    /// One entry of presets-original.json: the name listed in both windows and the prompt that the
    /// assistant puts before the user's request.
    /// </summary>
    internal sealed class Preset
    {
        public string Name { get; set; }
        public string Prompt { get; set; }
    }

    internal static class ToolboxResources
    {
        private static string Beside(string file)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
        }

        public static List<Preset> LoadPresets()
        {
            return JsonConvert.DeserializeObject<List<Preset>>(
                File.ReadAllText(Beside("presets-original.json"), Encoding.UTF8)) ?? new List<Preset>();
        }

        /// <summary>
        /// Merges Styles.xaml into the window, sets its title, font and background, and returns
        /// the panel that holds its content, which starts with whether CorelDRAW is connected.
        /// </summary>
        public static StackPanel Prepare(Window window, string title, bool connected)
        {
            using (FileStream styles = File.OpenRead(Beside("Styles.xaml")))
            {
                window.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(styles));
            }
            window.Title = title;
            window.Width = 480;
            window.SizeToContent = SizeToContent.Height;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.FontFamily = new FontFamily("Microsoft YaHei UI");
            window.FontSize = 14;
            window.SetResourceReference(Control.BackgroundProperty, "WindowBrush");
            var panel = new StackPanel { Margin = new Thickness(16) };
            var state = new TextBlock {
                Text = connected ? "CorelDRAW 已连接" : "CorelDRAW 未连接（仍可生成提示词）",
                Margin = new Thickness(0, 0, 0, 12)
            };
            state.SetResourceReference(TextBlock.ForegroundProperty, connected ? "AccentBrush" : "MutedBrush");
            panel.Children.Add(state);
            window.Content = panel;
            return panel;
        }
    }
}
