/*
 * Unit tests for Kindle's crafting rules, in three styles. Config rules run in this process
 * through BoundConfig, which binds a fresh Kindle config file, registers Kindle with a live
 * Crucible plugin, and then lets each test switch the session role. Pure helpers for query,
 * categories, favourites, sorts, pins and tracker counts are called directly. Behaviour seen only
 * in the interface is checked by scripting the example host through HostRun and searching its
 * printed text. BoundConfig writes static state (the BepInEx config path and the Crucible
 * session), so it must be disposed, and the tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Kindle.Config;
using ZalraRia.Kindle.Core;
using ZalraRia.Kindle.Recipes;
using ZalraRia.Kindle.Runtime;
using ZalraRia.Meadworks.Contracts;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Kindle.Tests
{
    /// <summary>The rules jobs 1-8 rest on: config scopes, query, categories, favourites, sorts, views, batch limits, pins and counts.</summary>
    public sealed class CraftingRuleTests
    {
        /// <summary>Kindle's config bound in this process to a fresh file, with Crucible ready and Kindle registered.</summary>
        private sealed class BoundConfig : IDisposable
        {
            /// <summary>
            /// Hosts the Crucible plugin component for the lifetime of this binding; Dispose
            /// destroys it.
            /// </summary>
            private readonly GameObject crucible = new GameObject("crucible");
            public readonly ProductRegistration Registration;
            public readonly KindleConfig Config;

            public BoundConfig(string text = "")
            {
                // A GUID-named folder per instance keeps one test's config file from being read by
                // another.
                string folder = Path.Combine(Path.GetTempPath(), "kindle-rules-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                // Set before the Crucible component is added, so the plugin starts with this
                // folder as the config path.
                BepInEx.Paths.ConfigPath = folder;
                crucible.AddComponent<CruciblePlugin>();
                // The registration is kept because tests add capabilities to it, as the
                // nearby-chest test does, and Dispose must release it.
                Registration = CruciblePlugin.Services.Register(new ProductMetadata(ZalraRia.Kindle.Runtime.Plugin.Guid, "Kindle",
                    new Version(0, 1), new Version(0, 1), new Version(0, 1), MultiplayerPolicy.SelectedClientMayUse, "Forge"));
                string path = Path.Combine(folder, "com.cyribex.kindle.cfg");
                // The given text is the file's content before binding, so a test can preset values
                // such as Max Amount = 7; the default empty text leaves every setting at its
                // default.
                File.WriteAllText(path, text);
                Config = KindleConfig.Bind(new ConfigFile(path, true), CyribexLog.For(null, "Kindle"));
            }

            /// <summary>
            /// Teardown order matters: the config stops first, then Kindle's registration is
            /// dropped, then the session goes back to Solo without cheats, and only then is the
            /// Crucible object destroyed.
            /// </summary>
            public void Dispose()
            {
                Config.Shutdown();
                Registration.Dispose();
                CruciblePlugin.SetSession(SessionRole.Solo, 0L, "", false);
                UnityEngine.Object.Destroy(crucible);
                // Unity defers Object.Destroy, so a frame is stepped to let the destruction take
                // effect before the next test.
                Engine.Frame(0f);
            }
        }

        /// <summary>
        /// Always answers zero; the chest-count test only needs a provider to exist, not real
        /// numbers.
        /// </summary>
        private sealed class NoCounts : IAsyncResourceProvider
        {
            public Task<int> GetAvailableAsync(AsyncResourceContext context, string prefab, CancellationToken cancellation) => Task.FromResult(0);
        }

        /// <summary>
        /// File says 7: Solo reads its own file (7); a Remote client reads the host's "3" once it
        /// is set; until then it reads 50, not the file's 7.
        /// </summary>
        [Theory]
        [InlineData(SessionRole.Solo, null, 7)]
        [InlineData(SessionRole.Remote, "3", 3)]
        [InlineData(SessionRole.Remote, null, 50)]
        public void ServerSetting_OwnFileOnSolo_HostValueOnRemote_DefaultUntilItArrives(SessionRole role, string server, int expected)
        {
            using var bound = new BoundConfig("[Batch Crafting]\nMax Amount = 7\n");
            // The last argument is whether cheats are allowed; Dispose resets it.
            CruciblePlugin.SetSession(role, 1L, "s", false);
            // Setting the server value stands in for the host's value arriving; a null row leaves
            // it unset.
            if (server != null) CyribexConfig.SetServerValue(bound.Config.Entry(KindleSettings.Batch.MaxAmount), server);
            Assert.Equal(expected, bound.Config.Get(KindleSettings.Batch.MaxAmount));
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void Cheat_SafeUnlessSessionAllows_LocalSettingKeepsOwnValueOnRemote(bool cheatsAllowed, bool instant)
        {
            // Instant Crafting is true in the file, yet on Remote it reads true only when the
            // session allows cheats. Max Tracked, a local setting, keeps the file's 3 either way.
            using var bound = new BoundConfig("[Batch Crafting]\nInstant Crafting = true\n[Recipe Tracker]\nMax Tracked = 3\n");
            CruciblePlugin.SetSession(SessionRole.Remote, 1L, "s", cheatsAllowed);
            Assert.Equal(instant, bound.Config.InstantCrafting);
            Assert.Equal(3, bound.Config.Get(KindleSettings.Tracker.MaxTracked));
        }

        [Fact]
        public void TryChange_RefusesServerSettingOnRemoteClient_LocalStaysEditable()
        {
            using var bound = new BoundConfig();
            // Before any Remote session the server setting is editable; after the switch only the
            // local RecipeView stays editable.
            Assert.True(bound.Config.TryChange(KindleSettings.Batch.MaxAmount));
            CruciblePlugin.SetSession(SessionRole.Remote, 1L, "s", false);
            Assert.False(bound.Config.TryChange(KindleSettings.Batch.MaxAmount));
            Assert.True(bound.Config.TryChange(KindleSettings.RecipeList.RecipeView));
        }

        [Fact]
        public void CountNearbyChests_RefusedAndReadOnlyUntilAProviderAnswers()
        {
            using var bound = new BoundConfig();
            // OfType is lazy, so each assertion enumerates the tags afresh and sees ReadOnly as it
            // is at that moment.
            var tags = bound.Config.Entry(KindleSettings.Tracker.CountNearbyChests).Description.Tags.OfType<ConfigurationManagerAttributes>();
            Assert.False(bound.Config.TryChange(KindleSettings.Tracker.CountNearbyChests));
            Assert.Contains(tags, t => t.ReadOnly == true);
            // Tick runs between adding the provider and the checks, so the config can see the new
            // capability before editing is allowed again.
            bound.Registration.AddCapability("meadworks.resources.async", new Version(2, 0), new NoCounts());
            bound.Config.Tick(0f);
            Assert.True(bound.Config.TryChange(KindleSettings.Tracker.CountNearbyChests));
            Assert.DoesNotContain(tags, t => t.ReadOnly == true);
        }

        /// <summary>
        /// Rows, traced against "Stone Äxe": "axe" matches only when accents are ignored, while
        /// "äxe" matches as written. Case and extra spaces are ignored. Every word must hit, so
        /// "stone iron" fails. "wood" hits a material, and "bronze" misses.
        /// </summary>
        [Theory]
        [InlineData("axe", true, true)]
        [InlineData("axe", false, false)]
        [InlineData("äxe", false, true)]
        [InlineData(" stone  AXE ", true, true)]
        [InlineData("stone iron", true, false)]
        [InlineData("wood", true, true)]
        [InlineData("bronze", true, false)]
        public void Query_EveryWordInNamesOrMaterials_AccentsAsSet(string text, bool ignoreAccents, bool matches)
        {
            var facts = new RecipeFacts("Recipe_Hatchet", "Stone Äxe", "Hatchet",
                new[] { new RecipeMaterial("Wood", "Wood", 5, false), new RecipeMaterial("Bronze", "Bronze", 2, true) },
                true, 25, 1, RecipeCategory.Weapons);
            // Bronze is needed only at an upgrader, and this station is none.
            Assert.Equal(matches, RecipeQuery.Parse(text, ignoreAccents).Matches(facts, false));
        }

        [Fact]
        public void Categories_PicksToggleAndCombine()
        {
            // Toggling Weapons and then Food holds both; toggling Weapons again leaves only Food,
            // so the value acts as a set of flags.
            RecipeCategory picked = RecipeCategories.Toggle(RecipeCategory.None, RecipeCategory.Weapons);
            picked = RecipeCategories.Toggle(picked, RecipeCategory.Food);
            Assert.True(RecipeCategories.IsPicked(picked, RecipeCategory.Weapons) && RecipeCategories.IsPicked(picked, RecipeCategory.Food));
            Assert.Equal(RecipeCategory.Food, RecipeCategories.Toggle(picked, RecipeCategory.Weapons));
        }

        [Theory]
        [InlineData(ItemType.Consumable, 30f, RecipeCategory.Food)]
        [InlineData(ItemType.Consumable, 0f, RecipeCategory.None)]
        [InlineData(ItemType.Trophy, 0f, RecipeCategory.None)]
        public void Category_FoodOnlyWithFoodValues_UnmatchedInNone(ItemType type, float food, RecipeCategory expected)
        {
            // Only item type and food regen are set; a consumable with 30 food regen is Food,
            // while a zero-regen consumable and a trophy fall to None.
            var item = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_itemType = type, m_foodRegen = food } };
            // CategoryOf is private static, so it is reached by reflection; if it is renamed,
            // GetMethod returns null and the Invoke below throws.
            MethodInfo of = typeof(KindleRecipes).GetMethod("CategoryOf", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(expected, of.Invoke(null, new object[] { item }));
        }

        [Fact]
        public void Favourites_Toggle_OnlyNeedsOne_LastOutEndsOnly_NothingStoredWhenEmpty()
        {
            // The stored only-flag is "1", but with no favourites the only-mode reads off, and
            // turning it on reports Empty instead.
            FavouriteRecipes set = FavouriteRecipes.Parse(null, "1");
            Assert.False(set.OnlyFavourites());
            Assert.Equal(OnlyToggle.Empty, set.ToggleOnly());
            Assert.True(set.Toggle("b"));
            Assert.True(set.Toggle("a"));
            Assert.Equal(OnlyToggle.Enabled, set.ToggleOnly());
            // The set serialises as "a,b" although "b" was added first.
            Assert.Equal(("a,b", "1"), (set.SerializeSet(), set.SerializeOnly()));
            // Removing the last favourite also ends only-mode, and both stored forms become null
            // rather than empty text.
            Assert.False(set.Toggle("a"));
            Assert.False(set.Toggle("b"));
            Assert.False(set.OnlyFavourites());
            Assert.Equal(((string)null, (string)null), (set.SerializeSet(), set.SerializeOnly()));
        }

        [Theory]
        [InlineData(" a, b ,,a", "true", 2, true)]
        [InlineData("a", "0", 1, false)]
        [InlineData(" , ", "1", 0, false)]
        public void Favourites_ParseStoredText(string stored, string only, int count, bool onlyOn)
        {
            FavouriteRecipes set = FavouriteRecipes.Parse(stored, only);
            Assert.Equal((count, onlyOn), (set.Count, set.OnlyFavourites()));
        }

        [Fact]
        public void SortsAndViews_CycleBothWays_SortStoredFormRoundTrips()
        {
            // Every sort must round-trip through its stored key and direction, and Next and
            // Previous must undo each other.
            foreach (RecipeSort sort in Enum.GetValues<RecipeSort>())
            {
                var (key, descending) = RecipeSorts.ToStored(sort);
                Assert.Equal(sort, RecipeSorts.FromStored(key, descending));
                Assert.Equal(sort, RecipeSorts.Previous(RecipeSorts.Next(sort)));
            }
            Assert.Equal(RecipeSort.Default, RecipeSorts.Next(RecipeSort.Weight));
            // An unknown stored key falls back to Default.
            Assert.Equal(RecipeSort.Default, RecipeSorts.FromStored("durability", true));
            Assert.Equal(RecipeView.List, RecipeViews.Next(RecipeView.Large));
            Assert.Equal(RecipeView.Large, RecipeViews.Previous(RecipeView.List));
        }

        [Fact]
        public void BatchAmount_MaterialsAndMaxAmountLimit_LessStopsAtOne_NoRecipeIsOne()
        {
            // With no recipe to follow, the amount resets to 1 whatever was set.
            BatchAmount.Set(5);
            BatchAmount.Follow(null, null);
            Assert.Equal(1, BatchAmount.Value);

            // Typed 99 is cut to 10 by the materials, then to 4 once Max Amount is 4. Typing 0
            // gives 1, with the less button off.
            string output = HostRun.Once("open piece_workbench\nselect 3\ntypein field 99\nshow recipe\n"
                + "set Batch Crafting.Max Amount 4\nshow recipe\ntypein field 0\nshow buttons\nquit\n");
            Assert.Contains("amount: 10", output);
            Assert.Contains("amount: 4", output);
            Assert.Contains("button less [off] glyph=Less #B2B2B2\nfield field text=\"1\"", output);
        }

        /// <summary>
        /// Pins read key|quality|amount with an optional u. Quality and amount below 1 rise to 1,
        /// the amount is capped at 9999 and an unknown flag is dropped. Too few fields, an empty
        /// key, a non-number or a second flag reject the pin.
        /// </summary>
        [Theory]
        [InlineData("Recipe_Bow:Bow|2|5|u", "Recipe_Bow:Bow|2|5|u")]
        [InlineData("k|0|0", "k|1|1")]
        [InlineData("k|1|123456", "k|1|9999")]
        [InlineData("k|1|1|x", "k|1|1")]
        [InlineData("k|1", null)]
        [InlineData("|1|1", null)]
        [InlineData("k|one|1", null)]
        [InlineData("k|1|1|u|u", null)]
        public void TrackedRecipe_ParsesStoredPinAndSavesItBack(string stored, string saved)
        {
            Assert.Equal(saved, TrackedRecipe.Parse(stored)?.ToString());
        }

        [Fact]
        public void TrackerNeed_PerCraftAtQualityTimesAmount_ClampedOnOverflow()
        {
            // Traced: quality 1 uses m_amount, 3 × 10 = 30. Quality 3 uses m_amountPerLevel × (3 −
            // 1) = 4, × 10 = 40.
            var requirement = new Piece.Requirement { m_amount = 3, m_amountPerLevel = 2 };
            Assert.Equal(30, TrackerCounts.Need(requirement, new TrackedRecipe("k", 1, 10, false)));
            Assert.Equal(40, TrackerCounts.Need(requirement, new TrackedRecipe("k", 3, 10, false)));
            requirement.m_amount = int.MaxValue / 2;
            // int.MaxValue / 2 × 9999 would overflow, so the need clamps to int.MaxValue.
            Assert.Equal(int.MaxValue, TrackerCounts.Need(requirement, new TrackedRecipe("k", 1, 9999, false)));
        }

        [Fact]
        public void TrackerStep_ShiftMovesByTens_NeverBelowOne()
        {
            string output = HostRun.Once("open piece_workbench\nright 3\nclose\ncursor free\nkey LeftShift click more\nshow tracker\n"
                + "key LeftShift click more\nkey LeftShift click less\nkey LeftShift click less\nshow tracker\nquit\n");
            Assert.Contains("amount: x10 ", output);
            // Searching only after the last "> show tracker" echo tests the final value, and the
            // trailing space keeps "x10 " from passing as "x1 ".
            Assert.Contains("amount: x1 ", output.Substring(output.LastIndexOf("> show tracker")));
        }

        [Theory]
        [InlineData(true, "true", "count: 100/10")]
        [InlineData(true, "false", "count: 80/10")]
        [InlineData(false, "true", "count: 80/10")]
        public void TrackerHave_InventoryPlusNearbyChestsOnlyWithSettingAndProvider(bool provider, string setting, string wood)
        {
            // The bow needs 10 wood; the bag holds 80 and the chest beside the workbench 20; counts ask every 1.25 s.
            string script = "set Recipe Tracker.Count Nearby Chests " + setting + "\nopen piece_workbench\nright 1\nclose\nframes 60\nshow tracker\nquit\n";
            // Only a run with --mods has a chest-count provider; 100 = 80 + 20 needs both the
            // provider and the setting, otherwise the bag's 80 alone is shown.
            string output = provider ? HostRun.Once(script, "--mods") : HostRun.Once(script);
            Assert.Contains("name: Wood  [size 16.2 #FFFFFF font Valheim-AveriaSansLibre]\n  " + wood, output);
        }
    }
}
