/*
 * Drives the host with one script per test. Each string of newline-separated commands goes to
 * HostRun.Once, or to Run on a single HostRun when the config file must carry over between runs.
 * The returned transcript is then checked with Contains, with Equal on Count, or with exact slices
 * that include the echoed "> command" lines. Open starts nearly every script, so the workbench
 * panel exists before the other commands run.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Kindle.Tests
{
    /// <summary>Jobs 1-8, each played once through the host as a player would; the checks are on what shows.</summary>
    public sealed class CraftingJobTests
    {
        /// <summary>
        /// The trailing newline ends the command, so further commands can be appended directly.
        /// </summary>
        private const string Open = "open piece_workbench\n";

        /// <summary>
        /// Regex.Escape makes the part literal, so brackets, dots or colons in a message are not
        /// read as pattern syntax. Matches counts non-overlapping hits: Count("a.a.a", "a.") is 2.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void Start_RegistersAndAddsSearchRow_OrStepsAsideForOpenKeepOncePerSession()
        {
            string own = HostRun.Once(Open + "show buttons\nquit\n");
            Assert.Contains("[Info: Kindle] Kindle registered; crafting modules start", own);
            Assert.Contains("field Kindle_recipe_search_field", own);
            Assert.Contains("button Kindle_recipe_search_sort", own);
            Assert.Contains("button Kindle_recipe_category_food", own);

            // The arguments after the script go to the host run and list the OpenKeep plugin
            // alongside Kindle; its presence is what the step-aside notice reacts to.
            string aside = HostRun.Once(Open + "show hud\nshow buttons\nclose\n" + Open + "show hud\nrole host\nshow hud\nquit\n",
                "--plugin", "milkyteam.openkeep:OpenKeep:2.1");
            // Once on the first open, not on the second, again in the new session.
            Assert.Equal(2, Count(aside, "message Center: Kindle steps aside for OpenKeep."));
            // The exact slice proves that the second show hud in the same session printed no
            // message before role host.
            Assert.Contains("> show hud\nmessages: none\n> role host", aside);
            // No search name appears anywhere in the run, so stepping aside also means the search
            // row is never added.
            Assert.DoesNotContain("Kindle_recipe_search", aside);
        }

        [Fact]
        public void Settings_OldFileMovesUnchangedDefaultsOnce_KeepsCustomValue_RemoteReadsHostValue()
        {
            // Unlike Once, one HostRun keeps its ConfigFile across both Run calls, which is what
            // lets the last assertion see a start on the already migrated file.
            var run = new HostRun();
            // Only the favourite key is rewritten, from F to G. The gamepad value stays as
            // written, and the schema line is added.
            File.WriteAllText(run.ConfigFile, "[Recipe List]\n\nFavourite Recipe Key = F\nGamepad Sort Button = JoyButtonX\n");
            // Nine is typed on purpose, above the server's limit of 2, so the clamp can be seen in
            // the recipe display.
            string first = run.Run("role remote\nserver Batch Crafting.Max Amount 2\n" + Open + "select 3\ntypein field 9\nshow recipe\nquit\n");
            Assert.Contains("Moved unchanged old input defaults to the new defaults: Recipe List.Favourite Recipe Key.", first);
            string file = File.ReadAllText(run.ConfigFile);
            Assert.Contains("Favourite Recipe Key = G", file);
            Assert.Contains("Gamepad Sort Button = JoyButtonX", file);
            Assert.Contains("Config Schema = 1", file);
            // Max Amount is the server's on a remote client: the stepper stops at 2.
            Assert.Contains("amount: 2", first);
            Assert.DoesNotContain("Moved unchanged", run.Run("quit\n"));
        }

        [Fact]
        public void Search_KeyFocuses_TypingFiltersAndHoldsTheCharacter_ClearsOnClose()
        {
            // While the search field has focus, pad Forward must not move the player; the position
            // stays at the origin.
            string output = HostRun.Once(Open + "key F\ntype axe\nshow list\npad Forward\nshow inventory\n"
                + "set Recipe List.Clear Search On Close true\nclose\n" + Open + "show list\nquit\n");
            // The query "axe" matching "Äxe" shows that the filter ignores both case and the
            // umlaut.
            Assert.Contains("list: 1 rows\nrow 0: Stone Äxe", output);
            Assert.Contains("player: at (0.00, 0.00, 0.00)", output);
            // Six rows is the unfiltered list, seen after the reopen because Clear Search On Close
            // was set first.
            Assert.Contains("list: 6 rows", output);
        }

        [Fact]
        public void Categories_PicksNarrowCombineAndToggle_UnpickedDim()
        {
            string output = HostRun.Once(Open + "click Kindle_recipe_category_weapons\nshow list\nclick Kindle_recipe_category_food\nshow list\n"
                + "show buttons\nclick Kindle_recipe_category_weapons\nshow list\nquit\n");
            Assert.Contains("list: 1 rows\nrow 0: Stone Äxe", output);
            // Picking a second category widens the list to the union of both categories instead of
            // narrowing it.
            Assert.Contains("list: 2 rows\nrow 0: Cooked meat\nrow 1: Stone Äxe", output);
            // Unpicked categories draw grey at partial alpha, while picked ones draw opaque white.
            Assert.Contains("Kindle_recipe_category_bows glyph=Bow #808080BF", output);
            Assert.Contains("Kindle_recipe_category_food glyph=CookedMeat #FFFFFF", output);
            // Clicking weapons again unpicks it, leaving food alone.
            Assert.Contains("list: 1 rows\nrow 0: Cooked meat", output);
        }

        [Fact]
        public void Favourites_MiddleKeyAndStarToggle_OnlyFilters_SecondClickClearsAll()
        {
            string output = HostRun.Once(Open + "middle 3\nhover 4\nkey G\nshow list\nshow data\nselect 0\nclick Kindle_favourite\n"
                + "click Kindle_recipe_search_only\nshow list\nclick Kindle_recipe_search_only right\nyes\nshow hud\nshow data\nquit\n");
            // Starred rows move to the top. That is why select 0 is the Hammer, and why the star
            // button then removes Hammer.
            Assert.Contains("row 0: Hammer [star]\nrow 1: Cooked meat [star]\nrow 2: Wood arrow x20", output);
            Assert.Contains("data Kindle.favoriteRecipes = Recipe_CookedMeat:CookedMeat,Recipe_Hammer:Hammer", output);
            Assert.Contains("message Center: Hammer is no longer a favourite.", output);
            Assert.Contains("list: 1 rows\nrow 0: Cooked meat [star]", output);
            Assert.Contains("message Center: Favourites cleared.", output);
            // Exactly one data line appears, because after the clear the second show data prints
            // no favourites entry at all.
            Assert.Equal(1, Count(output, "data Kindle.favoriteRecipes"));
        }

        [Fact]
        public void SortAndViews_ButtonAndPadCycle_KeptByCharacter_TilesMoveByRow()
        {
            string output = HostRun.Once(Open + "click Kindle_recipe_search_sort\nshow list\nshow tooltip Kindle_recipe_search_sort\n"
                + "gamepad on\npad JoyRStick\nshow list\nshow data\nclick Kindle_recipe_search_sort right\nshow data\n"
                + "click Kindle_recipe_search_view\nclick Kindle_recipe_search_view\nclick Kindle_recipe_search_view\nclick Kindle_recipe_search_view\n"
                + "show settings\nselect 0\npad JoyLStickDown\nshow list\nquit\n");
            Assert.Contains("row 0: Cooked meat\nrow 1: Crude bow", output);
            Assert.Contains("tooltip: Sort: A to Z", output);
            Assert.Contains("row 0: Wood shield\nrow 1: Wood arrow x20", output);
            // The "\n> click" after it proves that these two keys are the only data lines saved.
            Assert.Contains("data kindle_sort_desc = 1\ndata sortcraft = name\n> click", output);
            // After the right-click only sortcraft is left, so the descending flag has been
            // removed.
            Assert.Contains("> show data\ndata sortcraft = name\n> click Kindle_recipe_search_view", output);
            Assert.Contains("Recipe List.Recipe View = Large", output);
            // Large tiles are three columns: down from the first tile selects the fourth.
            Assert.Contains("row 3: Stone Äxe [selected]", output);
        }

        [Fact]
        public void Batch_OnePressCraftsTheAmount_SpeedSettingAndAllowedCheatShortenTheTime()
        {
            string output = HostRun.Once(Open + "select 3\ntypein field 2\nset Batch Crafting.Craft Speed 0.5\ncraft\nframes 95\nshow inventory\n"
                + "cheats on\nset Batch Crafting.Instant Crafting true\ncraft\nshow inventory\nquit\n");
            // Two hammers (3 wood, 2 stone each) in half the game's six seconds, then two more at once.
            Assert.Contains("Stone \"Stone\" x16", output);
            // The amounts shown are per stack, not totals. RemoveItem empties the smallest stacks
            // first, so the wood taken comes out of one stack and leaves x24 behind.
            Assert.Contains("Wood \"Wood\" x24", output);
            Assert.Contains("Stone \"Stone\" x12", output);
            // Each hammer is its own x1 line. The player starts with one hammer, so the first
            // inventory shows 1 + 2 lines and the second shows 1 + 4.
            Assert.Equal(3 + 5, Count(output, "Hammer \"Hammer\" x1"));
        }

        [Fact]
        public void Batch_ACraftUnderWayMakesItsPressedAmount_WhenAnotherRecipeIsSelected()
        {
            string output = HostRun.Once(Open + "select 3\ntypein field 10\ncraft\nframes 30\nselect 1\nframes 200\nshow inventory\nquit\n");
            // Ten hammers, though the Crude bow selected meanwhile fits only two.
            Assert.Contains("Wood \"Wood\" x50", output);
            Assert.DoesNotContain("Stone \"Stone\"", output);
            Assert.Equal(1 + 10, Count(output, "Hammer \"Hammer\" x1"));
        }

        [Fact]
        public void Tracker_PinShowsHaveNeed_StoredForCharacter_CraftingCountsDownAndUnpins()
        {
            string output = HostRun.Once(Open + "select 3\ntypein field 2\nright 3\nshow hud\nclose\nshow tracker\nshow data\n"
                + "cursor free\nwheel header up\nshow tracker\nclick less\n" + Open + "select 3\ncraft\nframes 200\nshow hud\nclose\nshow tracker\nshow data\nquit\n");
            Assert.Contains("message Center: Tracking Hammer.", output);
            Assert.Contains("amount: x2", output);
            Assert.Contains("amount: x3", output);
            // Shown as have/need: two hammers need 6 wood (3 each) and 4 stone (2 each).
            Assert.Contains("count: 80/6", output);
            Assert.Contains("count: 20/4", output);
            Assert.Contains("data Kindle.trackedRecipes = Recipe_Hammer:Hammer|1|2", output);
            Assert.Contains(": Crafted Hammer.", output);
            // The run ends with the tracker hidden and show data printing nothing, so crafting the
            // tracked amount both unpinned the recipe and removed its stored entry.
            Assert.EndsWith("tracker: hidden\n> show data\n> quit\n", output.Replace("\r", ""));
        }
    }
}
