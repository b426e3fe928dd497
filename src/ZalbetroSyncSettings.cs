/*
 * Load and Save carry these four properties to and from indented JSON through Newtonsoft.Json;
 * when no file exists, Load returns a fresh object with empty lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace PribeVia
{
    /// <summary>
    /// The user's sync choices and the files the sync has downloaded, kept as JSON under the
    /// user's application-data folder.
    /// </summary>
    public class ZalbetroSyncSettings
    {
        public List<string> SyncedTeamIds { get; set; } = new List<string>();
        public List<string> SyncedComponentIds { get; set; } = new List<string>();
        public List<string> DownloadedFiles { get; set; } = new List<string>();
        /// <summary>
        /// True by default, so with no saved file PriorityLoad starts a sync at every load.
        /// </summary>
        public bool AutoUpdateEnabled { get; set; } = true;

        private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PribeVia", "sync_settings.json");

        public static ZalbetroSyncSettings Load()
        {
            return File.Exists(FilePath) ? JsonConvert.DeserializeObject<ZalbetroSyncSettings>(File.ReadAllText(FilePath)) : new ZalbetroSyncSettings();
        }

        public void Save()
        {
            // WriteAllText does not create folders, so the PribeVia folder is made first; on a
            // later save it already exists and nothing changes.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
