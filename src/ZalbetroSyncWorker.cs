/*
 * A single shared worker mirrors the selected shared components from a Supabase table and storage
 * bucket into the Grasshopper user-object folder. SyncNow loads the settings and queries the
 * selected rows. It downloads each file not yet on disk and deletes previously tracked files that
 * are no longer expected. It then records the new list in the settings and, when something
 * changed, rebuilds the ribbon after a delay. A flag blocks overlapping runs and is reset in
 * finally on every exit from the try block. SharedComponent maps the table's rows for the
 * Postgrest query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using Rhino;
using Rhino.UI;
using Postgrest.Attributes;
using Postgrest.Models;

namespace PribeVia
{
    public class ZalbetroSyncWorker
    {
        private static ZalbetroSyncWorker _instance;
        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public static ZalbetroSyncWorker Instance
        {
            get
            {
                if (_instance == null) _instance = new ZalbetroSyncWorker();
                return _instance;
            }
        }

        private DateTime _lastSyncTime = DateTime.MinValue;
        private bool _isSyncing = false;

        private ZalbetroSyncWorker() 
        {
        }

        /// <summary>
        /// async void means callers cannot await or observe completion. Exceptions inside the try
        /// are logged, not rethrown.
        /// </summary>
        public async void SyncNow()
        {
            // Both early-exit cases return before the flag is set, so an already running sync
            // keeps it.
            if (!ZalbetroAuthManager.Instance.IsLoggedIn || _isSyncing) return;
            _isSyncing = true;

            RhinoApp.WriteLine("Zalbetro: SyncNow started...");
            try
            {
                var settings = ZalbetroSyncSettings.Load();
                RhinoApp.WriteLine($"Zalbetro: Loaded Sync settings. Synced components count: {settings.SyncedComponentIds.Count}");

                var expectedFiles = new List<string>();
                bool newFilesDownloaded = false;
                bool filesDeleted = false;

                string userObjectsPath = Grasshopper.Folders.DefaultUserObjectFolder;

                var supabase = PribeViaPriority.SupabaseClient;
                // Without a client the selected files cannot be listed, so none is deleted.
                if (supabase == null && settings.SyncedComponentIds.Count > 0) return;
                // When no component is selected, expectedFiles stays empty, and every previously
                // tracked file is deleted below.
                if (supabase != null && settings.SyncedComponentIds.Count > 0)
                {
                    RhinoApp.WriteLine("Zalbetro: Fetching components from Supabase...");
                    // Fetch synced components
                    var response = await supabase.From<SharedComponent>().Filter("id", Postgrest.Constants.Operator.In, settings.SyncedComponentIds).Get();
                    RhinoApp.WriteLine($"Zalbetro: Received {response.Models.Count} models from Supabase.");

                    foreach (var model in response.Models)
                    {
                        // Names follow team id, underscore, component id. An existing file is kept
                        // even if the row's version changed, since only a missing file triggers a
                        // download.
                        string localFileName = $"{model.TeamId}_{model.Id}.ghuser";
                        // Every returned row is added before the download check, so a file that
                        // failed to download is still tracked and is not treated as obsolete.
                        expectedFiles.Add(localFileName);

                        string destPath = Path.Combine(userObjectsPath, localFileName);

                        RhinoApp.WriteLine($"Zalbetro: Checking file: {localFileName}");
                        
                        // Download if missing.
                        if (!File.Exists(destPath))
                        {
                            RhinoApp.WriteLine($"Zalbetro: File missing, downloading -> {model.GhuserPath}");
                            try
                            {
                                byte[] data = await supabase.Storage.From("ghusers").Download(model.GhuserPath, null);
                                // Write to a temp file first, then move.
                                string tempPath = destPath + ".tmp";
                                File.WriteAllBytes(tempPath, data);
                                
                                // File.Move throws when the target exists, so a file that appeared
                                // at the destination meanwhile is removed first.
                                if (File.Exists(destPath)) File.Delete(destPath);
                                File.Move(tempPath, destPath);
                                RhinoApp.WriteLine($"Zalbetro: Successfully saved {localFileName}");
                                newFilesDownloaded = true;
                            }
                            catch (Exception ex)
                            {
                                RhinoApp.WriteLine($"Zalbetro: Failed to download {model.GhuserPath}. {ex.Message}");
                            }
                        }
                    }
                }

                // Cleanup obsolete files
                var filesToDelete = settings.DownloadedFiles.Except(expectedFiles).ToList();
                if (filesToDelete.Count > 0) RhinoApp.WriteLine($"Zalbetro: Found {filesToDelete.Count} files to delete.");

                // Any tracked file whose row was not returned, whether deselected or no longer in
                // the table, is handled here.
                foreach (var file in filesToDelete)
                {
                    string filePath = Path.Combine(userObjectsPath, file);
                    // Files already gone are skipped. A failed delete is only logged, and the file
                    // still drops from tracking, because DownloadedFiles is replaced by
                    // expectedFiles.
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            File.Delete(filePath);
                            RhinoApp.WriteLine($"Zalbetro: Deleted file {file}");
                            filesDeleted = true;
                        }
                        catch (Exception ex) { RhinoApp.WriteLine($"Zalbetro: Failed to delete {file}: {ex.Message}"); }
                    }
                }

                // Update the tracked list in settings
                if (filesToDelete.Count > 0 || expectedFiles.Count > 0)
                {
                    // Skipping the save is harmless: with nothing expected and nothing to delete,
                    // the stored list is already empty.
                    settings.DownloadedFiles = expectedFiles;
                    settings.Save();
                }

                // Reload the ribbon ONLY if something actually changed
                if (newFilesDownloaded || filesDeleted)
                {
                    RhinoApp.WriteLine("Zalbetro: Sync completed with changes. Updating Ribbon UI.");
                    // The rebuild waits three seconds and then runs on the UI thread through
                    // InvokeOnUiThread.
                    await Task.Delay(3000);
                    RhinoApp.InvokeOnUiThread(new Action(() => 
                    {
                        Grasshopper.Kernel.GH_ComponentServer.UpdateRibbonUI();
                    }));
                }
                else
                {
                    RhinoApp.WriteLine("Zalbetro: Sync completed. No changes detected.");
                }
            }
            catch (Exception ex) 
            { 
                RhinoApp.WriteLine("Zalbetro: Sync exception: " + ex.Message); 
            }
            finally
            {
                _isSyncing = false;
            }
        }
    }

    /// <summary>
    /// Maps one row of the components table. SyncNow reads only Id, TeamId and GhuserPath.
    /// </summary>
    [Table("components")]
    public class SharedComponent : BaseModel
    {
        [PrimaryKey("id", false)]
        public Guid Id { get; set; }

        [Column("uploader_id")]
        public Guid UploaderId { get; set; }

        [Column("name")]
        public string Name { get; set; }

        [Column("description")]
        public string Description { get; set; }

        [Column("team_id")]
        public Guid TeamId { get; set; }

        [Column("ghuser_path")]
        public string GhuserPath { get; set; }

        [Column("version")]
        public int Version { get; set; }

        [Column("created_at")]
        public DateTime CreatedAt { get; set; }
    }
}
