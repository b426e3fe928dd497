/*
 * Drives the Sync Settings menu through Host.Run with a reply URL, then checks what
 * ZalbetroSyncSettings saved and what the next dialog shows.
 */
using Xunit;

namespace PribeVia.Tests
{
    public class SyncSettingsTests
    {
        [Fact]
        public void SavedChoicesShowInTheNextDialogAndEmptyListsStayEmpty()
        {
            string first = Host.Run("menu Sync Settings...", "pribevia://settings?autoUpdate=false&pools=t1,t2&components=c1").ToString();
            Assert.Contains("PribeVia Sync Settings", first);
            Assert.False(ZalbetroSyncSettings.Load().AutoUpdateEnabled);

            // The second dialog's URL carries the pools and components from the first reply, while
            // this reply clears both lists and omits autoUpdate, which then loads as true.
            string second = Host.Run("menu Sync Settings...", "pribevia://settings?pools=&components=").ToString();
            Assert.Contains("http://localhost:3000/settings?pools=t1,t2&components=c1\n", second);
            var settings = ZalbetroSyncSettings.Load();
            Assert.Empty(settings.SyncedTeamIds);
            Assert.Empty(settings.SyncedComponentIds);
            Assert.True(settings.AutoUpdateEnabled);
        }
    }
}
