/*
 * The assistant window: the user chooses a preset and writes a request, the window shows the
 * preset's prompt joined with the request, and a button copies that text to the clipboard for an
 * AI chat. The first preset is chosen when it opens; SelectPreset chooses another by name.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Application = Corel.Interop.VGCore.Application;

namespace BeldeRix
{
    public sealed class MainWindow : Window
    {
        private readonly List<Preset> presets = ToolboxResources.LoadPresets();
        private readonly ComboBox presetBox = new ComboBox { Margin = new Thickness(0, 4, 0, 12) };
        private readonly TextBox request = new TextBox {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, Margin = new Thickness(0, 4, 0, 12),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        private readonly TextBox prompt = new TextBox {
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 160, Margin = new Thickness(0, 4, 0, 12),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        /// <summary>
        /// cdr is null when CorelDRAW is not running or could not be reached; the window then only
        /// says so.
        /// </summary>
        public MainWindow(Application cdr)
        {
            StackPanel panel = ToolboxResources.Prepare(this, "AI 工具箱 · AI 助手", cdr != null);
            foreach (Preset preset in presets) presetBox.Items.Add(preset.Name);
            if (presets.Count > 0) presetBox.SelectedIndex = 0;
            presetBox.SelectionChanged += delegate { ShowPrompt(); };
            request.TextChanged += delegate { ShowPrompt(); };
            var copy = new Button { Content = "复制提示词", HorizontalAlignment = HorizontalAlignment.Right };
            copy.Click += delegate { Clipboard.SetText(prompt.Text); };
            panel.Children.Add(new TextBlock { Text = "预设" });
            panel.Children.Add(presetBox);
            panel.Children.Add(new TextBlock { Text = "需求" });
            panel.Children.Add(request);
            panel.Children.Add(new TextBlock { Text = "提示词" });
            panel.Children.Add(prompt);
            panel.Children.Add(copy);
            ShowPrompt();
        }

        /// <summary>
        /// A name that no preset has leaves the choice as it is.
        /// </summary>
        public void SelectPreset(string name)
        {
            int index = presets.FindIndex(x => x.Name == name);
            if (index >= 0) presetBox.SelectedIndex = index;
        }

        private void ShowPrompt()
        {
            string text = presetBox.SelectedIndex < 0 ? "" : presets[presetBox.SelectedIndex].Prompt + Environment.NewLine;
            prompt.Text = text + request.Text;
        }
    }
}
