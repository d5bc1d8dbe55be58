// The toolbox program's data and update check, through BeldeRix.Core as AI工具箱.exe loads it.
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BeldeRix.Tests
{
    /// <summary>
    /// Checks the toolbox's shipped presets and the update check, both reached through static
    /// members, so nothing is constructed first.
    /// </summary>
    public sealed class ToolboxTests
    {
        [Fact]
        public void ShippedPresetsHoldThoseThatTheToolbarOpens()
        {
            // The Single call below throws if a name is missing or appears twice, so each toolbar
            // name must match exactly one preset.
            var presets = ToolboxResources.LoadPresets();
            foreach (string name in new[] { "绘图", "菜单生成", "一键效果" })
            {
                Assert.False(string.IsNullOrWhiteSpace(presets.Single(x => x.Name == name).Prompt));
            }
        }

        [Fact]
        public void UpdateCheckOffersOnlyANewerVersionWithAWebAddress()
        {
            // A fresh folder per run keeps the settings and answer files apart from other runs and
            // from earlier failures.
            string root = Path.Combine(Path.GetTempPath(), "belderix-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                string settings = Path.Combine(root, "tools.json"), answer = Path.Combine(root, "update.json");
                var current = new Version(1, 2, 3, 0);
                // The settings file doesn't exist yet, so no update is offered.
                Assert.Null(UpdateService.FindUpdate(settings, current));
                File.WriteAllText(settings, "{\"Toolbar\": [\"AI\"]}");
                // Settings without an UpdateUrl give no update either.
                Assert.Null(UpdateService.FindUpdate(settings, current));

                // The update address is a file URI to the answer file beside the settings, so the
                // check reads a local answer instead of going to the network.
                File.WriteAllText(settings, "{\"Toolbar\": [\"AI\"], \"UpdateUrl\": \"" + new Uri(answer).AbsoluteUri + "\"}");
                File.WriteAllText(answer, "{\"Version\": \"1.3.0\", \"Url\": \"https://example.com/setup\"}");
                var update = UpdateService.FindUpdate(settings, current);
                Assert.Equal("1.3.0", update.Version);
                Assert.Equal("https://example.com/setup", update.Url);
                // An equal version, written with four parts, is not offered.
                File.WriteAllText(answer, "{\"Version\": \"1.2.3.0\", \"Url\": \"https://example.com/setup\"}");
                Assert.Null(UpdateService.FindUpdate(settings, current));
                // The JSON escape turns this into a plain Windows path, and a newer version with
                // no web address is still refused.
                File.WriteAllText(answer, "{\"Version\": \"2.0.0\", \"Url\": \"C:\\\\setup.exe\"}");
                Assert.Null(UpdateService.FindUpdate(settings, current));
                // A version that cannot be parsed gives null.
                File.WriteAllText(answer, "{\"Version\": \"next\", \"Url\": \"https://example.com/setup\"}");
                Assert.Null(UpdateService.FindUpdate(settings, current));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
