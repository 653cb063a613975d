/*
 * Host-driven tests of the salvage tab and of the salvage capabilities other mods call through the
 * host's "mod" commands. Each test starts a fresh host folder, opens the workbench's salvage tab
 * through Tab when needed, and searches the printed list, recipe, dialog, messages and inventory.
 * Some tests shape the world or the rules file first, and Repo locates the shipped default rules
 * for comparison.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Kindle.Tests
{
    /// <summary>Jobs 12 (salvage) and 13 (capabilities for other mods) through the host, and the salvage rules a player meets there.</summary>
    public sealed class SalvageJobTests
    {
        /// <summary>
        /// Opens the workbench, then switches to its salvage tab.
        /// </summary>
        private const string Tab = "open piece_workbench\ntab salvage\n";

        [Fact]
        public void Salvage_TabListsItems_ShowsReturns_AsksThenDelivers_WritesDefaultRules()
        {
            var run = new HostRun();
            // Row 1 is the Stone Äxe; craft asks first and only "yes" delivers. Traced at a 0.5
            // return: 5 Wood gives 2 (2.5 rounded down) and 4 Stone gives 2.
            string output = run.Run(Tab + "show list\nselect 1\nshow recipe\ncraft\nshow hud\nyes\nshow hud\nshow inventory\nquit\n");
            // Grid order below the hotbar row (the sword and hammer are there); the helmet carries mod data.
            Assert.Contains("list: 3 rows\nrow 0: Crude bow [selected] [q1] [worn 40%]\nrow 1: Stone Äxe [q1]\nrow 2: Bronze helmet [greyed] [q1]\n", output);
            Assert.Contains("needs: Wood 2, Stone 2\ncraft: Salvage (usable)", output);
            Assert.Contains("dialog: Salvage / Salvage Stone Äxe? / Yes / No", output);
            Assert.Contains("message TopLeft: Salvaged Stone Äxe: 2 Wood, 2 Stone", output);
            // Searched after the last inventory echo, so an earlier listing of the axe cannot fail
            // the test.
            Assert.DoesNotContain("HatchetStone", output.Substring(output.LastIndexOf("> show inventory")));
            Assert.Contains("(1, 3) Wood \"Wood\" x32", output);
            // The rules file written on first run must match the shipped default byte for byte.
            Assert.Equal(File.ReadAllText(Path.Combine(Repo, "src", "config", "Kindle.Salvage.yml")), File.ReadAllText(Path.Combine(run.Config, "Kindle.Salvage.yml")));
        }

        [Fact]
        public void Salvage_KeyActsOnTheHoveredCell_ChestItemsComeBackOrDropWhenFull()
        {
            // With --mods, chest items are listed; the gifts fill the bag. Delete on the hovered
            // cell asks for the bow, and returns that do not fit are dropped at the player's feet.
            string output = HostRun.Once("open piece_workbench\nhover cell 0 1\nkey Delete\nshow hud\nyes\nshow hud\n"
                + "give Wood 15\ngive LeatherScraps 26\ngive RawMeat 435\ntab salvage\nshow list\nselect 2\nshow recipe\ncraft\nyes\nframes 3\nshow hud\nshow inventory\nquit\n", "--mods");
            Assert.Contains("dialog: Salvage / Salvage Crude bow? / Yes / No", output);
            Assert.Contains("message TopLeft: Salvaged Crude bow: 5 Wood, 4 Leather scraps", output);
            Assert.Contains("row 2: Wood shield  <size=80%><color=#6fc3ff>from a chest</color></size>", output);
            Assert.Contains("needs: Wood 5, Leather scraps 2", output);
            Assert.Contains("message Center: Some returns did not fit and were dropped at your feet.", output);
            Assert.Contains("dropped: Wood \"Wood\" x5", output);
            Assert.Contains("dropped: LeatherScraps \"Leather scraps\" x2", output);
        }

        [Fact]
        public void Salvage_KeyActsOnTheGamepadCursorCell()
        {
            // With a gamepad the Delete key uses the cursor cell, here the axe at (1, 1).
            string output = HostRun.Once("open piece_workbench\ngamepad on\nhover cell 1 1\nkey Delete\nshow hud\nquit\n");
            Assert.Contains("dialog: Salvage / Salvage Stone Äxe? / Yes / No", output);
        }

        [Fact]
        public void Salvage_RulesFileEditIsPickedUp_ABadOneKeepsTheLastGoodRules()
        {
            var run = new HostRun();
            string rules = Path.Combine(run.Config, "Kindle.Salvage.yml");
            using var host = new LiveHost(run);
            Assert.Contains("row 0: Crude bow [selected]", host.Send(Tab + "show list\n"));
            File.WriteAllText(rules, "exclude: [Bow]\n");
            // 160 frames give time for the edited rules file to be picked up.
            Assert.Contains("tooltip: Crude bow / <color=#FF6A5A>The salvage rules exclude this item.", host.Send("frames 160\nshow tooltip 0\n"));
            // The unclosed bracket is bad YAML; the previous exclude must stay in force, and one
            // error is reported.
            File.WriteAllText(rules, "exclude: [Bow\n");
            string bad = host.Send("frames 160\nshow tooltip 0\n");
            Assert.Contains("Salvage YAML rejected; previous rules retained (1 errors).", bad);
            Assert.Contains("tooltip: Crude bow / <color=#FF6A5A>The salvage rules exclude this item.", bad);
        }

        [Fact]
        public void Salvage_EditorSavesCheckedTextWithABackup_RefusesBadText()
        {
            var run = new HostRun();
            string good = Path.Combine(run.Config, "good.txt"), bad = Path.Combine(run.Config, "bad.txt");
            File.WriteAllText(good, "exclude: [Bow]\n");
            File.WriteAllText(bad, "exclude: [Bow\n");
            // The bad text is refused with its line, the good text is saved, and only that save
            // leaves a backup.
            string output = run.Run("frames 5\nedit Kindle.Salvage.yml " + bad
                + "\nedit Kindle.Salvage.yml " + good + "\n" + Tab + "show tooltip 0\nquit\n");
            Assert.Contains("edit Kindle.Salvage.yml: refused: Kindle.Salvage.yml: line 2", output);
            Assert.Contains("edit Kindle.Salvage.yml: saved", output);
            Assert.Contains("tooltip: Crude bow / <color=#FF6A5A>The salvage rules exclude this item.", output);
            Assert.Equal("exclude: [Bow]\n", File.ReadAllText(Path.Combine(run.Config, "Kindle.Salvage.yml")));
            Assert.Single(Directory.GetFiles(run.Config, "Kindle.Salvage.yml.import-*.bak"));
        }

        [Fact]
        public void Salvage_BlockersShowInOrder_FavouriteExcludedModDataEquippedUnknownNoStation()
        {
            var run = new HostRun();
            File.WriteAllText(Path.Combine(run.Config, "Kindle.Salvage.yml"), "exclude: [ShieldWood, Bow]\n");
            // Each stack sits at grid (x, 1); an Epic Loot rarity key stands for another mod's
            // data.
            JObject Stack(string item, int x, bool data, bool equipped) => new JObject
            {
                ["item"] = item, ["grid"] = new JArray(x, 1), ["equipped"] = equipped,
                ["customData"] = data ? new JObject { ["randyknapp.mods.epicloot.rarity"] = "Rare" } : new JObject()
            };
            string world = LiveHost.World(run, w =>
            {
                // Moving the second station away lets the last, otherwise clean helmet fail only
                // on the station check.
                w["stations"][1]["position"] = new JArray(100, 0, 0);
                w["player"]["knownRecipes"] = new JArray("ShieldWood", "Bow", "HelmetBronze");
                // Each item fails one check plus those after it, shield through plain helmet, so
                // each shown reason proves the order in which blockers are checked.
                w["player"]["inventory"] = new JArray(Stack("ShieldWood", 0, true, false), Stack("Bow", 1, true, true), Stack("HelmetBronze", 2, true, true),
                    Stack("HatchetStone", 3, false, true), Stack("SwordIron", 4, false, false), Stack("HelmetBronze", 5, false, false));
            });
            string output = run.Run("mod favourite ShieldWood\n" + Tab + string.Concat(Enumerable.Range(0, 6).Select(i => "show tooltip " + i + "\n")) + "quit\n", "--world", world);
            // Only the text before " | " is compared, the first reason of each tooltip.
            string[] shown = output.Split('\n').Where(l => l.StartsWith("tooltip: ")).Select(l => l.Split(" | ")[0]).ToArray();
            Assert.Equal(new[]
            {
                "tooltip: Wood shield / <color=#FF6A5A>Favourite items are not salvaged.</color>",
                "tooltip: Crude bow / <color=#FF6A5A>The salvage rules exclude this item.</color>",
                "tooltip: Bronze helmet / <color=#FF6A5A>This item carries another mod's data.</color>",
                "tooltip: Stone Äxe / <color=#FF6A5A>Unequip it first.</color>",
                "tooltip: Iron sword / <color=#FF6A5A>You do not know this recipe.</color>",
                "tooltip: Bronze helmet / <color=#FF6A5A>Needs its crafting station nearby, at the right level.</color>"
            }, shown);
        }

        // The axe costs 5 Wood and 4 Stone.
        [Theory]
        [InlineData("Floor", "true", "0.5", "needs: Wood 2, Stone 2\ncraft: Salvage (usable)")]
        [InlineData("Ceil", "true", "0.5", "needs: Wood 3, Stone 2\ncraft: Salvage (usable)")]
        [InlineData("Floor", "true", "0.1", "needs: Wood 1, Stone 1\ncraft: Salvage (usable)")]
        [InlineData("Floor", "false", "0.1", "needs: \ncraft: Salvage (not usable)")]
        public void Salvage_ReturnsFollowFractionRoundingAndAtLeastOne(string rounding, string atLeastOne, string fraction, string shown)
        {
            // Traced on 5 Wood and 4 Stone: Floor 0.5 gives 2 and 2, Ceil gives 3 and 2. At 0.1,
            // 0.5 and 0.4 floor to 0, which At Least One raises to 1 each; without it nothing
            // returns and the button is not usable.
            string output = HostRun.Once("set Salvage.Rounding " + rounding + "\nset Salvage.At Least One " + atLeastOne + "\nset Salvage.Return Fraction " + fraction
                                         + "\n" + Tab + "select 1\nshow recipe\nshow tooltip CraftButton\nquit\n");
            Assert.Contains("recipe: Stone Äxe", output);
            Assert.Contains(shown, output);
            if (shown.EndsWith("(not usable)")) Assert.Contains("tooltip: Salvage / Nothing would come back.", output);
        }

        [Fact]
        public void Capabilities_AnotherModGetsTruthfulAnswersAndAWorkingSalvage()
        {
            // salvage_tab is False before the tab opens and True after. Bow can be salvaged, but
            // the helmet's mod data makes both the check and the salvage answer False with a
            // centre message.
            string output = HostRun.Once("mod salvage_tab\nmod salvage_yaml\nmod salvage_can Bow\nmod salvage_can HelmetBronze\n"
                + "mod salvage_item HelmetBronze\nmod salvage_item Bow\nshow hud\nshow inventory\n" + Tab + "mod salvage_tab\nquit\n");
            Assert.Contains("mod salvage_tab: False", output);
            Assert.Contains("mod salvage_yaml: Kindle.Salvage.yml (", output);
            Assert.Contains("mod salvage_can Bow: True", output);
            Assert.Contains("mod salvage_can HelmetBronze: False", output);
            Assert.Contains("mod salvage_item HelmetBronze: False", output);
            Assert.Contains("mod salvage_item Bow: True\n> show hud\nmessage Center: This item carries another mod's data.\nmessage TopLeft: Salvaged Crude bow: 5 Wood, 4 Leather scraps", output);
            // The salvaged bow must be gone from the inventory listing.
            Assert.DoesNotContain(" Bow \"Crude bow\"", output);
            Assert.Contains("mod salvage_tab: True", output);
        }

        [Fact]
        public void Capabilities_CanSalvageSaysNoWhenTheReturnsDoNotFit()
        {
            // The gifts fill the bag, so the bow's returns would not fit and both calls answer
            // False.
            string output = HostRun.Once("give Wood 20\ngive LeatherScraps 30\ngive RawMeat 415\nmod salvage_can Bow\nmod salvage_item Bow\nquit\n");
            Assert.Contains("mod salvage_can Bow: False", output);
            Assert.Contains("mod salvage_item Bow: False", output);
        }

        /// <summary>
        /// Four folders above the test output folder, taken as the repository root that holds
        /// src/config.
        /// </summary>
        internal static string Repo => Path.GetFullPath(Path.Combine(System.AppContext.BaseDirectory, "..", "..", "..", ".."));
    }
}
