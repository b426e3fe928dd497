/*
 * A dialog lets the user choose which component categories appear in the Grasshopper ribbon by
 * switching each proxy's exposure between hidden and primary. Construction counts, per category,
 * how many non-obsolete proxies exist and how many are hidden. A category counts as hidden only
 * when all of its proxies are. Those lists and an obsolete-visible flag go to a web page as
 * escaped query values. When the page navigates to the custom tidyup address, the reply is applied
 * to every proxy, and the ribbon is rebuilt only if some exposure changed.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.UI;
using Grasshopper.Kernel;
using Grasshopper;
using System.Linq;
using Grasshopper.Plugin;

namespace PribeVia
{
    public class TidyupDialog : Dialog<bool>
    {
        public TidyupDialog()
        {
            Title = "Tidyup Plugins";
            Resizable = true;
            Width = 800;
            Height = 600;

            // Both maps ignore case, so categories differing only in letter case are merged into
            // one entry.
            var categoryHiddenCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var categoryTotalCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            
            int totalObsoleteCount = 0;
            int hiddenObsoleteCount = 0;

            foreach (var proxy in Instances.ComponentServer.ObjectProxies)
            {
                // Obsolete proxies are counted apart and never enter the category maps.
                if (proxy.Obsolete)
                {
                    totalObsoleteCount++;
                    if (proxy.Exposure == GH_Exposure.hidden) hiddenObsoleteCount++;
                    continue;
                }
                
                var category = proxy.Desc.Category;
                // Proxies without a category are skipped here and are also left untouched when the
                // reply is applied.
                if (string.IsNullOrWhiteSpace(category)) continue;

                if (!categoryTotalCounts.ContainsKey(category)) 
                {
                    categoryTotalCounts[category] = 0;
                    categoryHiddenCounts[category] = 0;
                }
                
                categoryTotalCounts[category]++;
                if (proxy.Exposure == GH_Exposure.hidden) categoryHiddenCounts[category]++;
            }

            var knownCategories = categoryTotalCounts.Keys.OrderBy(c => c).ToList();

            // Determine fully hidden categories for initial state
            var hiddenCategories = new List<string>();
            foreach (var c in knownCategories)
            {
                // Example: a category with 5 of 5 proxies hidden is listed; one with 4 of 5 hidden
                // is not, so a partly hidden category starts out shown.
                if (categoryHiddenCounts[c] == categoryTotalCounts[c] && categoryTotalCounts[c] > 0)
                {
                    hiddenCategories.Add(c);
                }
            }

            // Obsolete entries count as visible when at least one is not hidden. With no obsolete
            // proxies at all, the flag is false.
            bool obsoleteVisible = totalObsoleteCount > 0 && hiddenObsoleteCount < totalObsoleteCount;

            var categoriesQuery = System.Uri.EscapeDataString(string.Join(",", knownCategories));
            var hiddenQuery = System.Uri.EscapeDataString(string.Join(",", hiddenCategories));

            var webView = new WebView();
            webView.Url = new Uri($"http://localhost:3000/tidyup?categories={categoriesQuery}&hidden={hiddenQuery}&obsolete={obsoleteVisible.ToString().ToLower()}");

            webView.DocumentLoading += (s, e) =>
            {
                if (e.Uri.Scheme == "pribevia" && e.Uri.Host == "tidyup")
                {
                    e.Cancel = true;
                    
                    var query = e.Uri.Query.TrimStart('?').Split('&')
                        .Select(x => x.Split('='))
                        .ToDictionary(k => k[0], v => Uri.UnescapeDataString(v[1]));
                    string hiddenRaw = query.ContainsKey("hidden") ? query["hidden"] : "";
                    // RemoveEmptyEntries makes an empty or missing reply mean that no category is
                    // hidden.
                    var hiddenSet = new HashSet<string>(hiddenRaw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
                    
                    // Defaults to true when the key is absent or not a valid bool.
                    bool showObsolete = true;
                    if (query.ContainsKey("obsolete") && bool.TryParse(query["obsolete"], out bool obsRaw))
                    {
                        showObsolete = obsRaw;
                    }

                    // Apply component visibilities
                    int modifiedCount = 0;
                    foreach (var proxy in Instances.ComponentServer.ObjectProxies)
                    {
                        if (proxy.Obsolete)
                        {
                            // Obsolete proxies are switched as one group, and any other exposure
                            // level they had is replaced by primary or hidden.
                            GH_Exposure targetExp = showObsolete ? GH_Exposure.primary : GH_Exposure.hidden;
                            if (proxy.Exposure != targetExp)
                            {
                                proxy.Exposure = targetExp;
                                modifiedCount++;
                            }
                            continue;
                        }

                        var category = proxy.Desc.Category;
                        if (string.IsNullOrWhiteSpace(category)) continue;

                        // Any category not in the reply becomes primary, so a secondary or
                        // tertiary exposure is also rewritten to primary.
                        GH_Exposure exposure = hiddenSet.Contains(category) ? GH_Exposure.hidden : GH_Exposure.primary;
                        if (proxy.Exposure != exposure)
                        {
                            proxy.Exposure = exposure;
                            modifiedCount++;
                        }
                    }

                    // Counting changes lets a submit that alters nothing skip the ribbon rebuild.
                    if (modifiedCount > 0)
                    {
                        RhinoApp.WriteLine($"Zalbetro: Tidyup modified visibility for {modifiedCount} components.");
                        GH_ComponentServer.UpdateRibbonUI();
                    }

                    Application.Instance.AsyncInvoke(() => Close(true));
                }
            };

            Content = webView;
        }
    }
}
