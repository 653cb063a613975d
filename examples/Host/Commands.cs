// The host: stands in for the player's input: typed commands from stdin become clicks, keys, pad buttons and world changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ZalraRia.Cyribex.Crucible;
using KindlePlugin = ZalraRia.Kindle.Runtime.Plugin;
using Button = UnityEngine.UI.Button;
using InputButton = UnityEngine.EventSystems.PointerEventData.InputButton;

namespace KindleHost
{
    /// <summary>
    /// Static state here (world, hovered, preview, stars) lasts for the whole run. Run sets world
    /// before any command, so every helper that reads Me or world works only on lines that Run
    /// hands to Do.
    /// </summary>
    public static class Commands
    {
        /// <summary>
        /// One simulated frame lasts Step seconds, which is 1/30 s, so "frames 30" moves the game
        /// on by one second.
        /// </summary>
        public const float Step = 1f / 30f;

        /// <summary>
        /// "help" prints this text exactly as written. Nothing checks it against the cases in Do,
        /// so the syntax shown here has to be kept in step with them by hand.
        /// </summary>
        private const string Help = @"commands (one a line; blank lines and # comments are skipped):
  frames N                  run N frames
  open STATION              walk to a station and use it (opens the inventory there)
  close                     close the inventory
  tab craft|upgrade|salvage press a crafting tab
  select N | middle N | right N   left / middle / right click list row N (0-based)
  hover N | hover cell X Y  put the pointer over list row N or inventory cell X,Y (gamepad: the cursor on the cell)
  click NAME [right]        click the active object named NAME
  wheel NAME up|down        turn the mouse wheel over the active object named NAME
  type TEXT | typein NAME TEXT    type into the focused text field / the field named NAME
  key KEY[+KEY...] [CMD]    hold those keys for one frame (Unity KeyCode names), or while CMD runs
  pad BUTTON | gamepad on|off     press a game button for one frame / gamepad is the input
  craft                     press the Craft button
  use NAME [alt] | hoverobj NAME  use an object (alt: with Alt) / print its hover text
  move X Y Z | goto NAME    move the player
  set Section.Key VALUE     set a Kindle setting as a config manager would
  server Section.Key VALUE  the server's synced value (seen on a remote client)
  language NAME | role solo|host|remote | cheats on|off
  target | map on|off | cursor free|locked
  wear ITEM DURABILITY | give ITEM N
  yes | no                  answer the open dialog
  mod salvage_tab|salvage_yaml | mod salvage_can|salvage_item|favourite ITEM
                            another mod resolves Kindle's capability (or stars ITEM as a favourites mod)
  import preview|apply      Crucible's import window: preview OpenKeep's import, then apply that preview
  edit FILE NEWTEXTFILE     Crucible's data-file editor: save NEWTEXTFILE's text as Kindle's file FILE
  show [list|recipe|buttons|tracker|hud|inventory|settings|data|tooltip NAME|N|all]
  help | quit";

        /// <summary>
        /// Run sets this, and it is read by Me and by the world-changing commands (language, role,
        /// cheats, give).
        /// </summary>
        private static World world;
        /// <summary>
        /// The object the simulated pointer last entered. Point compares against it to decide
        /// whether exit and enter events are due, and Data puts it into every event as
        /// pointerEnter.
        /// </summary>
        private static GameObject hovered;

        /// <summary>
        /// This reads through world, so it needs Run to have set world first.
        /// </summary>
        private static Player Me => world.LocalPlayer;
        /// <summary>
        /// Throwing here, instead of returning null, turns a command used with no inventory screen
        /// into the one-line error that Run prints.
        /// </summary>
        internal static InventoryGui Gui => InventoryGui.instance ? InventoryGui.instance : throw new InvalidOperationException("no inventory screen");

        /// <summary>
        /// Reads lines until the input ends or a command returns false. Each line is trimmed,
        /// skipped if blank or a comment, echoed with "&gt; " and passed to Do. An exception in one
        /// command is printed and the loop goes on, so one bad line does not end a script.
        /// </summary>
        public static void Run(TextReader input, World loaded, GameObject pluginHost)
        {
            world = loaded;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                // A "#" counts as a comment only at the start of the trimmed line. A "#" later on
                // is part of the command.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                // Do returns false only for quit, and that stops reading.
                try { if (!Do(line)) break; }
                catch (Exception e) { Console.WriteLine("error: " + (e is TargetInvocationException t ? t.InnerException : e).Message); }
            }
            // Quitting the game destroys the plug-ins (OnDestroy).
            UnityEngine.Object.Destroy(pluginHost);
            // One more frame runs after Destroy, because Unity carries out a destroy only at the
            // end of a frame. Without this frame the plug-ins' OnDestroy would never run.
            Engine.Frame(Step);
        }

        /// <summary>
        /// Returns true to keep reading and false to stop. Cases that break fall through to the
        /// shared one-frame step at the end. Cases that return directly (frames, hoverobj, target,
        /// show, help, unknown verbs) add no extra frame.
        /// </summary>
        private static bool Do(string line)
        {
            // The line is split only once. The verb is the first word, and rest keeps its inner
            // spaces, so names with spaces stay whole. The array a holds rest split into words for
            // positional arguments; "click Ok button right" gives verb "click", rest "Ok button
            // right" and a = ["Ok", "button", "right"].
            string[] split = line.Split(' ', 2);
            string verb = split[0].ToLowerInvariant(), rest = split.Length > 1 ? split[1].Trim() : "";
            string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A missing positional argument throws, so Run prints the message instead of the
            // command running with a default.
            string Arg(int i) => i < a.Length ? a[i] : throw new ArgumentException("missing argument; try help");
            switch (verb)
            {
                case "frames": Frames(int.Parse(Arg(0))); return true;
                case "open":
                    // The player is moved onto the station's own position before Interact is
                    // called with the player, and Interact's return value is printed.
                    var station = Find(rest).GetComponent<CraftingStation>() ?? throw new ArgumentException(rest + " is no station");
                    Me.transform.position = station.transform.position;
                    Say("open " + rest + ": " + station.Interact(Me, false, false));
                    break;
                case "close": Gui.Hide(); break;
                case "tab":
                    // The craft and upgrade tabs are read from the inventory screen's fields, and
                    // the salvage tab is found by object name. Any other word throws before
                    // anything is clicked.
                    Click(Arg(0) == "craft" ? Gui.m_tabCraft.gameObject : Arg(0) == "upgrade" ? Gui.m_tabUpgrade.gameObject
                        : Arg(0) == "salvage" ? Find("Kindle_SalvageTab") : throw new ArgumentException("tab craft|upgrade|salvage"), InputButton.Left);
                    break;
                case "select": Click(Row(Arg(0)), InputButton.Left); break;
                case "middle": Click(Row(Arg(0)), InputButton.Middle); break;
                case "right": Click(Row(Arg(0)), InputButton.Right); break;
                // With the gamepad active, "hover cell X Y" sets the grid's selected cell directly
                // and moves no pointer. The when-guard must stay on the first case: the unguarded
                // case below handles every other hover, and if the order were swapped it would
                // take both.
                case "hover" when Arg(0) == "cell" && ZInput.IsGamepadActive(): Gui.m_playerGrid.m_selected = new Vector2i(int.Parse(Arg(1)), int.Parse(Arg(2))); break;
                case "hover": Point(Arg(0) == "cell" ? Find("cell_" + Arg(1) + "_" + Arg(2)) : Row(Arg(0))); break;
                case "click":
                    // "right" picks the right button only as the last word after a space, so an
                    // object named just "right" still gets a left click. Cutting six characters
                    // removes " right".
                    bool right = rest.EndsWith(" right");
                    Click(Find(right ? rest.Substring(0, rest.Length - 6).Trim() : rest), right ? InputButton.Right : InputButton.Left);
                    break;
                case "wheel":
                    GameObject wheeled = Find(Arg(0));
                    Point(wheeled);
                    // The scroll event carries the middle button and a y scrollDelta of +1 for
                    // "up". Any other word gives -1. It goes straight to every IScrollHandler on
                    // that object and does not bubble up to its parents.
                    PointerEventData turn = Data(InputButton.Middle);
                    turn.scrollDelta = new Vector2(0f, Arg(1) == "up" ? 1f : -1f);
                    foreach (IScrollHandler handler in wheeled.GetComponents<IScrollHandler>()) handler.OnScroll(turn);
                    break;
                // This replaces the focused field's whole text at once and raises no per-character
                // input.
                case "type": Field(null).text = rest; break;
                case "typein":
                    TMP_InputField field = Field(Arg(0));
                    // Activating the field first gives it focus, as a click would, before its text
                    // is replaced.
                    field.ActivateInputField();
                    // The text is rest minus the first word. a[0] exists here because Arg(0) has
                    // already been checked. For example, "typein Amount 12" leaves "12".
                    field.text = rest.Substring(a[0].Length).Trim();
                    break;
                case "key":
                    // Key names match without regard to case, so "leftshift+a" works. An unknown
                    // name throws from Enum.Parse after the keys before it in the list have
                    // already been pressed.
                    foreach (string key in Arg(0).Split('+')) Input.Press(Enum.Parse<KeyCode>(key, true));
                    // With a trailing command, the keys stay pressed while that command runs
                    // through Do, including its own closing frame. The nested result decides
                    // whether the script goes on, so "key LeftShift quit" stops it.
                    if (a.Length > 1) return Do(rest.Substring(a[0].Length).Trim());
                    break;
                case "pad":
                    // Pressed for a frame, then released for one, so the next press is a new one.
                    ZInput.Press(Arg(0));
                    Frames(1);
                    break;
                case "gamepad": ZInput.s_gamepadActive = On(Arg(0)); break;
                case "craft": Click(Gui.m_craftButton.gameObject, InputButton.Left); break;
                case "use":
                    bool alt = rest.EndsWith(" alt");
                    string name = alt ? rest.Substring(0, rest.Length - 4).Trim() : rest;
                    // As with click, a trailing " alt" asks for the alternate use and its four
                    // characters are cut off. Call finds Interact(Humanoid, bool, bool) by
                    // reflection on any component of the object.
                    Say("use " + name + ": " + Call(Find(name), "Interact", Me, false, alt));
                    break;
                // The hover text is localized, as it would be on screen, and flattened to one
                // line. This only reads, so it returns before the shared frame.
                case "hoverobj": Say("hover " + rest + ": " + Show.Flat(Localization.instance.Localize((string)Call(Find(rest), "GetHoverText")))); return true;
                // Only the transform moves. Nothing walks or checks collisions on the way.
                case "move": Me.transform.position = new Vector3(float.Parse(Arg(0)), float.Parse(Arg(1)), float.Parse(Arg(2))); break;
                case "goto": Me.transform.position = Find(rest).transform.position; break;
                case "set":
                    // Entry splits rest into the longest matching setting name and the value. The
                    // value goes through the entry's own serializer, as a text-based config
                    // manager would send it, and the read-back shows what was stored after
                    // conversion.
                    var (entry, value) = Entry(rest);
                    entry.SetSerializedValue(value);
                    Say("set " + entry.Definition + " = " + entry.GetSerializedValue());
                    break;
                case "server":
                    // The value is recorded as the server's, then the synchronization event is
                    // raised for the plug-in's Guid, so listeners react as they would after a
                    // sync.
                    var (synced, serverValue) = Entry(rest);
                    CyribexConfig.SetServerValue(synced, serverValue);
                    SynchronizationManager.RaiseConfigurationSynchronized(false, KindlePlugin.Guid);
                    break;
                case "language": world.SetLanguage(rest); break;
                case "role": world.SetRole(World.Parse(Arg(0))); break;
                case "cheats": world.SetCheats(On(Arg(0))); break;
                case "target":
                    // The flag is set for exactly one frame and then cleared. Returning skips the
                    // shared frame, so the command costs one frame in all.
                    Me.m_targeted = true;
                    Frames(1);
                    Me.m_targeted = false;
                    return true;
                case "map": Minimap.s_open = On(Arg(0)); break;
                case "cursor":
                    // "free" means an unlocked, visible cursor. Any other word locks and hides it.
                    bool free = Arg(0) == "free";
                    ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
                    ZCursor.IsVisible = free;
                    break;
                case "wear":
                    // Held takes the first matching stack in grid order. The durability is written
                    // as given, with no clamp to the item's maximum.
                    ItemDrop.ItemData worn = Held(Arg(0));
                    worn.m_durability = float.Parse(Arg(1));
                    break;
                // The count defaults to 1 when it is left out.
                case "give": world.Give(Arg(0), a.Length > 1 ? int.Parse(a[1]) : 1); break;
                case "yes":
                // Both answers share one case, and the verb says which one was given.
                case "no": Answer(verb == "yes"); break;
                case "mod": Say("mod " + rest + ": " + Mod(Arg(0), a.Length > 1 ? a[1] : null)); break;
                case "import":
                    // The preview is kept in the static preview field between commands. "import
                    // apply" uses the latest preview and throws if none was made in this run.
                    ConversionRegistration import = CyribexConversion.Find("kindle.openkeep") ?? throw new InvalidOperationException("no import registered");
                    if (Arg(0) == "preview") Say((preview = import.Preview()).ToString());
                    else Say(import.Apply(preview ?? throw new InvalidOperationException("preview first"), new Dictionary<string, string>(), true).ToString());
                    break;
                case "edit":
                    // The file is looked up by the mod id and the file name. Its replacement text
                    // is read from a path on the host. The result is either "saved" or every
                    // refusal joined with "; ".
                    DataFileRegistration file = CyribexDataFiles.Find("com.cyribex.kindle", Arg(0)) ?? throw new ArgumentException("no data file " + Arg(0));
                    IReadOnlyList<string> errors = file.Edit(File.ReadAllText(Arg(1)));
                    Say("edit " + Arg(0) + ": " + (errors.Count == 0 ? "saved" : "refused: " + string.Join("; ", errors)));
                    break;
                // "show" only prints, so it returns before the shared frame.
                case "show": Show.Print(rest); return true;
                case "help": Console.WriteLine(Help); return true;
                case "quit": return false;
                // An unknown verb prints an error, takes no frame and keeps the script going.
                default: Say("error: unknown command '" + verb + "' (try help)"); return true;
            }
            // Every action takes a frame, so what a player would see next has settled.
            Frames(1);
            return true;
        }

        /// <summary>
        /// Matching uses Show.Prefab, so ITEM is the drop prefab's name or, when there is none, the
        /// shared name token.
        /// </summary>
        private static ItemDrop.ItemData Held(string prefab) =>
            Me.GetInventory().GetAllItemsInGridOrder().FirstOrDefault(i => Show.Prefab(i) == prefab) ?? throw new ArgumentException("no " + prefab + " in the inventory");

        /// <summary>
        /// Typed as object because the host only hands it back to Apply. It lives until the run
        /// ends.
        /// </summary>
        private static object preview;
        /// <summary>
        /// Starred item names for the favourites capability. The registered lambda returns this
        /// same set, so stars added later are seen without registering again.
        /// </summary>
        private static readonly HashSet<string> stars = new HashSet<string>();

        /// <summary>What another mod gets from Kindle's capabilities, resolved by id and contract 1.0 as any mod would.</summary>
        private static object Mod(string what, string item)
        {
            // Every lookup asks for contract 1.0. When TryResolve fails the command prints
            // "absent" instead of throwing, so a missing capability shows up as output.
            CapabilityRegistry capabilities = ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities;
            var v1 = new Version(1, 0);
            switch (what)
            {
                case "salvage_tab": return capabilities.TryResolve("cyribex.crafting.salvage_tab", v1, out Func<bool> tab) ? tab() : "absent";
                // The delegates take plain objects. The host passes the ItemData found by Held
                // and, for salvaging, the player as well.
                case "salvage_can": return capabilities.TryResolve("cyribex.crafting.salvage_can", v1, out Func<object, bool> can) ? can(Held(item)) : "absent";
                case "salvage_item": return capabilities.TryResolve("cyribex.crafting.salvage_item", v1, out Func<object, object, bool> salvage) ? salvage(Me, Held(item)) : "absent";
                case "salvage_yaml":
                    return capabilities.TryResolve("cyribex.crafting.salvage_yaml", v1, out Func<IReadOnlyDictionary<string, string>> files)
                        ? string.Join(", ", files().Select(f => f.Key + " (" + f.Value.Length + " chars)")) : "absent";
                case "favourite":
                    // A favourites mod (Meadworks Items' asterisk) offers its starred item names.
                    if (stars.Count == 0)
                        ZalraRia.Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata("host.items", "Items", v1, v1, v1, MultiplayerPolicy.SelectedClientMayUse, "host"))
                            .AddCapability("meadworks.items.favorites", v1, (Func<IReadOnlyCollection<string>>)(() => stars));
                    // Starring the same item twice leaves one entry, because stars is a set.
                    stars.Add(item ?? throw new ArgumentException("mod favourite ITEM"));
                    return "starred";
                default: throw new ArgumentException("mod salvage_tab|salvage_can ITEM|salvage_item ITEM|salvage_yaml|favourite ITEM");
            }
        }

        private static void Say(string text) => Console.WriteLine(text);

        /// <summary>
        /// Accepts exactly "on"/"true" or "off"/"false", case-sensitive. Anything else throws.
        /// </summary>
        private static bool On(string word) => word == "on" || word == "true" ? true
            : word == "off" || word == "false" ? false : throw new ArgumentException("on or off");

        private static void Frames(int count)
        {
            // Each call advances the game by Step seconds.
            for (int i = 0; i < count; i++) Engine.Frame(Step);
        }

        /// <summary>The first active object of that name (UI or world), or null.</summary>
        internal static GameObject Active(string name) =>
            Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);

        /// <summary>
        /// The throwing form of Active, for commands that cannot go on without the object.
        /// </summary>
        internal static GameObject Find(string name) => Active(name) ?? throw new ArgumentException("no active object named '" + name + "'");

        /// <summary>The recipe list's visible rows, top to bottom and left to right as drawn.</summary>
        internal static List<GameObject> Rows()
        {
            // A closed screen gives an empty list, so Row then reports "0 shown" instead of
            // failing on the screen.
            if (!InventoryGui.IsVisible()) return new List<GameObject>();
            // Only direct children of the list root that have a Button count as rows. They are
            // ordered by their top-left world corner, higher y first and then smaller x, both
            // rounded to whole units. For example, corners at y 300 and 300.4 count as one line,
            // ordered by x.
            return Gui.m_recipeListRoot.Cast<Transform>().Select(t => t.gameObject)
                .Where(g => g && g.activeInHierarchy && g.GetComponent<Button>())
                .OrderByDescending(g => Math.Round(Corner(g).y)).ThenBy(g => Math.Round(Corner(g).x)).ToList();
        }

        internal static GameObject Row(string index)
        {
            List<GameObject> rows = Rows();
            // The index is 0-based, and anything that is not a whole number throws in int.Parse.
            int i = int.Parse(index);
            return i >= 0 && i < rows.Count ? rows[i] : throw new ArgumentException("no row " + i + " (" + rows.Count + " shown)");
        }

        private static Vector3 Corner(GameObject go)
        {
            var corners = new Vector3[4];
            ((RectTransform)go.transform).GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order, so index 1 is the top-left corner.
            return corners[1];
        }

        /// <summary>
        /// Every synthetic event starts from the current simulated pointer position and names the
        /// hovered object as pointerEnter.
        /// </summary>
        private static PointerEventData Data(InputButton button) =>
            new PointerEventData(EventSystem.current) { button = button, position = ZInput.pointerPosition, pointerEnter = hovered };

        /// <summary>Moves the pointer to the object's centre: exit for the one it leaves, enter for this one.</summary>
        private static void Point(GameObject go)
        {
            // Only UI objects move the pointer, to the midpoint of the bottom-left and top-right
            // corners. A world object leaves the position unchanged but still becomes the hovered
            // object.
            if (go.transform is RectTransform rect)
            {
                var corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                ZInput.pointerPosition = (corners[0] + corners[2]) / 2f;
            }
            // Pointing at the object already hovered sends no events, so hovering twice does not
            // repeat enter.
            if (go == hovered) return;
            // The Unity null check skips the exit event when the previous object has been
            // destroyed.
            if (hovered)
                foreach (IPointerExitHandler handler in hovered.GetComponents<IPointerExitHandler>()) handler.OnPointerExit(Data(InputButton.Left));
            // hovered is updated before the enter handlers run, so the events Data builds already
            // carry the new object.
            hovered = go;
            foreach (IPointerEnterHandler handler in go.GetComponents<IPointerEnterHandler>()) handler.OnPointerEnter(Data(InputButton.Left));
        }

        /// <summary>A left click invokes a usable Button (or, without one, the click handlers); right and middle go to the click handlers.</summary>
        private static void Click(GameObject go, InputButton button)
        {
            // When the pointer cannot reach the object, it gets no events at all, not even a
            // hover.
            if (!Hit(go)) { Say("click " + go.name + ": the pointer does not reach it"); return; }
            Point(go);
            var clickable = go.GetComponent<Button>();
            if (button == InputButton.Left && clickable)
            {
                // A disabled or non-interactable Button swallows the left click: its click
                // handlers are not called either.
                if (clickable.IsActive() && clickable.IsInteractable()) clickable.onClick.Invoke();
                else Say("click " + go.name + ": not usable");
                return;
            }
            // Handlers are called only on this object. Nothing bubbles up to parents the way the
            // event system would pass it.
            foreach (IPointerClickHandler handler in go.GetComponents<IPointerClickHandler>()) handler.OnPointerClick(Data(button));
        }

        /// <summary>The pointer reaches an object whose own graphics take raycasts (or that has none).</summary>
        internal static bool Hit(GameObject go)
        {
            Graphic[] graphics = go.GetComponents<Graphic>();
            // An object with no Graphic counts as reachable. When it has several, one raycast
            // target is enough.
            return graphics.Length == 0 || graphics.Any(g => g.raycastTarget);
        }

        private static TMP_InputField Field(string name)
        {
            if (name != null) return Find(name).GetComponent<TMP_InputField>() ?? throw new ArgumentException(name + " is no text field");
            // With no name given, this returns the first focused field among active objects, since
            // FindObjectsOfType skips inactive ones.
            return UnityEngine.Object.FindObjectsOfType<TMP_InputField>().FirstOrDefault(f => f.isFocused)
                   ?? throw new InvalidOperationException("no text field has focus");
        }

        private static object Call(GameObject go, string method, params object[] arguments)
        {
            // The signature is built from the arguments' runtime types, except that a Player is
            // looked up as Humanoid so Interact(Humanoid, bool, bool) matches. Arguments must not
            // be null, because GetType is called on each.
            Type[] types = arguments.Select(x => x is Player ? typeof(Humanoid) : x.GetType()).ToArray();
            foreach (Component c in go.GetComponents<Component>())
            {
                // Takes the first component, in component order, that has a public method with
                // exactly this signature.
                MethodInfo info = c.GetType().GetMethod(method, types);
                // Exceptions thrown inside arrive wrapped in TargetInvocationException, which Run
                // unwraps for its message.
                if (info != null) return info.Invoke(c, arguments);
            }
            throw new ArgumentException(go.name + " has no " + method);
        }

        private static void Answer(bool yes)
        {
            // A confirm dialog found by name comes before the game's popup. Its children named
            // "yes" and "no" get an ordinary left click, with reach and usability checks.
            GameObject dialog = Active("Kit_confirm");
            if (dialog) { Click(dialog.transform.Find(yes ? "yes" : "no").gameObject, InputButton.Left); return; }
            // The game's yes/no popup is answered by calling its callback directly. A missing
            // callback does nothing.
            if (UnifiedPopup.Current is YesNoPopup popup) { (yes ? popup.yesCallback : popup.noCallback)?.Invoke(); return; }
            throw new InvalidOperationException("no dialog is open");
        }

        /// <summary>
        /// Finds the loaded plug-in by Guid through BepInEx's chainloader. A missing or destroyed
        /// instance throws.
        /// </summary>
        internal static ConfigFile KindleConfig =>
            Chainloader.PluginInfos.TryGetValue(KindlePlugin.Guid, out var info) && info.Instance ? info.Instance.Config
                : throw new InvalidOperationException("Kindle is not loaded");

        /// <summary>The longest "Section.Key" the text starts with (names hold spaces), and the value after it.</summary>
        private static (ConfigEntryBase, string) Entry(string text)
        {
            ConfigFile file = KindleConfig;
            // Setting names may hold spaces, so every key that starts the text and is followed by
            // a space, or is the whole text, is a candidate, and the longest one wins. With "A.B"
            // and "A.B C", the text "A.B C 5" picks "A.B C" with value "5".
            ConfigDefinition best = file.Keys.Where(d => text == d.ToString() || text.StartsWith(d + " "))
                .OrderByDescending(d => d.ToString().Length).FirstOrDefault()
                ?? throw new ArgumentException("no Kindle setting at the start of '" + text + "'");
            // With nothing after the key, the value is an empty string.
            return (file[best], text.Substring(best.ToString().Length).Trim());
        }
    }
}
