/*
 * Runs Host syncs against a local server on a free port, backed by the database named in
 * PRIBEVIA_DB. Each test gets its own storage folder and team id. AddComponent seeds database rows
 * and object files, and Select picks components through the settings dialog and waits for the sync
 * to end. The tests then check which files are in the Grasshopper user object folder and which
 * names are saved as downloaded.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Npgsql;
using Xunit;

namespace PribeVia.Tests
{
    /// <summary>Against the Supabase stand-in server, on the PostgreSQL database at PRIBEVIA_DB that .ci/run starts.</summary>
    public class SyncTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test's server reads objects from its
        /// own folder.
        /// </summary>
        private readonly string _storage = Path.Combine(Host.Folder, Guid.NewGuid().ToString());
        /// <summary>
        /// A fresh team id keeps rows that other tests insert into the shared database out of this
        /// test's pool.
        /// </summary>
        private readonly string _team = Guid.NewGuid().ToString();
        private readonly string _url;
        private readonly HttpListener _server;

        public SyncTests()
        {
            // Turns auto update off before Host.Load loads the plugin against this server.
            new ZalbetroSyncSettings { AutoUpdateEnabled = false }.Save();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = SupabaseServer.Program.Start(new Uri(_url).Port, _storage, Environment.GetEnvironmentVariable("PRIBEVIA_DB"));
            Host.Load(_url);
        }

        public void Dispose()
        {
            // Loading null detaches the host from this server before it closes, and the signed-out
            // test uses the same call.
            Host.Load(null);
            _server.Close();
        }

        /// <summary>A component row of the team and, when stored, its object in the "ghusers" bucket.</summary>
        private string AddComponent(bool stored = true)
        {
            // The id is also used as uploader_id and names the object id.ghuser. With stored set
            // to false, the row exists but no object file does, so downloading it fails.
            var id = Guid.NewGuid();
            using (var connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("PRIBEVIA_DB")))
            using (var command = new NpgsqlCommand("INSERT INTO components (id, uploader_id, name, team_id, ghuser_path) VALUES (@id, @id, 'Shared', @team, @id || '.ghuser')", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("id", id);
                command.Parameters.AddWithValue("team", Guid.Parse(_team));
                command.ExecuteNonQuery();
            }
            Directory.CreateDirectory(Path.Combine(_storage, "ghusers"));
            // The object holds the team id, so a downloaded copy can be compared with _team.
            if (stored) File.WriteAllText(Path.Combine(_storage, "ghusers", id + ".ghuser"), _team);
            return id.ToString();
        }

        private string Select(params string[] ids)
        {
            // Each call replaces the team's whole selection, so Select(a) after Select(a, b)
            // deselects b.
            var output = Host.Run("menu Sync Settings...", $"pribevia://settings?pools={_team}&components={string.Join(",", ids)}");
            // Blocks until the output shows a rebuilt ribbon, no changes or a sync exception, then
            // returns the text.
            return Host.WaitFor(output, "Ribbon:", "No changes detected", "Sync exception");
        }

        /// <summary>
        /// Team T and component C give the file T_C.ghuser.
        /// </summary>
        private string FileName(string id) => $"{_team}_{id}.ghuser";

        private bool Downloaded(string id) => File.Exists(Path.Combine(Grasshopper.Folders.DefaultUserObjectFolder, FileName(id)));

        [Fact]
        public void SelectedComponentsAreDownloadedAndTracked()
        {
            string a = AddComponent(), b = AddComponent();
            Assert.Contains("Ribbon:", Select(a, b));
            Assert.Equal(_team, File.ReadAllText(Path.Combine(Grasshopper.Folders.DefaultUserObjectFolder, FileName(b))));
            Assert.Equal(new[] { FileName(a), FileName(b) }, ZalbetroSyncSettings.Load().DownloadedFiles);
        }

        [Fact]
        public void DeselectedFilesAreDeletedAndAMissingObjectFailsAlone()
        {
            string a = AddComponent(), b = AddComponent(), missing = AddComponent(stored: false);
            Select(a, b);
            Select(a);
            Assert.True(Downloaded(a));
            Assert.False(Downloaded(b));
            Assert.Equal(new[] { FileName(a) }, ZalbetroSyncSettings.Load().DownloadedFiles);

            // The missing object fails alone, and b is downloaded again in the same sync.
            Assert.Contains($"Failed to download {missing}.ghuser", Select(missing, b));
            Assert.False(Downloaded(missing));
            Assert.True(Downloaded(b));
        }

        [Fact]
        public void SignedOutSyncFetchesAndDeletesNothing()
        {
            string a = AddComponent();
            Select(a);
            Host.Load(null);
            // Once signed out, an empty selection starts no sync, so a's file is not deleted as
            // deselected.
            Assert.DoesNotContain("SyncNow started", Host.Run("menu Sync Settings...", "pribevia://settings?components=").ToString());
            Assert.True(Downloaded(a));
        }

        [Fact]
        public void StartSyncsWhenAutoUpdateIsOn()
        {
            string a = AddComponent();
            // Only the component id is saved, and reloading the host is expected to sync without a
            // dialog.
            new ZalbetroSyncSettings { SyncedComponentIds = { a } }.Save();
            Host.WaitFor(Host.Load(_url), "Ribbon:");
            Assert.True(Downloaded(a));
        }
    }
}
