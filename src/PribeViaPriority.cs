/*
 * Prepares the plug-in when Grasshopper loads it: it builds the shared Supabase client from the
 * environment, starts a sync at once when the saved settings allow automatic updates, and arranges
 * for a PribeVia menu holding the sync-settings and tidy-up dialogs to join the editor's menu bar.
 */
using System;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;

namespace PribeVia
{
    /// <summary>
    /// What Grasshopper calls when it loads the plug-in.
    /// </summary>
    public class PribeViaPriority : GH_AssemblyPriority
    {
        /// <summary>
        /// Made from PRIBEVIA_SUPABASE_URL and PRIBEVIA_SUPABASE_KEY; null when no URL is set.
        /// </summary>
        public static Supabase.Client SupabaseClient { get; private set; }

        public override GH_LoadingInstruction PriorityLoad()
        {
            string url = Environment.GetEnvironmentVariable("PRIBEVIA_SUPABASE_URL");
            SupabaseClient = string.IsNullOrEmpty(url) ? null : new Supabase.Client(url, Environment.GetEnvironmentVariable("PRIBEVIA_SUPABASE_KEY"));

            if (ZalbetroSyncSettings.Load().AutoUpdateEnabled) ZalbetroSyncWorker.Instance.SyncNow();

            // The menu is added from this handler because it reads Instances.DocumentEditor, which
            // the host shown here sets only when the editor opens, just before it raises
            // CanvasCreated.
            Instances.CanvasCreated += canvas =>
            {
                var menu = new ToolStripMenuItem("PribeVia");
                menu.DropDownItems.Add("Sync Settings...", null, (s, e) => new SyncSettingsDialog().ShowModal());
                menu.DropDownItems.Add("Tidyup Plugins...", null, (s, e) => new TidyupDialog().ShowModal());
                Instances.DocumentEditor.MainMenuStrip.Items.Add(menu);
            };
            return GH_LoadingInstruction.Proceed;
        }
    }
}
