/*
 * Exercises the salvage rules in-process, without the host: the return arithmetic of
 * SalvageReturns.Shrink and Compute, how SalvageModel loads the rules files, the sync receipt's
 * session generation, the ChestTakeRetry step table and SalvageDelivery's chunked hand-over. The
 * tests build Unity objects such as GameObject, ItemDrop and Recipe directly. One test also
 * installs global state, a Crucible plugin session and a ZNet, and must reset it in a finally
 * block so later tests start from a Solo session. The rules files are passed as a map from file
 * name to text, so errors and group merging can be checked per file.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Kindle.Runtime;
using ZalraRia.Kindle.Runtime.Salvage;
using ZalraRia.Kindle.Salvage;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace Kindle.Tests
{
    /// <summary>The salvage rules in-process: returns, the rules files, chest take steps and delivery.</summary>
    public sealed class SalvageRuleTests
    {
        // Without Kindle loaded the settings read Round, At Least One on.
        [Theory]
        [InlineData(5f, 0.5f, 3)]   // halves round up, not to even
        [InlineData(4f, 1.5f, 4)]   // never above the build cost
        [InlineData(3f, 0.1f, 1)]   // at least one
        [InlineData(0f, 0.5f, 0)]   // nothing built, nothing back
        [InlineData(10f, -0.5f, 0)]
        public void Shrink_RoundsCapsAndKeepsAtLeastOne(float cost, float fraction, int expected)
        {
            // The cases pin Shrink's arithmetic. 5 × 0.5 = 2.5 gives 3, 4 × 1.5 = 6 is capped at
            // 4, 3 × 0.1 = 0.3 is raised to 1, and a zero cost or a negative fraction gives 0.
            Assert.Equal(expected, SalvageReturns.Shrink(cost, fraction));
        }

        [Fact]
        public void Compute_SumsAMaterialOnce_AddsUpgradeLevels_SkipsUpgraderLines_ScalesByRecipeAmount()
        {
            // The local helper gives each drop a shared name with the "$" prefix, so Compute
            // reports returns under names like "$iron".
            ItemDrop Drop(string name) { var d = new GameObject(name).AddComponent<ItemDrop>(); d.m_itemData.m_shared.m_name = "$" + name; return d; }
            ItemDrop iron = Drop("iron"), wood = Drop("wood"), sword = Drop("sword"), arrow = Drop("arrow");
            Recipe swords = ScriptableObject.CreateInstance<Recipe>();
            swords.m_item = sword;
            // Wood appears twice (2 + 4) to show that Compute merges lines for one material. The
            // bronze line is an upgrader resource and must not appear in the result at all.
            swords.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = iron, m_amount = 20, m_amountPerLevel = 10 },
                new Piece.Requirement { m_resItem = wood, m_amount = 2, m_amountPerLevel = 0 },
                new Piece.Requirement { m_resItem = wood, m_amount = 4, m_amountPerLevel = 0 },
                new Piece.Requirement { m_resItem = Drop("bronze"), m_amount = 5, m_upgraderResource = true }
            };
            // Quality 3 makes Compute add the per-level upgrade costs for levels 2 and 3 on top of
            // the base amount.
            ItemDrop.ItemData q3 = sword.m_itemData.Clone();
            q3.m_quality = 3;
            // Iron 20 + 10 (to q2) + 20 (to q3) = 50, Wood 6; at 0.5.
            Assert.Equal(new[] { "$iron 25", "$wood 3" }, SalvageReturns.Compute(swords, q3).Select(r => r.Name + " " + r.Amount));

            // The recipe makes 20 per craft, so a stack of 10 scales the 8 wood by 10/20 to 4, and
            // the 0.5 fraction then halves that to 2.
            Recipe arrows = ScriptableObject.CreateInstance<Recipe>();
            arrows.m_item = arrow;
            arrows.m_amount = 20;
            arrows.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 8 } };
            ItemDrop.ItemData ten = arrow.m_itemData.Clone();
            ten.m_stack = 10;
            // Ten of a craft that makes twenty used 4 Wood.
            Assert.Equal(new[] { "$wood 2" }, SalvageReturns.Compute(arrows, ten).Select(r => r.Name + " " + r.Amount));
        }

        [Theory]
        [InlineData("exclude: [Bow\n", "Kindle.Salvage.yml: line 2: ")]
        [InlineData("groups:\n  Bows: [Bow]\nexcludes: [Bow]\n", "Kindle.Salvage.yml: line 3: unknown key 'excludes'")]
        [InlineData("fractions:\n  Bow: 1.5\n", "Kindle.Salvage.yml: line 2: the fraction for Bow must be a number from 0 to 1")]
        public void Model_ReportsErrorsByFileAndLine(string text, string error)
        {
            // Each case uses a fresh model and expects exactly one error, checked only by its
            // prefix. The first case is an unclosed flow list, the second shows that top-level
            // keys are checked against a known set, and the third shows that a fraction above 1 is
            // rejected.
            var model = new SalvageModel();
            model.LoadAll(new Dictionary<string, string> { ["Kindle.Salvage.yml"] = text });
            Assert.StartsWith(error, Assert.Single(model.Errors));
        }

        [Fact]
        public void Model_GroupsJoinAcrossFiles_ANamedGroupGainsMembers()
        {
            var model = new SalvageModel();
            model.LoadAll(new Dictionary<string, string>
            {
                ["Kindle.Salvage.yml"] = "groups:\n  Tools: [Hoe]\nexclude: [Tools]\nfractions:\n  Bows: 0.25\n",
                ["Kindle.Salvage.More.yml"] = "groups:\n  Bows: [Bow]\n  Tools: [Hammer]\n"
            });
            // Tools is declared in both files and its members merge, so excluding it covers Hoe
            // from the first file and Hammer from the second. Bows is declared only in the second
            // file, yet the first file's fraction refers to it, so group names resolve across
            // files. Bow itself stays included.
            Assert.Empty(model.Errors);
            Assert.True(model.Exclusions.Matches(Item("Hammer")));
            Assert.True(model.Exclusions.Matches(Item("Hoe")));
            Assert.False(model.Exclusions.Matches(Item("Bow")));
            // The override keeps the group name and matches items by their shared name.
            FractionOverride bows = Assert.Single(model.Fractions);
            Assert.True(bows.Matches(Item("Bow")));
            Assert.Equal(0.25f, bows.Fraction);
        }

        [Fact]
        public void SyncReceipt_ObservedBeforeTheWorldIdIsAssigned_ReportsTheCompleteSession()
        {
            // The Crucible plugin and a ZNet that is not a server make the session a remote
            // client.
            var crucible = new GameObject("crucible");
            crucible.AddComponent<CruciblePlugin>();
            var net = new GameObject("net").AddComponent<ZNet>();
            net.m_isServer = false;
            try
            {
                // The world id starts at 0, not yet assigned, when the receipt observes. After the
                // id becomes 7, CurrentGeneration must follow the session's new generation rather
                // than the one seen at Observe.
                CruciblePlugin.SetSession(SessionRole.Remote, 0L, "s", false);
                var receipt = new KindleSyncReceipt();
                receipt.Observe();
                CruciblePlugin.SetSession(SessionRole.Remote, 7L, "s", false);
                Assert.Equal(CruciblePlugin.Session.Generation, receipt.CurrentGeneration);
            }
            finally
            {
                // Resets to a Solo session and destroys both objects. Engine.Frame(0f) advances a
                // frame so Unity's deferred destroys take effect before the next test.
                CruciblePlugin.SetSession(SessionRole.Solo, 0L, "", false);
                Object.Destroy(net.gameObject);
                Object.Destroy(crucible);
                Engine.Frame(0f);
            }
        }

        /// <summary>
        /// A minimal item carrying only a shared name, which is all the match rules read.
        /// </summary>
        private static ItemDrop.ItemData Item(string name) => new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = name } };

        [Theory]
        [InlineData(ChestTakeRetry.Pending, false, 2.9, ChestTakeStep.Wait)]
        [InlineData(ChestTakeRetry.Pending, false, 3.0, ChestTakeStep.GiveUp)]  // waited long enough
        [InlineData(ChestTakeRetry.Pending, true, 1.0, ChestTakeStep.Delivered)] // a delivery counts whatever it answered
        [InlineData(ChestTakeRetry.NotThere, false, 1.0, ChestTakeStep.NotIt)]
        [InlineData(ChestTakeRetry.Taken, false, 1.0, ChestTakeStep.GiveUp)]    // taken but nothing arrived
        public void ChestTakeRetry_Steps(int status, bool delivered, double now, ChestTakeStep step)
        {
            // The retry starts at time 0.0, so now is the elapsed time. Pending waits until 3.0
            // and then gives up, NotThere means this chest is not the target, and Taken with
            // nothing delivered gives up at once.
            Assert.Equal(step, new ChestTakeRetry(0.0).Next(status, delivered, now));
        }

        [Fact]
        public void Delivery_HandsOverInStackChunks_DropsWhatDoesNotFit()
        {
            int room = 70;
            var added = new List<int>();
            var dropped = new List<int>();
            // Each tuple is name, amount and stack size, so 120 wood goes out as 50, 50 and 20.
            // With room 70, the first chunk fits whole, the second takes 20 and drops 30, and the
            // third takes 0 and drops 20. The drops add up to 50, which is returned as lost;
            // passing null skips the held-count check.
            int lost = SalvageDelivery.Deliver(new[] { ("Wood", 120, 50) },
                (_, chunk) => { int take = System.Math.Min(chunk, room); room -= take; added.Add(chunk); return take; },
                (_, amount) => dropped.Add(amount), null);
            Assert.Equal(new[] { 50, 50, 20 }, added);
            Assert.Equal(new[] { 30, 20 }, dropped);
            Assert.Equal(50, lost);
        }

        [Fact]
        public void Delivery_HoldsAnOverclaimingAddToWhatArrived()
        {
            // The last argument reports the amount actually held. Deliver uses it instead of the
            // add's claim of 10, so the 4 that never arrived are dropped and counted as lost.
            int held = 0;
            var dropped = new List<int>();
            // The add says it took all 10 but only 6 arrived.
            int lost = SalvageDelivery.Deliver(new[] { ("Stone", 10, 50) }, (_, chunk) => { held += 6; return chunk; }, (_, amount) => dropped.Add(amount), _ => held);
            Assert.Equal(new[] { 4 }, dropped);
            Assert.Equal(4, lost);
        }
    }
}
