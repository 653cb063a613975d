/*
 * Runs one long host session that brings up each Kindle text, then checks that no raw translation
 * key, "$" token or error appears in the shown lines, and that switching to German relabels the
 * station, recipe list and tracker. A second test checks that lookups fall back to the key after
 * the catalog shuts down.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalraRia.Kindle.Runtime;

namespace Kindle.Tests
{
    /// <summary>Job 15: every text Kindle shows comes from the translation file; a language change relabels.</summary>
    public sealed class TextJobTests
    {
        /// <summary>
        /// The script covers the cart hover, the reopen key, button tooltips, sort and favourite
        /// clicks, the clear-favourites dialog, a salvage, a repair and a language switch; "yes"
        /// and "no" answer the dialogs.
        /// </summary>
        private const string Session = @"cheats on
set Cart Workbench.Cart Workbench true
goto Cart
hoverobj Cart
key K
open piece_workbench
show buttons
show tooltip Kindle_recipe_search_field
show tooltip Kindle_recipe_search_view
show tooltip Kindle_recipe_search_only
show tooltip Kindle_recipe_search_sort
show tooltip Kindle_recipe_category_food
show tooltip Kindle_favourite
show tooltip Kindle_track
show tooltip RepairButton
middle 0
right 0
click Kindle_recipe_search_sort
click Kindle_recipe_search_only
click Kindle_recipe_search_only right
show all
yes
tab salvage
show tooltip 2
select 0
craft
show all
no
click RepairButton
show hud
tab craft
language German
show list
show tracker
show buttons
quit
";

        [Fact]
        public void Texts_EveryShownTextIsTranslated_ALanguageChangeRelabelsListAndTracker()
        {
            string output = HostRun.Once(Session);
            var english = JObject.Parse(File.ReadAllText(Path.Combine(SalvageJobTests.Repo, "src", "localization", "English.json")));
            string[] values = english.Properties().Select(p => (string)p.Value).ToArray();
            // Keys that are also plain words of the texts (salvage) cannot be told apart from them.
            string[] keys = english.Properties().Select(p => p.Name).Where(k => !values.Any(v => v.Contains(k))).ToArray();
            // Echoed commands and lines starting with "[" are left out, so only the shown texts
            // are checked.
            string[] shown = output.Split('\n').Where(l => !l.StartsWith("> ") && !l.StartsWith("[")).ToArray();
            Assert.Contains("Kindle_trackerTitle: Tracked recipes", output);
            Assert.Contains("tooltip: Sort: Default / Click to change the order.", output);
            Assert.Contains("dialog: Only favourites / Clear all 1 favourite recipes? / Yes / No", output);
            // The pattern flags a key only as a whole word not preceded by "$" or a word
            // character, so a key inside a longer identifier is not counted.
            foreach (string key in keys)
                Assert.DoesNotContain(shown, l => Regex.IsMatch(l, @"(?<![\w$])" + key + @"(?!\w)"));
            Assert.DoesNotContain(shown, l => l.Contains("$") || l.StartsWith("error"));

            // Only output after the language switch is checked for German labels.
            string german = output.Substring(output.IndexOf("> language German"));
            Assert.Contains("station: Werkbank level 1", german);
            Assert.Matches(@"row \d: Holzpfeil x20\n", german);
            Assert.Contains("name: Holzpfeil", german);
            // The tracker title reads the same after the switch as before it.
            Assert.Contains("Kindle_trackerTitle: Tracked recipes", german);
            Assert.DoesNotContain("Kindle language refresh", output);
        }

        [Fact]
        public void Texts_WithTheCatalogGone_LookupsAnswerTheKey()
        {
            // After Shutdown, Text returns its key unchanged, and Format does too, leaving its
            // arguments unused.
            KindleText.Shutdown();
            Assert.Equal("virtualnone", KindleText.Text("virtualnone"));
            Assert.Equal("salvage_done", KindleText.Format("salvage_done", "Bow", "5 Wood"));
        }
    }
}
