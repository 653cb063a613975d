// The host: stands in for the game's world, built from a JSON file (items, recipes, stations, carts, chests, player, session, words).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace KindleHost
{
    /// <summary>
    /// Filled from the JSON. The initializers are the defaults for fields the JSON leaves out.
    /// </summary>
    public sealed class ItemDef
    {
        /// <summary>
        /// Type must name an ItemType value, in any case, or Build throws.
        /// </summary>
        public string Prefab, Name, Description = "", Type = "Misc";
        public int MaxStack = 1, MaxQuality = 1;
        /// <summary>
        /// A Durability of 0 means the item does not use durability.
        /// </summary>
        public float Durability, DurabilityPerLevel = 50f, Weight = 1f, Food, FoodStamina, FoodRegen;
    }

    public sealed class ResourceDef
    {
        public string Item;
        /// <summary>
        /// Item names an item prefab, and PerLevel is copied to the requirement's per-level amount.
        /// </summary>
        public int Amount = 1, PerLevel;
        public bool Upgrader;
    }

    public sealed class RecipeDef
    {
        /// <summary>
        /// Item must be an item prefab. Station and RepairStation must name prefabs listed in
        /// Stations, or Build throws from the dictionary lookup.
        /// </summary>
        public string Name, Item, Station, RepairStation;
        /// <summary>
        /// With no Name, Build calls the recipe "Recipe_" followed by the item.
        /// </summary>
        public int Amount = 1, SortWeight = 100;
        /// <summary>Any one of the resources is enough.</summary>
        public bool OnlyOne;
        public List<ResourceDef> Resources = new List<ResourceDef>();
    }

    public sealed class StationDef
    {
        public string Name, Prefab;
        /// <summary>
        /// Must hold at least three numbers, read as x, y and z.
        /// </summary>
        public float[] Position = { 0f, 0f, 0f };
        /// <summary>
        /// Becomes Level − 1 extensions, never fewer than 0.
        /// </summary>
        public int Level = 1;
        public float Range = 20f, UseDistance = 2f;
        public bool CanRepair = true, BasicRecipes;
    }

    public sealed class StackDef
    {
        public string Item;
        public int Stack = 1, Quality = 1;
        public bool Equipped;
        public float? Durability;
        /// <summary>
        /// When given, Grid is [x, y] and puts the stack at exactly that cell, without the
        /// inventory's own placement.
        /// </summary>
        public int[] Grid;
        public Dictionary<string, string> CustomData = new Dictionary<string, string>();
    }

    public sealed class PlaceDef
    {
        public string Name, Title = "$piece_chest";
        /// <summary>A cart's own crafting station (its name token), not Kindle's.</summary>
        public string Station;
        public float[] Position = { 0f, 0f, 0f };
        /// <summary>
        /// Width and Height apply to chests. Carts use only the name, position and station.
        /// </summary>
        public int Width = 5, Height = 2;
        public List<StackDef> Items = new List<StackDef>();
    }

    public sealed class PlayerDef
    {
        public float[] Position = { 0f, 0f, 0f };
        public List<StackDef> Inventory = new List<StackDef>();
        public List<string> KnownRecipes = new List<string>();
        public Dictionary<string, string> CustomData = new Dictionary<string, string>(), UniqueKeys = new Dictionary<string, string>();
        public bool NoCost;
    }

    /// <summary>
    /// The JSON root. After Build it also holds the live player and the station prefabs, and it is
    /// the object the commands change.
    /// </summary>
    public sealed class World
    {
        public string Role = "solo", Language = "English";
        public bool CheatsAllowed;
        public int WorldLevel;
        public long WorldId = 1;
        public Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>();
        public List<ItemDef> Items = new List<ItemDef>();
        public List<StationDef> Stations = new List<StationDef>();
        public List<RecipeDef> Recipes = new List<RecipeDef>();
        public List<PlaceDef> Carts = new List<PlaceDef>(), Chests = new List<PlaceDef>();
        public PlayerDef Player = new PlayerDef();

        /// <summary>
        /// Not read from JSON; Build sets it.
        /// </summary>
        [JsonIgnore] public global::Player LocalPlayer;
        /// <summary>
        /// Station prefabs by prefab name, which recipes refer to.
        /// </summary>
        private readonly Dictionary<string, CraftingStation> stationPrefabs = new Dictionary<string, CraftingStation>();
        /// <summary>
        /// Counts role changes and goes into the session id, so each rejoin gets a new id.
        /// </summary>
        private int sessions;

        public static World Load(string path) => JsonConvert.DeserializeObject<World>(File.ReadAllText(path));

        /// <summary>
        /// Items are built before recipes and known recipes, which look items up through ObjectDB.
        /// Stations come before recipes, which use stationPrefabs. The player is made after the
        /// chests, the UI after the player, and the session is set last.
        /// </summary>
        public void Build()
        {
            SetLanguage(Language);
            Game.m_worldLevel = WorldLevel;
            var main = new GameObject("_GameMain");
            // Every role except remote makes this instance the server.
            main.AddComponent<ZNet>().m_isServer = Parse(Role) != SessionRole.Remote;
            var scene = main.AddComponent<ZNetScene>();
            var db = main.AddComponent<ObjectDB>();
            main.AddComponent<ZoneSystem>();

            // Prefabs are inactive objects, as the game keeps them; stations get one prefab and one placed copy.
            foreach (ItemDef d in Items)
            {
                var go = new GameObject(d.Prefab);
                go.SetActive(false);
                ItemDrop.ItemData data = go.AddComponent<ItemDrop>().m_itemData;
                ItemDrop.ItemData.SharedData s = data.m_shared;
                s.m_name = d.Name;
                s.m_description = d.Description;
                s.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(d.Type, true);
                // The icon is a blank texture named after the prefab.
                s.m_icons = new[] { Icon(d.Prefab) };
                s.m_maxStackSize = d.MaxStack;
                s.m_maxQuality = d.MaxQuality;
                s.m_weight = d.Weight;
                s.m_useDurability = d.Durability > 0f;
                s.m_maxDurability = d.Durability;
                s.m_durabilityPerLevel = d.DurabilityPerLevel;
                s.m_food = d.Food;
                s.m_foodStamina = d.FoodStamina;
                s.m_foodRegen = d.FoodRegen;
                // Set after the durability fields, so a new item starts at full durability.
                data.m_durability = data.GetMaxDurability();
                // Each item is its own drop prefab, which Show.Prefab reads back as the prefab's
                // name.
                data.m_dropPrefab = go;
                db.m_items.Add(go);
                scene.m_prefabs.Add(go);
            }
            foreach (StationDef d in Stations)
            {
                // Each station definition gives an inactive prefab, added to the scene's prefabs,
                // and an active placed copy at the same position. Recipes point at the prefab.
                stationPrefabs[d.Prefab] = Station(d, true);
                scene.m_prefabs.Add(stationPrefabs[d.Prefab].gameObject);
                Station(d, false);
            }
            foreach (RecipeDef d in Recipes)
            {
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = d.Name ?? "Recipe_" + d.Item;
                recipe.m_item = Prefab(d.Item);
                recipe.m_amount = d.Amount;
                recipe.m_craftingStation = d.Station != null ? stationPrefabs[d.Station] : null;
                recipe.m_repairStation = d.RepairStation != null ? stationPrefabs[d.RepairStation] : null;
                recipe.m_listSortWeight = d.SortWeight;
                recipe.m_requireOnlyOneIngredient = d.OnlyOne;
                recipe.m_resources = d.Resources.Select(r => new Piece.Requirement
                    { m_resItem = Prefab(r.Item), m_amount = r.Amount, m_amountPerLevel = r.PerLevel, m_upgraderResource = r.Upgrader }).ToArray();
                db.m_recipes.Add(recipe);
            }
            foreach (PlaceDef d in Carts)
            {
                var go = Place(d.Name ?? "Cart", d.Position);
                go.AddComponent<ZNetView>();
                // A cart's crafting station is added only when the cart names one.
                if (d.Station != null) go.AddComponent<CraftingStation>().m_name = d.Station;
                go.AddComponent<Vagon>();
            }
            foreach (PlaceDef d in Chests)
            {
                var go = Place(d.Name ?? "Chest", d.Position);
                go.AddComponent<ZNetView>();
                var chest = go.AddComponent<Container>();
                chest.m_name = d.Title;
                chest.m_width = d.Width;
                chest.m_height = d.Height;
                // Stacks are put in after the size fields are set.
                foreach (StackDef s in d.Items) Put(chest.GetInventory(), s);
            }

            var body = Place("Player", Player.Position);
            body.AddComponent<ZNetView>();
            LocalPlayer = body.AddComponent<global::Player>();
            // The same object also becomes the game's local player, which Show reads.
            global::Player.m_localPlayer = LocalPlayer;
            body.AddComponent<PlayerController>();
            foreach (StackDef s in Player.Inventory) Put(LocalPlayer.GetInventory(), s);
            foreach (string known in Player.KnownRecipes)
                LocalPlayer.m_knownRecipes.Add(known.StartsWith("$") ? known : Prefab(known).m_itemData.m_shared.m_name);
            foreach (var pair in Player.CustomData) LocalPlayer.m_customData[pair.Key] = pair.Value;
            foreach (var pair in Player.UniqueKeys) LocalPlayer.AddUniqueKeyValue(pair.Key, pair.Value);
            LocalPlayer.m_noPlacementCost = Player.NoCost;

            Hud.Create();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            InventoryGui.Create();
            // The session is set last, once the world, player and UI exist.
            SetSession(Parse(Role), CheatsAllowed);
        }

        // ---- what commands change -------------------------------------------------------------

        public void SetLanguage(string name)
        {
            // Matches a language key ignoring case. An unknown name keeps its spelling and gets an
            // empty word table.
            string known = Translations.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) ?? name;
            // The table is copied, so later changes to the live words leave this world's
            // Translations unchanged.
            Localization.instance.m_translations = Translations.TryGetValue(known, out var words)
                ? new Dictionary<string, string>(words) : new Dictionary<string, string>();
            Language = known;
            Localization.instance.SetLanguage(known);
        }

        /// <summary>Joining as another role is a new session; a remote client then receives the server's synced config.</summary>
        public void SetRole(SessionRole role)
        {
            // Stored in lowercase, so Parse reads it back and it goes into the session id.
            Role = role.ToString().ToLowerInvariant();
            if (ZNet.instance) ZNet.instance.m_isServer = role != SessionRole.Remote;
            // Incremented before SetSession, so the new session gets a new id.
            sessions++;
            SetSession(role, CheatsAllowed);
            Synchronize();
        }

        public void SetCheats(bool allowed)
        {
            CheatsAllowed = allowed;
            SetSession(Parse(Role), allowed);
        }

        public void Synchronize()
        {
            // Only a remote client raises the synchronization event.
            if (Parse(Role) == SessionRole.Remote)
                SynchronizationManager.RaiseConfigurationSynchronized(true, ZalraRia.Kindle.Runtime.Plugin.Guid);
        }

        /// <summary>
        /// The session id joins role, world id and the role-change count; after two changes to host
        /// it is "host-1-2".
        /// </summary>
        private void SetSession(SessionRole role, bool cheats) =>
            CruciblePlugin.SetSession(role, WorldId, Role + "-" + WorldId + "-" + sessions, cheats);

        /// <summary>
        /// Ignores case, and an unknown role throws.
        /// </summary>
        public static SessionRole Parse(string role) => Enum.Parse<SessionRole>(role, true);

        /// <summary>Adds a stack made from the item's prefab; what does not fit drops at the player's feet.</summary>
        public void Give(string prefab, int amount)
        {
            // The whole amount becomes one stack, even beyond the item's MaxStack.
            ItemDrop.ItemData item = Make(new StackDef { Item = prefab, Stack = amount });
            if (!LocalPlayer.GetInventory().AddItem(item))
                ItemDrop.DropItem(item, item.m_stack, LocalPlayer.transform.position, Quaternion.identity);
        }

        // ---- parts -------------------------------------------------------------------------------

        public ItemDrop Prefab(string name)
        {
            // Needs the ObjectDB that Build creates. Before that, or for an unknown name, it
            // throws.
            GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            return go ? go.GetComponent<ItemDrop>() : throw new ArgumentException("no item prefab " + name);
        }

        private ItemDrop.ItemData Make(StackDef s)
        {
            // Cloned so that stacks do not share the prefab's ItemData. Quality is set before
            // durability, so a stack with no Durability of its own gets the maximum for its
            // quality.
            ItemDrop.ItemData item = Prefab(s.Item).m_itemData.Clone();
            item.m_stack = s.Stack;
            item.m_quality = s.Quality;
            item.m_equipped = s.Equipped;
            item.m_durability = s.Durability ?? item.GetMaxDurability();
            // Copied, so the stack does not share the definition's dictionary.
            item.m_customData = new Dictionary<string, string>(s.CustomData ?? new Dictionary<string, string>());
            return item;
        }

        private void Put(Inventory inventory, StackDef s)
        {
            ItemDrop.ItemData item = Make(s);
            // Without Grid, the inventory picks the cell.
            if (s.Grid == null) { inventory.AddItem(item); return; }
            item.m_gridPos = new Vector2i(s.Grid[0], s.Grid[1]);
            // Added straight to the list, without placement checks, then Changed is called, as
            // after other inventory changes.
            inventory.m_inventory.Add(item);
            inventory.Changed();
        }

        private CraftingStation Station(StationDef d, bool prefab)
        {
            GameObject go = Place(d.Prefab, d.Position);
            // A placed piece is a networked object (so it can be found again by id); its prefab is not.
            if (prefab) go.SetActive(false);
            else go.AddComponent<ZNetView>();
            var station = go.AddComponent<CraftingStation>();
            station.m_name = d.Name;
            station.m_icon = Icon(d.Prefab);
            // Level 3 gives 2 extensions, and Level 0 or 1 gives none.
            station.m_extensions = Math.Max(0, d.Level - 1);
            station.m_rangeBuild = d.Range;
            station.m_useDistance = d.UseDistance;
            station.m_canRepair = d.CanRepair;
            station.m_showBasicRecipies = d.BasicRecipes;
            return station;
        }

        private static GameObject Place(string name, float[] position)
        {
            var go = new GameObject(name);
            // Needs at least three numbers in position.
            go.transform.position = new Vector3(position[0], position[1], position[2]);
            return go;
        }

        private static Sprite Icon(string name) =>
            Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
    }
}
