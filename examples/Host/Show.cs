// The host: stands in for the screen: prints what a player would see (list, recipe panel, buttons, tracker, HUD messages, inventory, settings).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;

namespace KindleHost
{
    /// <summary>
    /// Every part reads the scene and prints, except Messages, which also moves its counter on.
    /// </summary>
    public static class Show
    {
        /// <summary>
        /// How many HUD messages were printed already, so each "show hud" prints only the new ones.
        /// </summary>
        private static int messagesShown;

        public static void Print(string what)
        {
            // Splits only at the first space, so a tooltip name may contain spaces. An empty
            // request means "all".
            string[] a = what.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            switch (a.Length == 0 ? "all" : a[0])
            {
                case "list": List(); break;
                case "recipe": Recipe(); break;
                case "buttons": Buttons(); break;
                case "tracker": Tracker(); break;
                case "hud": Messages(); break;
                case "inventory": Inventory(); break;
                case "settings": Settings(); break;
                case "data": Data(); break;
                // "tooltip" with no name falls through to the usage error.
                case "tooltip" when a.Length > 1: Tooltip(a[1]); break;
                // "all" leaves out buttons, settings, data and tooltips.
                case "all": List(); Recipe(); Tracker(); Messages(); Inventory(); break;
                default: Console.WriteLine("error: show list|recipe|buttons|tracker|hud|inventory|settings|data|tooltip NAME|N|all"); break;
            }
        }

        /// <summary>
        /// Prints the station and its level, then every active tab with "*" marking one that is not
        /// interactable, then the rows in the order Commands.Rows gives. That keeps the printed
        /// numbers the same ones select and hover take.
        /// </summary>
        private static void List()
        {
            if (!InventoryGui.IsVisible()) { Console.WriteLine("list: inventory closed"); return; }
            InventoryGui gui = Commands.Gui;
            CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
            Console.WriteLine("station: " + (station ? Localization.instance.Localize(station.m_name) + " level " + station.GetLevel() : "none"));
            // Tabs are found as the siblings of the craft tab under its parent, so a tab added
            // beside it also shows up.
            Console.WriteLine("tabs:" + string.Concat(gui.m_tabCraft.transform.parent.Cast<Transform>()
                .Where(t => t.gameObject.activeInHierarchy && t.GetComponent<Button>())
                .Select(t => " " + t.name + (t.GetComponent<Button>().interactable ? "" : "*"))));
            List<GameObject> rows = Commands.Rows();
            Console.WriteLine("list: " + rows.Count + " rows");
            for (int i = 0; i < rows.Count; i++)
            {
                Transform row = rows[i].transform;
                var name = row.Find("name")?.GetComponent<TMP_Text>();
                string line = "row " + i + ": " + (name != null ? Flat(name.text) : "?");
                // Any name colour other than pure white is reported as greyed.
                if (name != null && name.color != Color.white) line += " [greyed]";
                // Each marker is a direct child found by name that is active by itself. The
                // quality child's text is printed as it stands.
                if (Active(row, "Kindle_star")) line += " [star]";
                if (Active(row, "selected")) line += " [selected]";
                if (Active(row, "QualityLevel")) line += " [q" + row.Find("QualityLevel").GetComponent<TMP_Text>().text + "]";
                // The bar's value is read as a fraction: 0.37 prints "worn 37%".
                if (Active(row, "Durability")) line += " [worn " + Mathf.RoundToInt(row.Find("Durability").GetComponent<GuiBar>().m_value * 100f) + "%]";
                Console.WriteLine(line);
            }
        }

        private static void Recipe()
        {
            if (!InventoryGui.IsVisible()) { Console.WriteLine("recipe: inventory closed"); return; }
            InventoryGui gui = Commands.Gui;
            // Each part is printed only if it is shown. A disabled name prints "none", and a
            // disabled description is skipped.
            Console.WriteLine("recipe: " + (gui.m_recipeName.enabled ? Flat(gui.m_recipeName.text) : "none"));
            if (gui.m_itemCraftType.gameObject.activeInHierarchy) Console.WriteLine("type: " + Flat(gui.m_itemCraftType.text));
            if (gui.m_recipeDecription.enabled) Console.WriteLine("description: " + Flat(gui.m_recipeDecription.text));
            // Requirement slots whose name child is inactive are empty and are left out.
            var needs = gui.m_recipeRequirementList.Where(r => Active(r.transform, "res_name"))
                .Select(r => Flat(r.transform.Find("res_name").GetComponent<TMP_Text>().text) + " " + r.transform.Find("res_amount").GetComponent<TMP_Text>().text);
            Console.WriteLine("needs: " + string.Join(", ", needs));
            Button craft = gui.m_craftButton;
            // The caption is searched including inactive children. The state is hidden, usable or
            // not usable, and " crafting" is added while the progress panel is active.
            Console.WriteLine("craft: " + Flat(craft.GetComponentInChildren<TMP_Text>(true).text) + " ("
                              + (!craft.gameObject.activeInHierarchy ? "hidden" : craft.interactable ? "usable" : "not usable") + ")"
                              + (gui.m_craftProgressPanel.gameObject.activeInHierarchy ? " crafting" : ""));
            GameObject batch = Commands.Active("Kindle_batch");
            // The amount is read from a child named "field" under the batch object.
            if (batch) Console.WriteLine("amount: " + batch.transform.Find("field").GetComponent<TMP_InputField>().text);
            Button repair = gui.m_repairButton;
            Console.WriteLine("repair: " + (!repair.gameObject.activeInHierarchy ? "hidden" : repair.interactable ? "usable" : "not usable"));
        }

        // Every active button and text field of the inventory screen outside the list rows: name, state, glyph, caption.
        private static void Buttons()
        {
            InventoryGui gui = Commands.Gui;
            foreach (Selectable s in gui.GetComponentsInChildren<Selectable>())
            {
                // Only direct children of the list root are skipped, since "show list" already
                // covers them.
                if (s.transform.parent == gui.m_recipeListRoot) continue;
                string line = (s is TMP_InputField ? "field " : "button ") + s.name + (s.interactable ? "" : " [off]");
                Image glyph = s.transform.Find("glyph")?.GetComponent<Image>();
                // The glyph's colour is written in hex, and a glyph with no sprite prints "none".
                if (glyph) line += " glyph=" + (glyph.sprite ? glyph.sprite.name : "none") + " " + Hex(glyph.color);
                if (s is TMP_InputField field) line += " text=\"" + field.text + "\"" + (field.isFocused ? " [focused]" : "");
                else if (s.GetComponentInChildren<TMP_Text>() is TMP_Text caption) line += " \"" + Flat(caption.text) + "\"";
                Console.WriteLine(line);
            }
        }

        private static void Tracker()
        {
            // The search includes inactive children, so a hidden tracker is reported as hidden
            // instead of missing.
            GameObject root = Hud.instance ? Hud.instance.m_rootObject : null;
            Transform panel = root ? root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Kindle_tracker") : null;
            if (!panel || !panel.gameObject.activeInHierarchy) { Console.WriteLine("tracker: hidden"); return; }
            Console.WriteLine("tracker: shown, background " + Hex(panel.GetComponent<Image>().color));
            // Each text prints with its font size to at most two decimals, its colour and its font
            // name when it has one.
            foreach (TMP_Text text in panel.GetComponentsInChildren<TMP_Text>())
                Console.WriteLine("  " + text.name + ": " + Flat(text.text) + "  [size " + text.fontSize.ToString("0.##") + " " + Hex(text.color)
                                  + (text.font ? " font " + text.font.name : "") + "]");
            // "[no pointer]" marks a button that Commands.Hit says the pointer cannot reach.
            foreach (Button button in panel.GetComponentsInChildren<Button>())
                Console.WriteLine("  button " + button.name + (button.interactable ? "" : " [off]") + (Commands.Hit(button.gameObject) ? "" : " [no pointer]"));
        }

        private static void Messages()
        {
            // Without a MessageHud the list is empty. If the list has shrunk since the last print,
            // the counter starts again from its first message.
            List<(MessageHud.MessageType type, string text)> all = MessageHud.instance ? MessageHud.instance.m_messages : new List<(MessageHud.MessageType, string)>();
            if (messagesShown > all.Count) messagesShown = 0;
            if (messagesShown == all.Count) Console.WriteLine("messages: none");
            // messagesShown ends equal to the list size. For example, with 3 printed and 5 now
            // present, messages 3 and 4 print.
            for (; messagesShown < all.Count; messagesShown++)
                Console.WriteLine("message " + all[messagesShown].type + ": " + Flat(all[messagesShown].text));
            // The popup's header and text are printed flattened to one line, without localizing.
            if (UnifiedPopup.Current is PopupBase popup) Console.WriteLine("popup: " + Flat(popup.header) + " / " + Flat(popup.text));
            GameObject dialog = Commands.Active("Kit_confirm");
            if (dialog) Console.WriteLine("dialog: " + string.Join(" / ", dialog.GetComponentsInChildren<TMP_Text>().Select(t => Flat(t.text))));
        }

        private static void Inventory()
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            Console.WriteLine("player: at " + Player.m_localPlayer.transform.position);
            // Counts stacks, not items.
            Console.WriteLine("inventory: " + inventory.GetAllItems().Count + " stacks");
            foreach (ItemDrop.ItemData item in inventory.GetAllItemsInGridOrder()) Console.WriteLine("  " + item.m_gridPos + " " + Item(item));
            // Lists every active dropped item in the scene, not just those near the player.
            foreach (ItemDrop drop in ItemDrop.s_instances.Where(d => d && d.gameObject.activeInHierarchy))
                Console.WriteLine("dropped: " + Item(drop.m_itemData));
            // Skill values print with up to two decimals.
            foreach (var skill in Player.m_localPlayer.m_skills) Console.WriteLine("skill " + skill.Key + " +" + skill.Value.ToString("0.##"));
        }

        /// <summary>
        /// Durability is rounded up, so 12.1 prints 13. Custom data prints only its keys.
        /// </summary>
        private static string Item(ItemDrop.ItemData item) =>
            Prefab(item) + " \"" + Localization.instance.Localize(item.m_shared.m_name) + "\" x" + item.m_stack + " q" + item.m_quality
            + (item.m_shared.m_useDurability ? " durability " + Mathf.CeilToInt(item.m_durability) + "/" + item.GetMaxDurability() : "")
            + (item.m_customData.Count > 0 ? " data " + string.Join(",", item.m_customData.Keys) : "");

        /// <summary>
        /// Commands.Held matches on this same string: the drop prefab's name, or the shared name
        /// token when there is none.
        /// </summary>
        internal static string Prefab(ItemDrop.ItemData item) => item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;

        // The character's stored data: custom data and unique keys.
        private static void Data()
        {
            // Custom data and unique keys are merged and sorted ordinally. A key present in both
            // prints twice.
            foreach (var pair in Player.m_localPlayer.m_customData.Concat(Player.m_localPlayer.m_uniqueKeyValues).OrderBy(p => p.Key, StringComparer.Ordinal))
                Console.WriteLine("data " + pair.Key + " = " + pair.Value);
        }

        private static void Settings()
        {
            ConfigFile file = Commands.KindleConfig;
            // Prints only the file name, not its folder.
            Console.WriteLine("settings: " + System.IO.Path.GetFileName(file.ConfigFilePath));
            foreach (ConfigDefinition definition in file.Keys)
            {
                ConfigEntryBase entry = file[definition];
                string value = entry.GetSerializedValue();
                // Values longer than 60 characters are cut to 60 with their full length added; a
                // 200-character value prints its first 60 and "... (200 chars)".
                string line = definition + " = " + (value.Length > 60 ? value.Substring(0, 60) + "... (" + value.Length + " chars)" : value);
                // Scope and decision source appear only for entries the library holds metadata
                // for.
                if (CyribexConfig.TryGetMetadata(entry, out ConfigMetadata meta)) line += "  [" + meta.Scope + ", " + meta.Decision.Source + "]";
                // Hidden and read-only come from ConfigurationManagerAttributes tags, read the way
                // a config manager reads them. Their flags are nullable, so only explicit values
                // count.
                if (entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(t => t.Browsable == false)) line += " (hidden)";
                if (entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(t => t.ReadOnly == true)) line += " (read-only)";
                Console.WriteLine(line);
            }
        }

        private static void Tooltip(string name)
        {
            // A name that parses as an integer is taken as a row index, so an object whose name is
            // only digits cannot be looked up by name here.
            GameObject go = int.TryParse(name, out _) ? Commands.Row(name) : Commands.Find(name);
            KitTooltipData data = go.GetComponent<KitTooltipData>();
            // Shown as the game's tooltip shows it: localized at display.
            Console.WriteLine(data ? "tooltip: " + Flat(Localization.instance.Localize(data.Topic)) + " / " + Flat(Localization.instance.Localize(data.Text)) : "tooltip: none");
        }

        /// <summary>
        /// Checks direct children only, and uses activeSelf, so a child switched on under an
        /// inactive row still counts.
        /// </summary>
        private static bool Active(Transform row, string child) =>
            row.Cast<Transform>().Any(t => t && t.name == child && t.gameObject.activeSelf);

        /// <summary>One line: line breaks become " | ".</summary>
        internal static string Flat(string text) => (text ?? "").Replace("\r", "").Replace("\n", " | ");

        /// <summary>
        /// Each channel is clamped to 0..1 and written as two hex digits, and alpha is added only
        /// when below 1. For example, (1, 0.5, 0, 1) prints "#FF8000", since 0.5×255 = 127.5 rounds
        /// to 128 = 0x80.
        /// </summary>
        private static string Hex(Color c) =>
            "#" + string.Concat(new[] { c.r, c.g, c.b }.Select(v => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f).ToString("X2")))
                + (c.a < 1f ? Mathf.RoundToInt(c.a * 255f).ToString("X2") : "");
    }
}
