/*
 * Drives the station jobs end to end through the host process with scripted commands and asserts
 * on its text output, plus one in-process table for RepairRule. HostRun.Once runs a script on the
 * default world, while LiveHost.World writes an edited world that HostRun.Run loads through
 * "--world". The output echoes each command with "> " before its response, so several assertions
 * span a command and the lines after it to prove their order. The trailing quit in each script
 * ends the host session.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using ZalraRia.Kindle.Repair;

namespace Kindle.Tests
{
    /// <summary>Jobs 9-11 (cart workbench, virtual workbench and reach, repair all) through the host, and the repair rule.</summary>
    public sealed class StationJobTests
    {
        [Fact]
        public void CartWorkbench_AltUseOpensItAtTheSetLevel_OnlyWithCheats_OffRemovesOnlyKindlesStation()
        {
            // Adds a second cart, OwnCart, that already carries a workbench station of its own, so
            // turning Kindle's station off can be shown to leave it alone.
            var run = new HostRun();
            string world = LiveHost.World(run, w => ((JArray)w["carts"]).Add(new JObject { ["name"] = "OwnCart", ["position"] = new JArray(30, 0, 0), ["station"] = "$piece_workbench" }));
            string output = run.Run("cheats on\nset Cart Workbench.Cart Workbench true\nset Cart Workbench.Cart Station Level 3\ngoto Cart\n"
                + "hoverobj Cart\nuse Cart alt\nshow list\nclose\ncheats off\nuse Cart alt\nshow list\nshow hud\n"
                + "cheats on\nset Cart Workbench.Cart Workbench false\nhoverobj Cart\nopen Cart\nopen OwnCart\nquit\n", "--world", world);
            // With cheats on, the hover offers both the cart's own Attach and a LeftShift + E
            // Workbench prompt, and Alt-use opens the station at the set level 3.
            Assert.Contains("hover Cart: Cart | [<color=yellow><b>E</b></color>] Attach | [<color=yellow><b>LeftShift + E</b></color>] Workbench", output);
            Assert.Contains("> show list\nstation: Workbench level 3", output);
            // Without cheats Alt+Use is the cart's own.
            Assert.Contains("> show list\nlist: inventory closed\n> show hud\nmessage Center: Cart attached", output);
            // After cheats off, Alt-use attached the cart, so the hover reads Detach. The trailing
            // newline proves that no workbench prompt follows.
            Assert.Contains("hover Cart: Cart | [<color=yellow><b>E</b></color>] Detach\n", output);
            // With the setting turned off, opening Cart fails while OwnCart still opens.
            Assert.Contains("error: Cart is no station", output);
            Assert.Contains("open OwnCart: True", output);
        }

        [Fact]
        public void VirtualWorkbench_KeyReopensTheLastStationFromAfar_SaysWhenNoneIsRemembered()
        {
            // Pressing K before any station is remembered only shows a message. After the forge is
            // opened and closed, K reopens it from 100 units away; frames 5 gives it time to open.
            string output = HostRun.Once("key K\nshow hud\nopen forge\nclose\nmove 100 0 0\nkey K\nframes 5\nshow list\nquit\n");
            Assert.Contains("message Center: No station to reopen.", output);
            Assert.Contains("> show list\nstation: Forge level 2\n", output);
        }

        [Fact]
        public void StationReach_UseDistance4Times2Point5_ReachesFrom9Point9ButNot10Point1()
        {
            var run = new HostRun();
            // The first station's useDistance of 4 times the 2.5 setting gives a reach of 10, so
            // 9.9 succeeds and 10.1 fails with a HUD message.
            string world = LiveHost.World(run, w => w["stations"][0]["useDistance"] = 4);
            string output = run.Run("set Stations.Use Distance 2.5\nmove 9.9 0 0\nuse piece_workbench\nclose\nmove 10.1 0 0\nuse piece_workbench\nshow hud\nquit\n", "--world", world);
            Assert.Contains("use piece_workbench: True\n> close\n> move 10.1 0 0\n> use piece_workbench\nuse piece_workbench: False", output);
            Assert.Contains("message Center: Can't reach from here", output);
        }

        [Fact]
        public void RepairAll_RepairsWhatThisStationMay_TooltipCounts_AndOnOpeningWhenSet()
        {
            // A bronze helmet is worn at 50 durability. The forge's tooltip counts 2 items before
            // clicking, and its repair leaves the bow at 40/100. With On Station Open set, opening
            // the workbench repairs the bow without a click.
            string output = HostRun.Once("wear HelmetBronze 50\nopen forge\nframes 10\nshow tooltip RepairButton\nclick RepairButton\nshow hud\nshow inventory\nclose\n"
                + "set Repair.On Station Open true\nopen piece_workbench\nshow hud\nshow inventory\nquit\n");
            Assert.Contains("tooltip: Repair all / Repairs 2 items.", output);
            Assert.Contains("message Center: Repaired 2 items.", output);
            Assert.Contains("skill Crafting +1.39", output);
            // The forge repairs the sword and helmet it makes; the bow is the workbench's.
            Assert.Contains("SwordIron \"Iron sword\" x1 q2 durability 250/250", output);
            Assert.Contains("Bow \"Crude bow\" x1 q1 durability 40/100", output);
            Assert.Contains("message Center: Repaired 1 item.", output);
            Assert.Contains("Bow \"Crude bow\" x1 q1 durability 100/100", output);
        }

        [Theory]
        [InlineData(true, false, "$forge", 2, true, "$forge", null, 0, true)]
        [InlineData(false, true, "$forge", 2, true, "$forge", null, 0, false)]   // not repairable, even for free
        [InlineData(true, true, null, 0, false, null, null, 5, true)]            // the no-cost cheat needs nothing else
        [InlineData(true, false, "$forge", 2, false, null, null, 0, false)]      // no recipe
        [InlineData(true, false, null, 0, true, "$forge", null, 0, false)]       // no station
        [InlineData(true, false, "$forge", 2, true, "$forge", "$bench", 0, true)]  // made here, repaired elsewhere
        [InlineData(true, false, "$bench", 2, true, "$forge", "$bench", 0, true)]
        [InlineData(true, false, "$bench", 2, true, "$forge", null, 1, false)]   // neither made nor repaired here
        [InlineData(true, false, "$bench", 2, true, "$forge", null, 0, true)]    // made at an earlier world level: any station
        [InlineData(true, false, "$forge", 1, true, "$forge", null, 0, false)]   // station level below the recipe's
        [InlineData(true, false, "$forge", 2, true, "$forge", null, 2, true)]    // newer than the world: not refused
        public void RepairRule_Qualifies(bool repairable, bool noCost, string station, int level, bool recipe, string crafting, string repair, int itemWorld, bool expected)
        {
            // MinStationLevel 2 and GameWorldLevel 1 stay fixed. The table shows that an
            // unrepairable item is always refused, while NoCost otherwise suffices alone.
            // Otherwise the item needs a recipe, a station of at least level 2, and a station that
            // is its crafting or repair station. That last check is skipped when the item's world
            // level is below the game's; an item newer than the world is not refused.
            var facts = new RepairFacts
            {
                CanBeRepaired = repairable, NoCost = noCost, Station = station, StationLevel = level, HasRecipe = recipe,
                CraftingStation = crafting, RepairStation = repair, MinStationLevel = 2, ItemWorldLevel = itemWorld, GameWorldLevel = 1
            };
            Assert.Equal(expected, RepairRule.Qualifies(ref facts));
        }
    }
}
