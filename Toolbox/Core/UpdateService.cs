/*
 * The update check that runs once the toolbox window has loaded. The update address is the key
 * UpdateUrl of the toolbar's settings file (%LOCALAPPDATA%\BeldeRix\tools.json). Where it is set,
 * the address is read off the UI thread for {"Version": "x.y.z", "Url": "..."}; a version newer
 * than this BeldeRix.Core is offered in a message box owned by the window, and Url is opened if the
 * user agrees. No address, no answer or a bad answer shows nothing, and startup goes on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BeldeRix
{
    public static class UpdateService
    {
        internal sealed class UpdateInfo
        {
            public string Version { get; set; }
            public string Url { get; set; }
        }

        public static async void CheckAtStartup(Window owner)
        {
            try
            {
                string settings = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BeldeRix", "tools.json");
                Version current = typeof(UpdateService).Assembly.GetName().Version;
                UpdateInfo update = await Task.Run(() => FindUpdate(settings, current));
                if (update == null) return;
                if (MessageBox.Show(owner, "发现新版本 " + update.Version + "，是否打开下载页面？", "AI 工具箱",
                        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    Process.Start(update.Url)?.Dispose();
                }
            }
            catch
            {
                // A failed check is silent.
            }
        }

        /// <summary>
        /// Returns the update to offer, or null when no address is set or the answer names no newer
        /// version with an http or https address. A failed download or unreadable JSON throws.
        /// </summary>
        internal static UpdateInfo FindUpdate(string settingsPath, Version current)
        {
            if (!File.Exists(settingsPath)) return null;
            string address = (string)JObject.Parse(File.ReadAllText(settingsPath))["UpdateUrl"];
            if (string.IsNullOrWhiteSpace(address)) return null;
            string answer;
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                answer = client.DownloadString(address);
            }
            var update = JsonConvert.DeserializeObject<UpdateInfo>(answer);
            Version offered;
            Uri link;
            if (update == null || !Version.TryParse(update.Version, out offered) || offered <= current) return null;
            if (!Uri.TryCreate(update.Url, UriKind.Absolute, out link) ||
                (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps)) return null;
            return update;
        }
    }
}
