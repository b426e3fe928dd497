/*
 * Submits hidden-category and obsolete choices to the Tidyup Plugins dialog through Host.Run, then
 * checks the next dialog's URL and the ribbon listing in the output.
 */
using Xunit;

namespace PribeVia.Tests
{
    public class TidyupTests
    {
        private static string Save(string hidden, string obsolete)
        {
            return Host.Run("menu Tidyup Plugins...", $"pribevia://tidyup?hidden={hidden}&obsolete={obsolete}").ToString();
        }

        [Fact]
        public void HidingACategoryAndTheObsoleteOnesRebuildsTheRibbon()
        {
            Save("zalbetro", "true");
            // Hidden names match regardless of case, so "mAtHs" and "zalbetro" come back as Maths
            // and Zalbetro.
            string output = Save("mAtHs", "false");
            // The dialog opened here shows the previous save, and its categories list is joined
            // with encoded commas (%2C).
            Assert.Contains("Tidyup Plugins\nhttp://localhost:3000/tidyup?categories=Maths%2CParams%2CZalbetro&hidden=Zalbetro&obsolete=true\n", output);
            Assert.Contains("modified visibility for 3 components.\nRibbon:\n  Params: Panel\n  Zalbetro: SnippetPaster\n", output);
            Assert.Contains("&hidden=Maths&obsolete=false\n", Save("maths", "false"));
        }

        [Fact]
        public void EmptyHiddenShowsEveryCategoryAndAnUnchangedSaveKeepsTheRibbon()
        {
            Save("maths", "false");
            Assert.Contains("Ribbon:\n  Maths: Addition, Addition (old)\n  Params: Panel\n  Zalbetro: SnippetPaster\n", Save("", "true"));
            // Repeating identical choices changes nothing, so no ribbon is printed.
            Assert.DoesNotContain("Ribbon:", Save("", "true"));
        }
    }
}
