/*
 * The toolbox home window: an entry that opens the assistant as it is, one entry a preset that
 * opens it on that preset, and whether CorelDRAW is connected. Home is its only page, so any other
 * tool name opens home with that name in the title.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BeldeRix
{
    public sealed class ToolboxWindow : Window
    {
        public ToolboxWindow(CorelBridge bridge, Action<string> openAi, string tool)
        {
            StackPanel panel = ToolboxResources.Prepare(this, tool == "home" ? "AI 工具箱" : "AI 工具箱 · " + tool, bridge.IsConnected);
            panel.Children.Add(Entry("AI 助手", delegate { openAi(null); }));
            foreach (Preset preset in ToolboxResources.LoadPresets())
            {
                // Captures the name, so every entry opens its own preset.
                string name = preset.Name;
                panel.Children.Add(Entry(name, delegate { openAi(name); }));
            }
        }

        private static Button Entry(string text, RoutedEventHandler click)
        {
            var button = new Button { Content = text, HorizontalContentAlignment = HorizontalAlignment.Left };
            button.Click += click;
            return button;
        }
    }
}
