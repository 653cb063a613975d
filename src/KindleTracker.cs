/*
 * Keeps a list of tracked recipes for the local player, stores it in that player's m_customData,
 * and shows it as a HUD panel of required materials with have/need counts. KindleTracker is the
 * static hub. Load reloads the list whenever the local Player instance changes, and every change
 * (Toggle, Remove, Step, Crafted) writes back through Save and bumps a version counter. Tick,
 * called repeatedly, creates or disposes the TrackerPanel as the HUD root comes and goes. It
 * rebuilds the panel when the version or style signature changes and refreshes counts at most
 * every 1.25 unscaled seconds. Panel buttons call back into KindleTracker with the list index they
 * were built for, so any change that shifts indices must lead to a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Kindle.Config;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Kindle.Runtime
{
    /// <summary>
    /// All state here is static and shared; Shutdown resets every field, including the rebuild and
    /// timing fields declared further down.
    /// </summary>
    public static class KindleTracker
    {
        /// <summary>
        /// Key under which the comma-joined TrackedRecipe strings are stored in the player's
        /// m_customData.
        /// </summary>
        public const string DataKey = "Kindle.trackedRecipes";
        /// <summary>
        /// Tracked recipes in insertion order; a position in this list is the index that panel
        /// buttons pass back to Remove and Step.
        /// </summary>
        private static readonly List<TrackedRecipe> entries = new List<TrackedRecipe>();
        /// <summary>
        /// The Player whose data the list reflects, compared by reference, so a different Player
        /// instance or null triggers a reload.
        /// </summary>
        private static Player? loadedFor;
        private static KindleConfig? settings;
        private static CyribexLog? log;
        private static Harmony? patches;
        private static TrackerPanel? panel;
        [UsedImplicitly] internal static KindleConfig? Settings => settings;

        /// <summary>
        /// Calls Load first, so readers see the list for the current local player rather than a
        /// stale one.
        /// </summary>
        [UsedImplicitly] internal static IReadOnlyList<TrackedRecipe> Entries
        {
            get
            {
                Load();
                return entries;
            }
        }

        /// <summary>
        /// Requires the plugin to be ready with UI allowed, Initialize to have run, a network
        /// instance, and a living local player; Save and the mutating methods do nothing otherwise.
        /// </summary>
        [UsedImplicitly] internal static bool Active => Plugin.Ready && Plugin.AllowsUi && settings != null &&
            ZNet.instance && Player.m_localPlayer && !Player.m_localPlayer.IsDead();
        public static bool NearbyAvailable => TrackerCounts.NearbyAvailable;

        public static void Initialize(KindleConfig config, CyribexLog logger)
        {
            // Shutdown runs first so a second Initialize does not leave an earlier Harmony
            // instance patched or an old panel alive.
            Shutdown();
            settings = config;
            log = logger;
            // The craft-watch patch class is applied only where UI is allowed, matching the
            // AllowsUi check in Active.
            if (Plugin.AllowsUi)
            {
                patches = new Harmony("com.cyribex.kindle.tracker");
                patches.CreateClassProcessor(typeof(TrackerCraftWatch)).Patch();
            }
        }

        public static void Shutdown()
        {
            patches?.UnpatchSelf();
            patches = null;
            panel?.Dispose();
            panel = null;
            TrackerCounts.Shutdown();
            TrackerStyle.Shutdown();
            entries.Clear();
            loadedFor = null;
            settings = null;
            log = null;
            // These resets make the next Tick rebuild the panel and re-read the style signature; a
            // lastThreat of -100 puts the last threat far enough back that hide-in-combat is not
            // triggered.
            builtVersion = -1;
            builtStyle = "";
            nextCount = 0;
            lastThreat = -100;
        }

        /// <summary>
        /// Does nothing while the local Player reference is unchanged; on a change, including to
        /// null, it clears the list, bumps the version so Tick rebuilds, and resets count state.
        /// </summary>
        private static void Load()
        {
            Player? player = Player.m_localPlayer;
            if (ReferenceEquals(loadedFor, player)) return;
            loadedFor = player;
            entries.Clear();
            version++;
            lastThreat = -100;
            TrackerCounts.Shutdown();
            // Exact duplicate strings are dropped after trimming, then entries matching an earlier
            // one on key, quality and upgrader are dropped too, keeping the first: "k|1|3,k|1|5"
            // loads only amount 3. Unparseable parts are skipped.
            if (player && player.m_customData.TryGetValue(DataKey, out string? text))
                foreach (string part in text.Split(',').Select((string part) => part.Trim())
                             .Distinct(StringComparer.Ordinal))
                {
                    TrackedRecipe? tracked = TrackedRecipe.Parse(part);
                    if (tracked != null && !entries.Any((TrackedRecipe item) =>
                            item.Is(tracked.Key, tracked.Quality, tracked.Upgrader))) entries.Add(tracked);
                }
        }

        /// <summary>
        /// Writes only while active and only into the player the list was loaded for, so a list
        /// loaded for one Player is never written into another. An empty list removes the key
        /// instead of storing an empty string.
        /// </summary>
        private static void Save()
        {
            if (!Active || !ReferenceEquals(loadedFor, Player.m_localPlayer)) return;
            if (entries.Count == 0) loadedFor!.m_customData.Remove(DataKey);
            else
                loadedFor!.m_customData[DataKey] =
                    string.Join(",", entries.Select((TrackedRecipe item) => item.ToString()));
            // The version bump that makes Tick rebuild the panel happens only after a real write.
            version++;
        }

        /// <summary>
        /// Returns -1 for a null or destroyed recipe. Matching uses key, quality and upgrader
        /// together, so the same recipe tracked at two qualities, or as craft and upgrade, occupies
        /// separate entries.
        /// </summary>
        private static int IndexOf(Recipe? recipe, int quality, bool upgrader)
        {
            if (!recipe) return -1;
            Load();
            string key = KindleRecipes.Key(recipe);
            return entries.FindIndex((TrackedRecipe entry) => entry.Is(key, quality, upgrader));
        }

        public static bool IsTracked(Recipe? recipe, int quality, bool upgrader) =>
            IndexOf(recipe, quality, upgrader) >= 0;

        public static void Toggle(Recipe? recipe, int quality, int amount, bool upgrader)
        {
            // The recipe must have an item, because the panel entry reads its icon from
            // recipe.m_item.
            if (!Active || !settings!.Get(KindleSettings.Tracker.Enabled) || !recipe || !recipe.m_item) return;
            int index = IndexOf(recipe, quality, upgrader);
            // A recipe that is already tracked is untracked, which makes this a toggle.
            if (index >= 0)
            {
                Remove(index);
                return;
            }

            // Uses >=, so a MaxTracked of 0 rejects every add; the entry count is current because
            // IndexOf has already called Load.
            if (entries.Count >= settings.Get(KindleSettings.Tracker.MaxTracked))
            {
                Message(KindleText.Format("tracker_full", settings.Get(KindleSettings.Tracker.MaxTracked)));
                return;
            }

            string key = KindleRecipes.Key(recipe);
            if (key.Length == 0) return;
            // The constructor clamps amount to 1..9999 and quality to at least 1.
            entries.Add(new TrackedRecipe(key, quality, amount, upgrader));
            Save();
            Message(KindleText.Format("tracker_tracking", DisplayName(recipe, quality)));
        }

        /// <summary>
        /// Bounds-checked because the index comes from panel callbacks built at the last rebuild.
        /// The notice is shown only if the removed key still resolves to a recipe.
        /// </summary>
        internal static void Remove(int index)
        {
            Load();
            if (!Active || index < 0 || index >= entries.Count) return;
            TrackedRecipe tracked = entries[index];
            entries.RemoveAt(index);
            Save();
            if (tracked.Recipe) Message(KindleText.Format("tracker_untracked", DisplayName(tracked.Recipe, tracked.Quality)));
        }

        /// <summary>
        /// With tens, the value moves to the next multiple of ten: 23 up gives 30 and 23 down gives
        /// 20; 30 up gives 40 and 30 down gives 20. Any direction that is not positive counts as
        /// down. The result is clamped to 1..MaxAmount, so 5 down by tens gives 0, which becomes 1.
        /// </summary>
        internal static void Step(int index, int direction, bool tens)
        {
            Load();
            if (!Active || index < 0 || index >= entries.Count) return;
            int value = entries[index].Amount;
            int next = tens
                ? direction > 0 ? (value / 10 + 1) * 10 : (value - 1) / 10 * 10
                : value + direction;
            entries[index].Amount = Mathf.Clamp(next, 1, TrackedRecipe.MaxAmount);
            Save();
        }

        /// <summary>
        /// Only acts when UntrackWhenCrafted is on. It subtracts the crafts (at least 1) from the
        /// remaining amount and drops the entry at zero or below: amount 3 with 5 crafts gives -2,
        /// so it is removed. Both outcomes are saved.
        /// </summary>
        [UsedImplicitly]
        public static void Crafted(Recipe? recipe, int quality, int crafts, bool upgrader)
        {
            if (!Active || !settings!.Get(KindleSettings.Tracker.UntrackWhenCrafted)) return;
            int index = IndexOf(recipe, quality, upgrader);
            if (index < 0) return;
            entries[index].Amount -= Mathf.Max(1, crafts);
            if (entries[index].Amount <= 0)
            {
                entries.RemoveAt(index);
                Message(KindleText.Format("tracker_made", DisplayName(recipe, quality)), true);
            }

            Save();
        }

        /// <summary>
        /// Name fallback order is the item's shared name, then the prefab object name, then the
        /// recipe name. The result is localized when Localization exists, and quality 2 or more
        /// uses the upgrade format.
        /// </summary>
        internal static string DisplayName(Recipe recipe, int quality)
        {
            if (recipe == null) return string.Empty;
            string general = recipe.m_item?.m_itemData?.m_shared?.m_name
                             ?? recipe.m_item?.gameObject?.name
                             ?? recipe.name
                             ?? string.Empty;
            string item = Localization.instance != null ? Localization.instance.Localize(general) : general;
            return quality <= 1 ? item : KindleText.Format("tracker_upgrade", item, quality);
        }

        private static void Message(string text, bool top = false) => KindleText.Notice(text, top);

        /// <summary>
        /// Invalidates builtVersion and ticks at once, so localized labels are regenerated without
        /// waiting for a list change.
        /// </summary>
        internal static void Relabel()
        {
            builtVersion = -1;
            Tick();
        }

        /// <summary>
        /// nextCount is the unscaled time of the next count refresh, and lastThreat is the scaled
        /// Time.time when the player was last targeted. version against builtVersion detects list
        /// changes, and builtStyle holds the style signature the panel was last built with.
        /// </summary>
        private static float nextCount;
        private static float lastThreat = -100;
        private static int version;
        private static int builtVersion = -1;
        private static string builtStyle = "";

        public static void Tick()
        {
            // Returns before Initialize and after Shutdown; Load runs first so a player change is
            // picked up before anything is drawn.
            if (settings == null) return;
            Load();
            GameObject? root = Hud.instance ? Hud.instance.m_rootObject : null;
            // The panel is dropped when its HUD root is destroyed or the HUD root changed;
            // builtVersion is reset so the replacement gets a full rebuild.
            if (panel != null && !panel.BelongsTo(root ? root.transform : null))
            {
                panel.Dispose();
                panel = null;
                builtVersion = -1;
            }

            bool show = Active && settings.Get(KindleSettings.Tracker.Enabled) && entries.Count > 0;
            // Being targeted stamps the time; with HideInCombat on, the panel stays hidden for 5
            // seconds after the last stamp, so a stamp at 100 s hides it until 105 s.
            if (Active && Player.m_localPlayer.IsTargeted()) lastThreat = Time.time;
            if (settings.Get(KindleSettings.Tracker.HideWithMap) && Minimap.IsOpen()) show = false;
            if (settings.Get(KindleSettings.Tracker.HideInCombat) && Time.time - lastThreat < 5f) show = false;
            // A panel is only created when it would be shown, but once it exists it is kept and
            // hidden through Update(false).
            if (panel == null && show && root)
            {
                panel = TrackerPanel.Create(root.transform);
                builtVersion = -1;
            }

            if (panel == null) return;
            // The cursor counts as free when it is unlocked and visible; the panel then shows its
            // buttons and widens its layout.
            bool free = ZCursor.LockState != CursorLockMode.Locked && ZCursor.IsVisible;
            panel.Update(show, free);
            if (!show) return;
            // Zeroing nextCount after a rebuild lets the fresh entries get counts in this same
            // tick.
            if (builtVersion != version)
            {
                panel.Rebuild(entries);
                builtVersion = version;
                nextCount = 0;
            }

            if (Time.unscaledTime < nextCount) return;
            // The throttle moves forward before the try, so a failing refresh is retried 1.25 s
            // later rather than every frame.
            nextCount = Time.unscaledTime + 1.25f;
            try
            {
                string style = TrackerStyle.Signature;
                if (style != builtStyle)
                {
                    builtStyle = style;
                    panel.Rebuild(entries);
                }

                TrackerCounts.Tick(entries);
                panel.Count();
            }
            catch (Exception ex)
            {
                log?.Warning("Tracker refresh refused: " + ex.GetType().Name);
            }
        }
    }


    /// <summary>
    /// One tracked entry: a recipe key, quality, remaining amount and an upgrade flag, with a
    /// compact string form used for storage.
    /// </summary>
    internal sealed class TrackedRecipe
    {
        internal const int MaxAmount = 9999;
        internal string Key { get; }
        internal int Quality { get; }
        internal int Amount { get; set; }
        internal bool Upgrader { get; }
        /// <summary>
        /// Resolves the key on every access; the result can be null or destroyed, which Remove and
        /// Rebuild check for.
        /// </summary>
        internal Recipe Recipe => KindleRecipes.Find(Key)!;

        /// <summary>
        /// Normalizes input: quality at least 1, amount within 1..9999.
        /// </summary>
        internal TrackedRecipe(string key, int quality, int amount, bool upgrader)
        {
            Key = key;
            Quality = Math.Max(1, quality);
            Amount = Mathf.Clamp(amount, 1, MaxAmount);
            Upgrader = upgrader;
        }

        internal bool Is(string key, int quality, bool upgrader) =>
            Key == key && Quality == quality && Upgrader == upgrader;

        /// <summary>
        /// Quality 2, amount 10 and the upgrade flag give "&lt;key&gt;|2|10|u"; the invariant
        /// culture keeps the digits plain for Parse.
        /// </summary>
        public override string ToString() => Key + "|" +
                                             Quality.ToString(
                                                 System.Globalization.CultureInfo.InvariantCulture) + "|" +
                                             Amount.ToString(
                                                 System.Globalization.CultureInfo.InvariantCulture) + (Upgrader
                                                 ? "|u"
                                                 : "");

        /// <summary>
        /// Accepts three or four '|' parts with a non-empty key and integer quality and amount. A
        /// fourth part sets upgrader only when it is exactly "u". The constructor normalizes
        /// values, so "k|0|0" yields quality 1 and amount 1.
        /// </summary>
        internal static TrackedRecipe? Parse(string text)
        {
            string[] parts = (text ?? "").Split('|');
            if (parts.Length < 3 || parts.Length > 4 || parts[0].Length == 0 ||
                !int.TryParse(parts[1], out int quality) || !int.TryParse(parts[2], out int amount)) return null;

            return new TrackedRecipe(parts[0], quality, amount, parts.Length == 4 && parts[3] == "u");
        }
    }

    /// <summary>
    /// HUD panel with a title and a list node holding one Entry per resolvable tracked recipe.
    /// Positions are computed by hand from top-left anchors rather than by layout components.
    /// </summary>
    internal sealed class TrackerPanel : IDisposable
    {
        private readonly KitHudPanel hud;
        private readonly Transform owner;
        private readonly TMPro.TMP_Text title;
        private readonly RectTransform list;
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// The last cursor-free state; button visibility and row widths depend on it.
        /// </summary>
        private bool interactive;

        private TrackerPanel(KitHudPanel hud, Transform owner)
        {
            this.hud = hud;
            this.owner = owner;
            title = Text(hud.Content, "Kindle_trackerTitle", KindleText.Text("tracker_title"), TrackerStyle.Size * .8f,
                TrackerStyle.Dim);
            hud.SetInteractive(title, false);
            list = Node(hud.Content, "Kindle_trackerEntries");
        }

        /// <summary>
        /// Returns null when KitHudPanel.Create fails; Tick then tries again on later ticks because
        /// its panel stays null.
        /// </summary>
        internal static TrackerPanel? Create(Transform root)
        {
            KitHudPanel? hud = KitHudPanel.Create(root, "Kindle_tracker", new Vector2(300, 60), new Vector2(20, 330),
                "com.cyribex.kindle", "Kindle_tracker");
            return hud != null ? new TrackerPanel(hud, root) : null;
        }

        internal bool BelongsTo(Transform? root) => hud.Root && ReferenceEquals(owner, root);

        /// <summary>
        /// Visibility and opacity are pushed every call, but Layout reruns only when the
        /// cursor-free state flips.
        /// </summary>
        internal void Update(bool show, bool free)
        {
            hud.Update(show, free, 1f, KindleTracker.Settings!.Get(KindleSettings.Tracker.BackgroundOpacity));
            if (interactive == free) return;
            interactive = free;
            Layout();
        }

        /// <summary>
        /// Children are deactivated before Destroy because Destroy takes effect at the end of the
        /// frame, and old rows would otherwise still show in this one.
        /// </summary>
        internal void Rebuild(IReadOnlyList<TrackedRecipe> tracked)
        {
            for (int index = list.childCount - 1; index >= 0; index--)
            {
                GameObject child = list.GetChild(index).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }

            entries.Clear();
            title.font = TrackerStyle.Font;
            title.fontSize = TrackerStyle.Size * .8f;
            title.text = KindleText.Text("tracker_title");
            // Entries whose recipe no longer resolves are skipped, but the rest keep their
            // original list index, so their callbacks still point at the right slot.
            for (int index = 0; index < tracked.Count; index++)
                if (tracked[index].Recipe)
                    entries.Add(new Entry(this, list, tracked[index], index));

            Layout();
        }

        /// <summary>
        /// Counts change the text widths, so layout is redone after every refresh.
        /// </summary>
        internal void Count()
        {
            foreach (Entry entry in entries)
                entry.Count();
            Layout();
        }

        /// <summary>
        /// Width is the wider of the title and the widest entry (100 if there are none), plus 6
        /// padding on each side. The title takes Size plus 4, and entries stack below it.
        /// </summary>
        private void Layout()
        {
            float width = Math.Max(title.preferredWidth,
                entries.Count == 0 ? 100 : entries.Max((Entry entry) => entry.Width(interactive)));
            width += 12;
            float y = 6;
            PlaceRect(title.rectTransform, 6, y, width - 12, TrackerStyle.Size);
            y += TrackerStyle.Size + 4;
            PlaceRect(list, 6, y, width - 12, 1);
            float height = 0;
            foreach (Entry entry in entries)
            {
                // A divider and a 6 gap come before every entry except the first, and each entry
                // is followed by 4.
                if (height > 0)
                {
                    Divider.Place(list, new Vector2(0, -height), width - 12, true, "Kindle_divider_" + entry.Index);
                    height += 6;
                }

                height += entry.Layout(height, width - 12, interactive) + 4;
            }

            list.sizeDelta = new Vector2(width - 12, height);
            // Root height is the list's top offset, plus the stacked entry heights, plus 6 bottom
            // padding.
            hud.Root.sizeDelta = new Vector2(width, y + height + 6);
        }

        public void Dispose() => hud.Dispose();

        /// <summary>
        /// Top-left anchors and pivot make PlaceRect's (x, -y) measure down and right from the
        /// parent's top-left corner.
        /// </summary>
        private static RectTransform Node(Transform parent, string name)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            return rect;
        }

        private static TMPro.TMP_Text Text(Transform parent, string name, string text, float size, Color color)
        {
            TMPro.TMP_Text value = KitCanvas.Text(parent, name, text, size, color,
                TMPro.TextAlignmentOptions.MidlineLeft, false);
            value.font = TrackerStyle.Font;
            return value;
        }

        /// <summary>
        /// y is given as a positive distance downward and negated for Unity's upward axis.
        /// </summary>
        private static void PlaceRect(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMax = rect.anchorMin = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        private static UnityEngine.UI.Image Icon(Transform parent, Sprite? sprite, string name)
        {
            UnityEngine.UI.Image image = Node(parent, name).gameObject.AddComponent<UnityEngine.UI.Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            // Icons ignore raycasts so they don't block clicks meant for buttons or the header.
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// One row group: a header (remove, icon, name, less, amount, more), dimmed note lines for
        /// station and any-one-ingredient, then one row per shown material.
        /// </summary>
        private sealed class Entry
        {
            internal readonly int Index;
            private readonly List<Material> materials = new List<Material>();
            private readonly List<TMPro.TMP_Text> notes = new List<TMPro.TMP_Text>();
            private readonly TMPro.TMP_Text amount;
            private readonly KitIconButton remove;
            private readonly UnityEngine.UI.Image icon;
            private readonly TMPro.TMP_Text name;
            private readonly Recipe recipe;
            private readonly RectTransform root;
            private readonly RectTransform header;
            private readonly KitIconButton less;
            private readonly KitIconButton more;
            private readonly TrackedRecipe tracked;
            private readonly TrackerPanel panel;

            internal Entry(TrackerPanel panel, Transform parent, TrackedRecipe tracked, int index)
            {
                this.panel = panel;
                this.tracked = tracked;
                recipe = tracked.Recipe;
                Index = index;
                float size = TrackerStyle.Size;
                root = Node(parent, "Kindle_trackerEntry");
                header = Node(root, "header");
                UnityEngine.UI.Image bar = header.gameObject.AddComponent<UnityEngine.UI.Image>();
                bar.color = Color.clear;
                // A transparent image gives the header a graphic marked interactive. The wheel
                // handler steps the amount, and Shift steps by tens.
                panel.hud.SetInteractive(bar, true);
                KitWheel.Add(header.gameObject, (int direction) =>
                    KindleTracker.Step(index, direction, CyribexInput.ShiftHeld));
                // The callbacks capture the list index at build time; any list change bumps the
                // version, and Tick rebuilds every Entry with fresh indices.
                remove = KitIconButton.Create(header, "remove", KitGlyph.Remove, Vector2.zero, size * .85f,
                    (_) => KindleTracker.Remove(index));
                less = KitIconButton.Create(header, "less", KitGlyph.Less, Vector2.zero, size,
                    (_) => KindleTracker.Step(index, -1, CyribexInput.ShiftHeld));
                more = KitIconButton.Create(header, "more", KitGlyph.More, Vector2.zero, size,
                    (_) => KindleTracker.Step(index, 1, CyribexInput.ShiftHeld));
                remove.Tooltip(KindleText.Text("tracker_untrack"), KindleTracker.DisplayName(recipe, tracked.Quality));
                less.Tooltip(KindleText.Text("tracker_track"), "−");
                more.Tooltip(KindleText.Text("tracker_track"), "+");
                foreach (KitIconButton button in new[] { less, more })
                    button.Wheel((int direction) =>
                        KindleTracker.Step(index, direction, CyribexInput.ShiftHeld));
                icon = Icon(header, recipe.m_item.m_itemData.GetIcon(), "icon");
                name = Text(header, "name", KindleTracker.DisplayName(recipe, tracked.Quality), size,
                    TrackerStyle.Have);
                amount = Text(header, "amount", "x" + tracked.Amount, size, TrackerStyle.Have);
                // The station note shows the station name and the level required for this quality.
                CraftingStation station = recipe.GetRequiredStation(tracked.Quality);
                if (station)
                    notes.Add(Text(root, "station",
                        KindleText.Format("tracker_station", Localization.instance.Localize(station.m_name),
                            recipe.GetRequiredStationLevel(tracked.Quality)), size * .8f, TrackerStyle.Dim));

                if (recipe.m_requireOnlyOneIngredient)
                    notes.Add(Text(root, "anyone", KindleText.Text("tracker_anyone"), size * .8f, TrackerStyle.Dim));

                // Material rows exist only for requirements TrackerCounts.Shows accepts for this
                // entry.
                foreach (Piece.Requirement requirement in recipe.m_resources.Where((Piece.Requirement requirement) =>
                             TrackerCounts.Shows(requirement, tracked)))
                {
                    RectTransform material = Node(root, "material");
                    materials.Add(new Material
                    {
                        Root = material, Requirement = requirement,
                        Icon = Icon(material, requirement.m_resItem.m_itemData.GetIcon(), "icon"),
                        Label = Text(material, "name", Localization.instance.Localize(
                            requirement.m_resItem.m_itemData.m_shared.m_name), size * .9f,
                            TrackerStyle.Have),
                        Count = Text(material, "count", "", size * .9f, TrackerStyle.Have)
                    });
                }
            }

            /// <summary>
            /// Mirrors Layout's arithmetic. The icon column is 1.6·size+3, and the amount column
            /// takes as much when the panel is open or the amount exceeds 1. Open buttons add
            /// 2.85·size+9 (remove .85, less 1, more 1, three 3-pixel gaps). Notes are indented by
            /// the icon column; material rows need 0.4+1.25+3 = 4.65·size plus 12 for the two 6
            /// gaps.
            /// </summary>
            internal float Width(bool open)
            {
                float size = TrackerStyle.Size;
                float value = size * 1.6f + 3 + name.preferredWidth;
                if (open || tracked.Amount > 1) value += size * 1.6f + 3;
                if (open) value += size * 2.85f + 9;
                return Math.Max(value,
                    Math.Max(notes.Count == 0 ? 0 : notes.Max((TMPro.TMP_Text note) => note.preferredWidth) + size * 1.6f +
                        3,
                        materials.Count == 0
                            ? 0
                            : materials.Max((Material material) =>
                                material.Label.preferredWidth + size * 4.65f + 12)));
            }

            /// <summary>
            /// Lays the header out left to right and returns the total height used. The name
            /// stretches into whatever width the right-side columns leave.
            /// </summary>
            internal float Layout(float y, float width, bool open)
            {
                float size = TrackerStyle.Size;
                float x = 0;
                foreach (KitIconButton button in new[] { remove, less, more })
                    button.Button.gameObject.SetActive(open);
                amount.gameObject.SetActive(open || tracked.Amount > 1);
                if (open)
                {
                    PlaceRect((RectTransform)remove.Button.transform, x, 0, size * .85f, size * .85f);
                    x += size * .85f + 3;
                }

                PlaceRect(icon.rectTransform, x, 0, size * 1.6f, size * 1.6f);
                x += size * 1.6f + 3;
                // Width reserved at the right: with size 20 and the panel open it is 46 + 35 = 81.
                // less sits at width−81, amount at width−58, and more at width−23, ending 3 short
                // of the edge.
                float right = (open ? size * 2 + 6 : 0) + (open || tracked.Amount > 1 ? size * 1.6f + 3 : 0);
                PlaceRect(name.rectTransform, x, 0, width - x - right, size * 1.6f);
                x = width - right;
                if (open)
                {
                    PlaceRect((RectTransform)less.Button.transform, x, 0, size, size);
                    x += size + 3;
                }

                PlaceRect(amount.rectTransform, x, 0, size * 1.6f, size * 1.6f);
                x += size * 1.6f + 3;
                if (open) PlaceRect((RectTransform)more.Button.transform, x, 0, size, size);
                PlaceRect(header, 0, 0, width, size * 1.6f);
                // Heights: header 1.6·size+1, each note size+1, each material row 1.25·size+1.
                float height = size * 1.6f + 1;
                foreach (TMPro.TMP_Text note in notes)
                {
                    PlaceRect(note.rectTransform, size * 1.6f + 3, height, width - size * 1.6f - 3, size);
                    height += size + 1;
                }

                foreach (Material material in materials)
                {
                    PlaceRect(material.Root, 0, height, width, size * 1.25f);
                    float innerX = size * .4f;
                    PlaceRect(material.Icon.rectTransform, innerX, 0, size * 1.25f, size * 1.25f);
                    innerX += size * 1.25f + 6;
                    PlaceRect(material.Label.rectTransform, innerX, 0, width - innerX - size * 3 - 6, size * 1.25f);
                    PlaceRect(material.Count.rectTransform, width - size * 3, 0, size * 3, size * 1.25f);
                    material.Count.alignment = TMPro.TextAlignmentOptions.MidlineRight;
                    height += size * 1.25f + 1;
                }

                PlaceRect(root, 0, y, width, height);
                return height;
            }

            /// <summary>
            /// Colors each material by have ≥ need and marks the name Ready when every material is
            /// ready, or any one for one-ingredient recipes. With no material rows, the name is
            /// Ready unless the recipe needs only one ingredient.
            /// </summary>
            internal void Count()
            {
                bool allReady = true;
                bool anyReady = false;
                foreach (Material material in materials)
                {
                    int have = TrackerCounts.Have(material.Requirement);
                    int need = TrackerCounts.Need(material.Requirement, tracked);
                    bool ready = have >= need;
                    material.Count.text = have + "/" + need;
                    material.Count.color = material.Label.color = ready ? TrackerStyle.Have : TrackerStyle.Missing;
                    allReady &= ready;
                    anyReady |= ready;
                }

                name.color = (recipe.m_requireOnlyOneIngredient ? anyReady : allReady)
                    ? TrackerStyle.Ready
                    : TrackerStyle.Have;
                amount.color = TrackerStyle.Have;
                amount.text = "x" + tracked.Amount;
            }
        }

        /// <summary>
        /// Holds the row objects and the requirement for one material line, so Count can update it
        /// without searching.
        /// </summary>
        private sealed class Material
        {
            internal UnityEngine.UI.Image Icon;
            internal TMPro.TMP_Text Label;
            internal TMPro.TMP_Text Count;
            internal RectTransform Root;
            internal Piece.Requirement Requirement;
        }
    }
}
