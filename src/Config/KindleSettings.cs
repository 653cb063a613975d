// Every setting Kindle reads, grouped as its config file shows them.
using System.Collections.Generic;
using ZalraRia.Kindle.Recipes;

namespace ZalraRia.Kindle.Config
{
    /// <summary>
    /// Each setting is a static readonly field in a nested class, built once when that class is
    /// first used and referred to by path, such as Batch.MaxAmount. A setting added to a nested
    /// class must also be added to All at the end, or nothing that walks All will see it. All's
    /// initializer reads each nested class's fields, which runs that class's static initializer
    /// first, so All never holds a null whatever order the classes are declared in.
    /// </summary>
    public static class KindleSettings
    {
        /// <summary>
        /// Short aliases for the three scopes keep each declaration on two lines. Throughout, keys
        /// and display choices use Local, so each player picks their own, while amounts, speeds,
        /// ranges and salvage rules use Shared.
        /// </summary>
        private const SettingScope Local = SettingScope.Local;
        /// <summary>
        /// Shared is the server-authoritative scope under a shorter name, not a separate value.
        /// </summary>
        private const SettingScope Shared = SettingScope.ServerAuthoritative;
        /// <summary>
        /// Cheat is used only by Batch.InstantCrafting and Cart.CartWorkbench, the two settings
        /// that also pass safe: false.
        /// </summary>
        private const SettingScope Cheat = SettingScope.Cheat;

        /// <summary>
        /// Options for the crafting list itself; every one of them is Local.
        /// </summary>
        public static class RecipeList
        {
            /// <summary>
            /// Section name passed first to every setting below. Each nested class has its own
            /// private S, so changing one moves that whole group to another section of the config
            /// file.
            /// </summary>
            private const string S = "Recipe List";

            public static readonly KindleSetting<bool> Search = new KindleSetting<bool>(S, "Search",
                "Show a search field above the crafting list.", true, Local);
            /// <summary>
            /// Keys are held as plain text, here "F", rather than as a key type, like the other key
            /// settings.
            /// </summary>
            public static readonly KindleSetting<string> SearchKey = new KindleSetting<string>(S, "Search Key",
                "Key that puts the cursor in the recipe search field.", "F", Local);
            public static readonly KindleSetting<bool> Favourites = new KindleSetting<bool>(S, "Favourites",
                "Mark recipes as favourites with a middle click, the favourite key or the star button.", true, Local);
            public static readonly KindleSetting<bool> FavouritesFirst = new KindleSetting<bool>(S, "Favourites First",
                "List favourite recipes above the others.", true, Local);
            public static readonly KindleSetting<string> FavouriteRecipeKey = new KindleSetting<string>(S, "Favourite Recipe Key",
                "Key that marks or unmarks the recipe under the pointer as a favourite.", "G", Local);
            public static readonly KindleSetting<bool> IgnoreAccents = new KindleSetting<bool>(S, "Ignore Accents",
                "Let the search match letters with and without accents alike.", true, Local);
            public static readonly KindleSetting<bool> ClearSearchOnClose = new KindleSetting<bool>(S, "Clear Search On Close",
                "Empty the search field when the inventory closes.", false, Local);
            public static readonly KindleSetting<bool> Categories = new KindleSetting<bool>(S, "Categories",
                "Show a row of category buttons that narrow the crafting list.", true, Local);
            public static readonly KindleSetting<bool> SortButton = new KindleSetting<bool>(S, "Sort Button",
                "Show a button that cycles the list order: game order, A-Z, Z-A, type and weight.", true, Local);
            public static readonly KindleSetting<bool> GamepadControls = new KindleSetting<bool>(S, "Gamepad Controls",
                "Right stick: up searches, down tracks, left marks a favourite, right shows only favourites.", true, Local);
            /// <summary>
            /// Empty text leaves the gamepad sort off, while SortButton separately governs the
            /// on-screen button.
            /// </summary>
            public static readonly KindleSetting<string> GamepadSortButton = new KindleSetting<string>(S, "Gamepad Sort Button",
                "Gamepad button that cycles the list order (for example JoyRStick or JoyButtonY); empty for none.", "JoyRStick", Local);
            /// <summary>
            /// The default is written as Recipes.RecipeView.List so that it plainly names the enum
            /// member, since inside this class RecipeView is also the name of the field being
            /// declared.
            /// </summary>
            public static readonly KindleSetting<RecipeView> RecipeView = new KindleSetting<RecipeView>(S, "Recipe View",
                "How the crafting list shows recipes: a list, a compact list or tiles of three sizes.", Recipes.RecipeView.List, Local);
        }

        /// <summary>
        /// Only Enabled is Local here; the amount cap and speed are Shared, so every player on a
        /// server crafts under the same limits.
        /// </summary>
        public static class Batch
        {
            private const string S = "Batch Crafting";

            public static readonly KindleSetting<bool> Enabled = new KindleSetting<bool>(S, "Enabled",
                "Show an amount beside Craft; one press crafts that many.", true, Local);
            /// <summary>
            /// Default 50, range 1 to 9999; the lower bound keeps one press at one item or more.
            /// </summary>
            public static readonly KindleSetting<int> MaxAmount = new KindleSetting<int>(S, "Max Amount",
                "Most items one press may craft.", 50, 1, 9999, Shared);
            /// <summary>
            /// Time multiplier from 0.1 to 2: a 10-second craft takes 1 second at 0.1 and 20
            /// seconds at 2, so values above 1 slow crafting down.
            /// </summary>
            public static readonly KindleSetting<float> CraftSpeed = new KindleSetting<float>(S, "Craft Speed",
                "Crafting time as a share of the game's own: 0.5 crafts twice as fast, 1 leaves it unchanged.", 1f, 0.1f, 2f, Shared);
            /// <summary>
            /// The only Batch setting with the Cheat scope and safe: false; it defaults to off.
            /// </summary>
            public static readonly KindleSetting<bool> InstantCrafting = new KindleSetting<bool>(S, "Instant Crafting",
                "Craft at once, without waiting (a cheat: only where cheats are allowed).", false, Cheat, safe: false);
        }

        /// <summary>
        /// Settings of the pinned-recipe panel; all are Local, so each player styles their own
        /// panel.
        /// </summary>
        public static class Tracker
        {
            private const string S = "Recipe Tracker";

            public static readonly KindleSetting<bool> Enabled = new KindleSetting<bool>(S, "Enabled",
                "Pin recipes to a panel that lists their materials.", true, Local);
            /// <summary>
            /// Default 5 pinned recipes, range 1 to 20.
            /// </summary>
            public static readonly KindleSetting<int> MaxTracked = new KindleSetting<int>(S, "Max Tracked",
                "Most recipes pinned at once.", 5, 1, 20, Local);
            public static readonly KindleSetting<bool> UntrackWhenCrafted = new KindleSetting<bool>(S, "Untrack When Crafted",
                "Unpin a recipe, or count down its amount, when it is crafted.", true, Local);
            /// <summary>
            /// Defaults to on, although its description says the counts depend on another mod.
            /// </summary>
            public static readonly KindleSetting<bool> CountNearbyChests = new KindleSetting<bool>(S, "Count Nearby Chests",
                "Count materials in nearby chests too (needs a mod that offers the counts).", true, Local);
            public static readonly KindleSetting<bool> HideInCombat = new KindleSetting<bool>(S, "Hide In Combat",
                "Hide the panel while enemies are after you.", true, Local);
            public static readonly KindleSetting<bool> HideWithMap = new KindleSetting<bool>(S, "Hide With Map",
                "Hide the panel while the map is open.", true, Local);
            public static readonly KindleSetting<TrackerFont> Font = new KindleSetting<TrackerFont>(S, "Font",
                "Font of the panel (languages the game font cannot show use a fitting font instead).", TrackerFont.AveriaSansLibre, Local);
            /// <summary>
            /// Size from 10 to 40, default 18.
            /// </summary>
            public static readonly KindleSetting<float> FontSize = new KindleSetting<float>(S, "Font Size",
                "Text size of the panel.", 18f, 10f, 40f, Local);
            /// <summary>
            /// The three colours are text in #RRGGBB form: white for materials you have, a red for
            /// missing ones and an orange for recipes ready to craft.
            /// </summary>
            public static readonly KindleSetting<string> HaveColour = new KindleSetting<string>(S, "Have Colour",
                "Colour of a material you have enough of (#RRGGBB).", "#FFFFFF", Local);
            public static readonly KindleSetting<string> MissingColour = new KindleSetting<string>(S, "Missing Colour",
                "Colour of a material you lack (#RRGGBB).", "#FF6B59", Local);
            public static readonly KindleSetting<string> ReadyColour = new KindleSetting<string>(S, "Ready Colour",
                "Colour of a recipe you can craft now (#RRGGBB).", "#FFB65C", Local);
            /// <summary>
            /// 0 leaves the background fully transparent and 1 fully opaque; the default is 0.6.
            /// </summary>
            public static readonly KindleSetting<float> BackgroundOpacity = new KindleSetting<float>(S, "Background Opacity",
                "Opacity of the panel's background, 0 to 1.", 0.6f, 0f, 1f, Local);
        }

        /// <summary>
        /// Only the on/off switch is a Cheat setting; the range and level the workbench uses are
        /// Shared.
        /// </summary>
        public static class Cart
        {
            private const string S = "Cart Workbench";

            public static readonly KindleSetting<bool> CartWorkbench = new KindleSetting<bool>(S, "Cart Workbench",
                "Carts carry a workbench; Alt + Use opens it (a cheat: only where cheats are allowed).", false, Cheat, safe: false);
            /// <summary>
            /// Range 5 to 50 metres, default 20.
            /// </summary>
            public static readonly KindleSetting<float> CartStationRange = new KindleSetting<float>(S, "Cart Station Range",
                "Build range of a cart's workbench in metres.", 20f, 5f, 50f, Shared);
            /// <summary>
            /// Level 1 to 5, default 1.
            /// </summary>
            public static readonly KindleSetting<int> CartStationLevel = new KindleSetting<int>(S, "Cart Station Level",
                "Level of a cart's workbench.", 1, 1, 5, Shared);
        }

        /// <summary>
        /// The tab, the key and the chest listing are Local, while how much comes back and which
        /// items qualify are Shared.
        /// </summary>
        public static class Salvage
        {
            private const string S = "Salvage";

            public static readonly KindleSetting<bool> Enabled = new KindleSetting<bool>(S, "Enabled",
                "Add a Salvage tab beside Craft and Upgrade.", true, Local);
            /// <summary>
            /// "Delete" is a key name held as text, like the other key settings.
            /// </summary>
            public static readonly KindleSetting<string> SalvageKey = new KindleSetting<string>(S, "Salvage Key",
                "Key that salvages the inventory item under the pointer.", "Delete", Local);
            /// <summary>
            /// With the defaults, an item made of 5 of a material returns a share of 2.5, which
            /// Floor rounding makes 2; 1 of a material gives 0.5, which floors to 0 until
            /// AtLeastOne raises it to 1.
            /// </summary>
            public static readonly KindleSetting<float> ReturnFraction = new KindleSetting<float>(S, "Return Fraction",
                "Share of an item's materials that salvage gives back, 0 to 1.", 0.5f, 0f, 1f, Shared);
            public static readonly KindleSetting<RoundingMode> Rounding = new KindleSetting<RoundingMode>(S, "Rounding",
                "How a returned share is rounded to whole items.", RoundingMode.Floor, Shared);
            public static readonly KindleSetting<bool> AtLeastOne = new KindleSetting<bool>(S, "At Least One",
                "Give back at least one of each material the item was made of.", true, Shared);
            public static readonly KindleSetting<bool> UpgradeMaterials = new KindleSetting<bool>(S, "Upgrade Materials",
                "Count the materials spent on an item's upgrades too.", true, Shared);
            public static readonly KindleSetting<bool> RequireKnownRecipe = new KindleSetting<bool>(S, "Require Known Recipe",
                "Salvage only items whose recipe you know.", true, Shared);
            public static readonly KindleSetting<bool> RequireStation = new KindleSetting<bool>(S, "Require Station",
                "Salvage only at the station that crafts the item.", true, Shared);
            /// <summary>
            /// When off, items are salvaged whatever custom data keys they carry; when on, the
            /// prefixes in ModDataPrefixes decide which items are left out.
            /// </summary>
            public static readonly KindleSetting<bool> SkipItemsWithModData = new KindleSetting<bool>(S, "Skip Items With Mod Data",
                "Leave out items that carry another mod's data under one of the prefixes below.", true, Shared);
            /// <summary>
            /// One string of comma-separated prefixes; another prefix is added by appending a comma
            /// and the prefix to this text.
            /// </summary>
            public static readonly KindleSetting<string> ModDataPrefixes = new KindleSetting<string>(S, "Mod Data Prefixes",
                "Custom data key prefixes, separated by commas, that keep an item from salvage.", "randyknapp.mods.epicloot", Shared);
            /// <summary>
            /// Local, unlike the other salvage rules, because it only changes which items the list
            /// shows.
            /// </summary>
            public static readonly KindleSetting<bool> NearbyChests = new KindleSetting<bool>(S, "Nearby Chests",
                "List salvageable items in nearby chests too (needs a mod that offers chest items).", true, Local);
        }

        public static class VirtualWorkbench
        {
            private const string S = "Virtual Workbench";

            /// <summary>
            /// Enabled is Shared, so the server decides whether the feature is available, while Key
            /// stays Local so each player picks the key.
            /// </summary>
            public static readonly KindleSetting<bool> Enabled = new KindleSetting<bool>(S, "Enabled",
                "Let a key reopen the last crafting station you used from afar.", true, Shared);
            public static readonly KindleSetting<string> Key = new KindleSetting<string>(S, "Key",
                "Key that reopens the last crafting station you used.", "K", Local);
        }

        public static class Stations
        {
            private const string S = "Stations";

            /// <summary>
            /// Multiplier from 1 to 5, so it can only extend the reach: with 3, a station usable
            /// from 2 metres is usable from 6.
            /// </summary>
            public static readonly KindleSetting<float> UseDistance = new KindleSetting<float>(S, "Use Distance",
                "Multiplies how far crafting stations can be used from; 1 leaves the game's reach.", 1f, 1f, 5f, Shared);
        }

        public static class Repair
        {
            private const string S = "Repair";

            /// <summary>
            /// Off by default and Local, so each player chooses whether opening a station repairs
            /// their items.
            /// </summary>
            public static readonly KindleSetting<bool> OnStationOpen = new KindleSetting<bool>(S, "On Station Open",
                "Repair everything the station can when you open it.", false, Local);
        }

        public static class Server
        {
            private const string S = "Server";

            public static readonly KindleSetting<string> LockedPlayerSettings = new KindleSetting<string>(S, "Locked Player Settings",
                "Kept for older configs; nothing reads it.", "", Shared);
        }

        /// <summary>Every setting in file order.</summary>
        public static readonly IReadOnlyList<KindleSetting> All = new KindleSetting[]
        {
            RecipeList.Search, RecipeList.SearchKey, RecipeList.Favourites, RecipeList.FavouritesFirst,
            RecipeList.FavouriteRecipeKey, RecipeList.IgnoreAccents, RecipeList.ClearSearchOnClose,
            RecipeList.Categories, RecipeList.SortButton, RecipeList.GamepadControls,
            RecipeList.GamepadSortButton, RecipeList.RecipeView,
            Batch.Enabled, Batch.MaxAmount, Batch.CraftSpeed, Batch.InstantCrafting,
            Tracker.Enabled, Tracker.MaxTracked, Tracker.UntrackWhenCrafted, Tracker.CountNearbyChests,
            Tracker.HideInCombat, Tracker.HideWithMap, Tracker.Font, Tracker.FontSize, Tracker.HaveColour,
            Tracker.MissingColour, Tracker.ReadyColour, Tracker.BackgroundOpacity,
            Cart.CartWorkbench, Cart.CartStationRange, Cart.CartStationLevel,
            Salvage.Enabled, Salvage.SalvageKey, Salvage.ReturnFraction, Salvage.Rounding, Salvage.AtLeastOne,
            Salvage.UpgradeMaterials, Salvage.RequireKnownRecipe, Salvage.RequireStation,
            Salvage.SkipItemsWithModData, Salvage.ModDataPrefixes, Salvage.NearbyChests,
            VirtualWorkbench.Enabled, VirtualWorkbench.Key,
            Stations.UseDistance,
            Repair.OnStationOpen,
            Server.LockedPlayerSettings,
        };
    }
}
