/*
 * Checks the snippet carrier end to end: each drop test writes a .ghuser archive into the tests'
 * folder, drops it through the host at 300,200 and reads the printed object listing and the canvas
 * document, while the last test round-trips SnippetXml through a chunk directly. Drop clears the
 * canvas first, so each listing shows only what that drop left.
 */
using System;
using System.IO;
using System.Security;
using GH_IO.Serialization;
using Grasshopper;
using Xunit;

namespace PribeVia.Tests
{
    public class SnippetTests
    {
        private const string ArchivedId = "b0000000-0000-0000-0000-000000000001";

        private static string Object(string type, string pivot, string items = "")
        {
            // Every archived object gets the same InstanceGuid, so a listing without ArchivedId
            // shows the unpacked objects were given new ids.
            return $"<chunk name=\"Object\"><item name=\"GUID\">{type}</item><item name=\"InstanceGuid\">{ArchivedId}</item><item name=\"Pivot\">{pivot}</item>{items}</chunk>";
        }

        /// <summary>Drops a user object holding a SnippetPasterComponent at 300,200, as the host does.</summary>
        private static string Drop(string carrierItems)
        {
            string file = Path.Combine(Host.Folder, Guid.NewGuid() + ".ghuser");
            File.WriteAllText(file, $"<archive><chunk name=\"UserObject\">{Object("11111111-2222-3333-4444-555555555555", "0,0", carrierItems)}</chunk></archive>");
            Instances.ActiveCanvas.Document.Objects.Clear();
            return Host.Run($"drop {file} 300 200").ToString();
        }

        /// <summary>
        /// Escape turns the inner archive's markup into text, so it stays one item value instead of
        /// nested elements.
        /// </summary>
        private static string Snippet(string xml) => $"<item name=\"SnippetXml\">{SecurityElement.Escape(xml)}</item>";

        [Fact]
        public void DroppedSnippetUnpacksAtTheDropPointAndTheCarrierGoes()
        {
            string output = Drop(Snippet("<archive><chunk name=\"Definition\">"
                + Object("a0000000-0000-0000-0000-000000000001", "50,80")
                + Object("a0000000-0000-0000-0000-000000000003", "10,120") + "</chunk></archive>"));

            // Both objects move by the same 290,120, which takes their top-left corner, 10,80, to
            // the drop point: 50,80 becomes 340,200 and 10,120 becomes 300,240.
            Assert.Contains("\nAddition at 340,200 selected ", output);
            Assert.Contains("\nPanel at 300,240 selected ", output);
            Assert.DoesNotContain(ArchivedId, output);
            Assert.Equal(2, Instances.ActiveCanvas.Document.Objects.Count);
        }

        [Fact]
        public void EmptySnippetStaysAndABrokenOneIsReportedAndRemoved()
        {
            string empty = Drop("");
            Assert.Contains("skipping unpack", empty);
            Assert.Contains("SnippetPaster at 300,200", empty);

            string broken = Drop(Snippet("<archive><chunk"));
            Assert.Contains("Failed to deserialize SnippetXml", broken);
            Assert.Empty(Instances.ActiveCanvas.Document.Objects);
        }

        [Fact]
        public void WriteAndReadKeepSnippetXmlAndWriteNoKeyWithoutIt()
        {
            var chunk = new GH_Chunk();
            new SnippetPasterComponent { SnippetXml = "<archive />" }.Write(chunk);
            var copy = new SnippetPasterComponent();
            copy.Read(chunk);
            Assert.Equal("<archive />", copy.SnippetXml);

            var empty = new GH_Chunk();
            new SnippetPasterComponent().Write(empty);
            Assert.False(empty.ItemExists("SnippetXml"));
        }
    }
}
