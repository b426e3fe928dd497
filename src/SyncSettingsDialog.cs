/*
 * A settings dialog hosts a web page and treats navigation to one custom scheme-and-host address
 * as the page's submit action. The saved pool and component IDs are passed to the page as
 * comma-joined query values. When the page navigates to the custom address, its query is parsed
 * and written back into the loaded settings, the settings are saved, a sync is started and the
 * dialog closes with true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.UI;

namespace PribeVia
{
    public class SyncSettingsDialog : Dialog<bool>
    {
        private ZalbetroSyncSettings _settings;
        private List<CheckBox> _poolChecks = new List<CheckBox>();
        private List<string> _poolIds = new List<string>();

        public SyncSettingsDialog()
        {
            Title = "PribeVia Sync Settings";
            Resizable = true;
            Width = 800;
            Height = 600;

            _settings = ZalbetroSyncSettings.Load();

            var webView = new WebView();
            string poolsQuery = string.Join(",", _settings.SyncedTeamIds);
            string componentsQuery = string.Join(",", _settings.SyncedComponentIds);
            
            webView.Url = new Uri($"http://localhost:3000/settings?pools={poolsQuery}&components={componentsQuery}");

            webView.DocumentLoading += (s, e) =>
            {
                if (e.Uri.Scheme == "pribevia" && e.Uri.Host == "settings")
                {
                    e.Cancel = true; // Stop loading the fake URL
                    
                    // Each pair is split on '=' and only the value is unescaped. A pair without
                    // '=' or a repeated key makes this line throw inside the handler.
                    var query = e.Uri.Query.TrimStart('?').Split('&')
                        .Select(x => x.Split('='))
                        .ToDictionary(k => k[0], v => Uri.UnescapeDataString(v[1]));

                    // Defaults to true when the key is absent or not a valid bool.
                    bool autoUpdate = true;
                    if (query.ContainsKey("autoUpdate") && bool.TryParse(query["autoUpdate"], out bool autoRaw))
                    {
                        autoUpdate = autoRaw;
                    }

                    string poolsRaw = query.ContainsKey("pools") ? query["pools"] : "";
                    // An absent or empty value yields an empty list, which clears the saved pool
                    // selection.
                    var selectedPools = string.IsNullOrEmpty(poolsRaw) ? new List<string>() : new List<string>(poolsRaw.Split(','));
                    
                    string componentsRaw = query.ContainsKey("components") ? query["components"] : "";
                    var selectedComponents = string.IsNullOrEmpty(componentsRaw) ? new List<string>() : new List<string>(componentsRaw.Split(','));
                    
                    _settings.AutoUpdateEnabled = autoUpdate;
                    _settings.SyncedTeamIds = selectedPools;
                    _settings.SyncedComponentIds = selectedComponents;
                    _settings.Save();
                    
                    RhinoApp.WriteLine("Zalbetro: Sync settings saved. Starting download...");
                    // SyncNow is async void, so this returns immediately while the download
                    // continues.
                    ZalbetroSyncWorker.Instance.SyncNow();
                    // Close is queued to run after this navigation handler returns.
                    Application.Instance.AsyncInvoke(() => Close(true));
                }
            };

            Content = webView;
        }
    }
}
