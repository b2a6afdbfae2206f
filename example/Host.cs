// The example's host: it does here what the loader and the game do in the real thing. It loads the
// plug-ins before the world exists, builds the stand-in game's world from a world file, runs
// frames, feeds keys, clicks and pointer moves to the inventory screen from text commands, and
// draws that screen as indented text. Program runs it from the command line; the tests call it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example {
    public sealed class Host {
        /// <summary>
        /// The key looked up in Chainloader.PluginInfos and the base name of the config file
        /// guessed before loading: "craftsearch" gives "craftsearch.cfg" in the config folder until
        /// Load reads the plug-in's own path.
        /// </summary>
        private const string SearchPluginGuid = "craftsearch";
        /// <summary>
        /// The game time each "frames" step passes to RunFrame, so "frames 60" advances one second.
        /// </summary>
        private const float FrameTime = 1f / 60f;
        /// <summary>
        /// The game time each "wait" step passes, so "wait 1" runs 20 frames of 0.05 s each.
        /// </summary>
        private const float WaitStep = 0.05f;

        // The characters a common UI font holds: printable ASCII, Latin-1 and a few symbols the bar
        // uses. It lacks ⛨ and ⚒ on purpose, so the bar's glyph fallback is taken for real.
        private static readonly string FontCharacters = BuildFontCharacters();

        /// <summary>
        /// Looked up once by reflection because the field is non-public; FindRecipeEntry reads it
        /// on the current screen to reach the recipe list.
        /// </summary>
        private static readonly FieldInfo RecipeListRootField =
            typeof(InventoryGui).GetField("m_recipeListRoot", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Absolute and set once; Load points Paths.ConfigPath at it so the plug-ins' settings
        /// files are made there.
        /// </summary>
        private readonly string configFolder;
        /// <summary>
        /// The object the last "hover" entered, kept so the next hover can send it a pointer exit
        /// first; Load clears it, since its object belongs to the old scene.
        /// </summary>
        private GameObject hovered;
        /// <summary>
        /// Starts as the guessed path and is replaced in Load by the path the search plug-in's
        /// Config really uses; the "config" command reads it.
        /// </summary>
        private string configFile;

        /// <summary>
        /// A null or blank folder is refused; a relative one is resolved against the working
        /// directory now, so a later directory change does not move it.
        /// </summary>
        public Host(string configFolder) {
            if (string.IsNullOrWhiteSpace(configFolder)) {
                throw new ArgumentException("A config folder is needed.", nameof(configFolder));
            }

            this.configFolder = Path.GetFullPath(configFolder);
            this.configFile = Path.Combine(this.configFolder, SearchPluginGuid + ".cfg");
        }

        /// <summary>The local player built from the world file (null once removed).</summary>
        public Player Player { get; private set; }

        /// <summary>The chest built from the world file, or null when the world has none.</summary>
        public Container Chest { get; private set; }

        /// <summary>The game's inventory screen (InventoryGui.instance).</summary>
        public InventoryGui Gui => InventoryGui.instance;

        /// <summary>Path of the CraftSearch plug-in's .cfg file.</summary>
        public string ConfigFile => this.configFile;

        /// <summary>
        /// Starts from an empty scene, loads both plug-ins as the loader would, then builds the
        /// world of the file the way the game does, the inventory screen last, and runs one frame.
        /// </summary>
        public void Load(string worldFile) {
            // The whole file is parsed and checked before the scene is reset, so a bad line throws
            // InvalidDataException naming file and line while the previous scene is still
            // untouched.
            World world = World.Read(worldFile);

            // 1) A clean engine, loader and UI.
            EngineLoop.Reset();
            // Cleared so that TryGetValue below and the "set" and "unload" commands cannot find a
            // plug-in instance from an earlier Load.
            Chainloader.PluginInfos.Clear();
            // Set before the plug-ins load, since their settings files are created under the
            // config path while they load.
            Paths.ConfigPath = this.configFolder;
            // The host's own references to the old scene are dropped along with it.
            this.hovered = null;
            this.Player = null;
            this.Chest = null;
            // Made first so that EventSystem.current exists for the PointerEventData that Hover
            // builds.
            new GameObject("EventSystem", typeof(EventSystem));
            // Every TMP text that names no font falls back to this one, which holds only
            // FontCharacters.
            TMP_Settings.defaultFontAsset = new TMP_FontAsset(FontCharacters) { name = "UI font" };

            // 2) The loader loads the plug-ins before the game builds its world.
            foreach (string plugin in new[] { "CraftSearch.dll", "ExtraItems.dll" }) {
                // Loaded from the program's own folder in this order, CraftSearch first; a missing
                // file throws and stops the load.
                Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, plugin)));
            }
            // Only when the search plug-in registered and its component is alive; otherwise
            // configFile keeps the path made in the constructor.
            if (Chainloader.PluginInfos.TryGetValue(SearchPluginGuid, out PluginInfo search) && search.Instance) {
                this.configFile = search.Instance.Config.ConfigFilePath;
            }

            // 3) The game's world.
            Localization.instance = new Localization(world.Language);
            foreach (World.Item item in world.Items) {
                // Tokens keep their leading "$" in the world file, which Read requires, but the
                // dictionary key has none: "$x" registers "x" and "x_description"; TrimStart
                // strips every leading "$", not only one.
                string key = item.Token.TrimStart('$');
                Localization.instance.AddWord(key, item.ShownName);
                Localization.instance.AddWord(key + "_description", item.Description);
            }

            // One prefab per item line, in file order; the shared data get the token, not the
            // shown name, so what the screen shows comes through Localization.
            var prefabs = new List<GameObject>();
            foreach (World.Item item in world.Items) {
                var prefab = new GameObject(item.Prefab);
                ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = item.Token;
                // Name token plus "_description", which is the second word registered for the same
                // item above, so the description localizes too.
                shared.m_description = item.Token + "_description";
                shared.m_itemType = item.Type;
                shared.m_maxStackSize = item.MaxStack;
                shared.m_weight = item.Weight;
                prefabs.Add(prefab);
            }

            // Awake registers the game's items when the object turns active; the second plug-in's
            // postfix on it adds its own.
            var database = new GameObject("ObjectDB");
            // Kept inactive while the component is added and m_items is filled, so Awake runs only
            // at SetActive(true) and sees the full list.
            database.SetActive(false);
            ObjectDB objectDB = database.AddComponent<ObjectDB>();
            objectDB.m_items.AddRange(prefabs);
            database.SetActive(true);

            // Built only once ObjectDB is active, because ItemOf finds prefabs through
            // ObjectDB.instance; an unknown product or resource throws with the recipe's file and
            // line.
            foreach (World.RecipeLine line in world.Recipes) {
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + line.Product;
                recipe.m_item = ItemOf(line.Product, line.Where);
                recipe.m_amount = line.Amount;
                var resources = new List<Piece.Requirement>();
                foreach ((string prefab, int count) in line.Resources) {
                    // The per-level amount is the same count as the base amount: "Wood:4" makes a
                    // requirement of 4 with 4 more per level.
                    resources.Add(new Piece.Requirement { m_resItem = ItemOf(prefab, line.Where), m_amount = count, m_amountPerLevel = count });
                }
                recipe.m_resources = resources.ToArray();
                ObjectDB.instance.m_recipes.Add(recipe);
            }

            // Made after the item database for the same reason as the recipes; each player line
            // adds its count through Inventory.AddItem.
            this.Player = new GameObject("Player").AddComponent<Player>();
            foreach (World.Stack stack in world.PlayerItems) {
                this.Player.GetInventory().AddItem(ItemOf(stack.Prefab, stack.Where).gameObject, stack.Count);
            }

            // Read only accepts store lines after a chest line, so without a chest Stored is
            // always empty and nothing is lost by skipping this block.
            if (world.Chest != null) {
                this.Chest = new GameObject(world.Chest.Name).AddComponent<Container>();
                this.Chest.m_name = world.Chest.Name;
                // The chest's inventory is sized width by height from the chest line and named
                // after the chest.
                this.Chest.m_inventory = new Inventory(world.Chest.Name, world.Chest.Width, world.Chest.Height);
                foreach (World.Stack stack in world.Stored) {
                    this.Chest.m_inventory.AddItem(ItemOf(stack.Prefab, stack.Where).gameObject, stack.Count);
                }
            }

            // Last the inventory screen, which the plug-in's patch gives its bar.
            new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
            // One frame so that everything just made has been through a frame before the first
            // command runs.
            EngineLoop.RunFrame();
        }

        /// <summary>Runs one command line and returns what it prints (empty when nothing).</summary>
        public string Run(string command) {
            // Only line endings are stripped from line, because "type" takes its text from it and
            // needs the inner and trailing spaces; blank lines and "#" lines print nothing, so
            // scripts can hold comments.
            string line = (command ?? string.Empty).TrimEnd('\r', '\n');
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) {
                return string.Empty;
            }

            // The verb is the first word, lower-cased, so "OPEN chest" works like "open chest";
            // rest is everything after the first whitespace, trimmed: "press  ctrl+f " gives
            // "press" and "ctrl+f".
            int split = IndexOfWhitespace(trimmed);
            string verb = (split < 0 ? trimmed : trimmed.Substring(0, split)).ToLowerInvariant();
            string rest = split < 0 ? string.Empty : trimmed.Substring(split + 1).Trim();
            switch (verb) {
                case "open":
                    return this.Open(rest);
                case "close":
                    return this.Close();
                case "focus":
                    return this.Focus(rest);
                case "type":
                    // Gets the raw line, not rest, because rest is trimmed and would lose the
                    // spaces that are meant to be typed.
                    return this.Type(TypedText(line));
                case "press":
                    return this.Press(rest);
                case "hold":
                    return this.SetKeys(rest, true);
                case "release":
                    return this.SetKeys(rest, false);
                case "click":
                    return this.Click(rest);
                case "select":
                    return this.Select(rest);
                case "hover":
                    return this.Hover(rest);
                case "frames":
                    return this.Frames(rest);
                case "wait":
                    return this.Wait(rest);
                case "set":
                    return this.Set(rest);
                case "language":
                    return this.Language(rest);
                case "remove":
                    return this.Remove(rest);
                case "unload":
                    return this.Unload();
                case "config":
                    // Prints the file with its trailing whitespace trimmed, or the path it looked
                    // for when the file does not exist.
                    return File.Exists(this.configFile) ? File.ReadAllText(this.configFile).TrimEnd() : "no config file " + this.configFile;
                case "screen":
                    // With no argument the whole screen is drawn; with one, only the first part
                    // that argument names.
                    return rest.Length == 0 ? this.Screen() : ScreenPart(rest);
                default:
                    return "unknown command: " + trimmed;
            }
        }

        /// <summary>
        /// The inventory screen as indented text: each active, drawn object under the screen's own
        /// object with its text, input field, button state and non-white colour.
        /// </summary>
        public string Screen() {
            // "(inventory closed)" is printed when there is no screen, no "Root" child, or an
            // inactive Root; the screen's own tree is still drawn under that line whenever the
            // screen object is active, so its other children show either way.
            InventoryGui gui = InventoryGui.instance;
            var text = new StringBuilder();
            Transform screenRoot = gui ? gui.transform.Find("Root") : null;
            if (!gui || !screenRoot || !screenRoot.gameObject.activeInHierarchy) {
                text.AppendLine("(inventory closed)");
            }
            if (gui && gui.gameObject.activeInHierarchy) {
                Draw(gui.gameObject, 0, text);
            }
            // TrimEnd drops the final line break; with no screen the result is just "(inventory
            // closed)".
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// One part of the screen, to keep a long story short: the first drawn object whose name
        /// is the text, or whose path ends with it, with all it holds; its full path is its name.
        /// </summary>
        private static string ScreenPart(string what) {
            InventoryGui gui = InventoryGui.instance;
            if (!gui || !gui.gameObject.activeInHierarchy) {
                return "(inventory closed)";
            }

            Transform screenRoot = gui.transform.Find("Root");
            string closed = screenRoot && screenRoot.gameObject.activeInHierarchy ? string.Empty : "(inventory closed)" + Environment.NewLine;
            // The whole tree is searched exactly first and only then ignoring case, so an exact
            // match late in the tree beats a case-only match early in it.
            foreach (StringComparison comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase }) {
                (GameObject found, string path) = FindDrawn(gui.gameObject, gui.gameObject.name, what, comparison);
                if (found) {
                    var text = new StringBuilder();
                    // The full path replaces the name on the top line only; everything under it is
                    // printed by its own name.
                    Draw(found, 0, text, path);
                    return closed + text.ToString().TrimEnd();
                }
            }
            return closed + "nothing named " + what + " is shown";
        }

        private static (GameObject, string) FindDrawn(GameObject gameObject, string path, string what, StringComparison comparison) {
            // An object that is inactive itself or hidden by its own CanvasGroup is skipped
            // together with its children, the same rule Draw uses, so only drawn objects can be
            // found; activeSelf is enough because the parents were checked on the way down.
            if (!gameObject.activeSelf || HiddenByGroup(gameObject)) {
                return (null, null);
            }
            // Matches the name, the whole path, or a path ending that starts right after a "/":
            // "Root/Craft" finds "InventoryGui/Root/Craft", but "oot/Craft" does not.
            if (gameObject.name.Equals(what, comparison) || path.Equals(what, comparison) || path.EndsWith("/" + what, comparison)) {
                return (gameObject, path);
            }
            // Depth-first in sibling order, so the first match in drawing order is returned.
            for (int index = 0; index < gameObject.transform.childCount; index++) {
                GameObject child = gameObject.transform.GetChild(index).gameObject;
                (GameObject found, string foundPath) = FindDrawn(child, path + "/" + child.name, what, comparison);
                if (found) {
                    return (found, foundPath);
                }
            }
            return (null, null);
        }

        private static void Draw(GameObject gameObject, int depth, StringBuilder text, string shownName = null) {
            if (!gameObject.activeSelf || HiddenByGroup(gameObject)) {
                return;
            }

            // Two spaces of indent per level below the starting object.
            text.Append(' ', depth * 2).Append(shownName ?? gameObject.name);
            TMP_Text label = gameObject.GetComponent<TMP_Text>();
            // Empty labels are left out, and line breaks are escaped so every object stays on a
            // single output line.
            if (label && label.text.Length > 0) {
                text.Append(" \"").Append(Escape(label.text)).Append('"');
            }
            TMP_InputField input = gameObject.GetComponent<TMP_InputField>();
            if (input) {
                text.Append(" [input \"").Append(Escape(input.text)).Append("\"]");
                if (input.isFocused) {
                    text.Append(" focused");
                }
            }
            Button button = gameObject.GetComponent<Button>();
            if (button) {
                text.Append(" [button]");
            }
            // A button that is disabled or not interactable, and an input field that is not
            // interactable, both get the same marker.
            if ((button && !Clickable(button)) || (input && !input.IsInteractable())) {
                text.Append(" [disabled]");
            }
            // Only Image and TMP_Text colours are printed, and only when not opaque white after
            // rounding to bytes: red prints "#FF0000FF", and white with alpha 0 prints
            // "#FFFFFF00".
            foreach (Graphic graphic in gameObject.GetComponents<Graphic>()) {
                if ((graphic is Image || graphic is TMP_Text) && !IsWhite(graphic.color)) {
                    text.Append(" #").Append(Hex(graphic.color));
                }
            }
            text.AppendLine();

            // Children in sibling order, one level deeper; each call checks its own activity and
            // CanvasGroup.
            for (int index = 0; index < gameObject.transform.childCount; index++) {
                Draw(gameObject.transform.GetChild(index).gameObject, depth + 1, text);
            }
        }

        // An enabled CanvasGroup with alpha 0 on the object hides it and all under it.
        private static bool HiddenByGroup(GameObject gameObject) {
            // Only the object's own groups are read; a group on a parent still hides its children
            // because every recursive walker stops at the parent.
            foreach (CanvasGroup group in gameObject.GetComponents<CanvasGroup>()) {
                // A disabled group is ignored, and any alpha above zero, however small, does not
                // hide.
                if (group.enabled && group.alpha <= 0f) {
                    return true;
                }
            }
            return false;
        }

        private static bool IsWhite(Color color) {
            // Compared as Color32, so a colour within rounding of white counts as white: a channel
            // of 0.999 rounds to 255.
            Color32 value = color;
            return value.r == 255 && value.g == 255 && value.b == 255 && value.a == 255;
        }

        private static string Hex(Color color) {
            Color32 value = color;
            // Red, green, blue and alpha, each as two upper-case hex digits.
            return value.r.ToString("X2") + value.g.ToString("X2") + value.b.ToString("X2") + value.a.ToString("X2");
        }

        /// <summary>
        /// Only CR and LF are escaped; quotes inside the text are printed as they are.
        /// </summary>
        private static string Escape(string text) => text.Replace("\r", "\\r").Replace("\n", "\\n");

        // --- commands ---

        private string Open(string what) {
            // RequireGui throws when no world was loaded; the answers below cover a bad argument
            // or a missing chest.
            InventoryGui gui = this.RequireGui();
            if (what.Length == 0) {
                // No argument opens the screen with no container.
                gui.Show(null);
            } else if (what.Equals("chest", StringComparison.OrdinalIgnoreCase)) {
                if (!this.Chest) {
                    return "the world has no chest";
                }
                gui.Show(this.Chest);
            } else {
                return "usage: open | open chest";
            }
            // Runs only after a successful Show, so a usage message or a missing chest passes no
            // time.
            EngineLoop.RunFrame();
            return string.Empty;
        }

        private string Close() {
            // Hide, then one frame so the screen's reaction to closing has happened before the
            // next command.
            this.RequireGui().Hide();
            EngineLoop.RunFrame();
            return string.Empty;
        }

        private string Focus(string what) {
            InventoryGui gui = this.RequireGui();
            TMP_InputField field;
            // Each word names an input field; "quantity" is narrowed to a field under an object
            // named "SearchBarPlusCraftControls", so a field of the same name anywhere else is not
            // taken.
            switch (what.ToLowerInvariant()) {
                case "craft":
                    field = FindField(gui.gameObject, "SearchBarPlus", null);
                    break;
                case "chest":
                    field = FindField(gui.gameObject, "ChestSearch", null);
                    break;
                case "quantity":
                    field = FindField(gui.gameObject, "Quantity", "SearchBarPlusCraftControls");
                    break;
                default:
                    return "usage: focus craft|chest|quantity";
            }

            string result = string.Empty;
            // A field not found at all, one found but inactive or not interactable, and one that
            // can take focus give three distinct answers; the frame runs in every case.
            if (!field) {
                result = "no " + what + " field";
            } else if (!field.isActiveAndEnabled || !field.IsInteractable()) {
                result = "the " + what + " field is not shown";
            } else {
                field.ActivateInputField();
            }
            EngineLoop.RunFrame();
            return result;
        }

        private static TMP_InputField FindField(GameObject screen, string name, string ancestor) {
            // Inactive fields are included, so a hidden field is reported as "not shown" instead
            // of "no … field"; the first match in component order wins.
            foreach (TMP_InputField field in screen.GetComponentsInChildren<TMP_InputField>(true)) {
                if (field.gameObject.name == name && (ancestor == null || HasAncestor(field.transform, ancestor))) {
                    return field;
                }
            }
            return null;
        }

        private static bool HasAncestor(Transform transform, string name) {
            // Starts at the parent, so the object's own name never counts, and climbs to the top
            // of the hierarchy.
            for (Transform current = transform.parent; current; current = current.parent) {
                if (current.name == name) {
                    return true;
                }
            }
            return false;
        }

        // One frame per character, its key held for that frame when it has one; a key typed twice
        // in a row is let go for a frame in between, so the second press is a key-down again.
        private string Type(string text) {
            // "type" with no text, or with only one separating space after it, gives the usage
            // line.
            if (text.Length == 0) {
                return "usage: type <text>";
            }

            // None at the start means the first character never gets the gap frame; characters
            // with no key (space, punctuation) neither get one nor cause one: "aab" runs four
            // frames, a, gap, a, b, and "aA" also gets a gap because both map to the A key.
            KeyCode previous = KeyCode.None;
            foreach (char character in text) {
                KeyCode key = KeyOfCharacter(character);
                if (key != KeyCode.None && key == previous) {
                    EngineLoop.RunFrame();
                }
                if (key != KeyCode.None) {
                    Input.SetKey(key, true);
                }
                // The typed character is this frame's inputString, whether or not it has a key.
                Input.inputString = character.ToString();
                EngineLoop.RunFrame();
                if (key != KeyCode.None) {
                    Input.SetKey(key, false);
                }
                previous = key;
            }
            return string.Empty;
        }

        private static KeyCode KeyOfCharacter(char character) {
            // Both cases map to the same letter key, since KeyCode has no separate upper-case
            // keys.
            if (character >= 'a' && character <= 'z') {
                return KeyCode.A + (character - 'a');
            }
            if (character >= 'A' && character <= 'Z') {
                return KeyCode.A + (character - 'A');
            }
            if (character >= '0' && character <= '9') {
                // Digits map to the top-row keys Alpha0 to Alpha9, not the keypad.
                return KeyCode.Alpha0 + (character - '0');
            }
            // Space, punctuation and letters outside ASCII have no key, so Type sends them through
            // inputString alone.
            return KeyCode.None;
        }

        private string Press(string combo) {
            if (!TryParseKeys(combo, out List<KeyCode> keys, out string problem)) {
                return problem;
            }

            // All keys go down in one frame and all come up in the next, so "ctrl+f" is seen as
            // LeftControl and F held together, then both released.
            foreach (KeyCode key in keys) {
                Input.SetKey(key, true);
            }
            EngineLoop.RunFrame();
            foreach (KeyCode key in keys) {
                Input.SetKey(key, false);
            }
            EngineLoop.RunFrame();
            return string.Empty;
        }

        /// <summary>
        /// Unlike press, hold and release change the keys once and leave them that way, so a key
        /// held here stays down across later commands until released.
        /// </summary>
        private string SetKeys(string combo, bool held) {
            if (!TryParseKeys(combo, out List<KeyCode> keys, out string problem)) {
                return problem;
            }

            foreach (KeyCode key in keys) {
                Input.SetKey(key, held);
            }
            EngineLoop.RunFrame();
            return string.Empty;
        }

        private static bool TryParseKeys(string combo, out List<KeyCode> keys, out string problem) {
            keys = new List<KeyCode>();
            problem = null;
            if (combo.Length == 0) {
                problem = "usage: press|hold|release <key>[+<key>...]";
                return false;
            }

            // Parts are split on "+" and trimmed; one unknown part fails the whole combo before
            // any key is touched, and "ctrl++" fails on its empty part.
            foreach (string part in combo.Split('+')) {
                if (!TryParseKey(part.Trim(), out KeyCode key)) {
                    problem = "unknown key: " + part.Trim();
                    return false;
                }
                keys.Add(key);
            }
            return true;
        }

        private static bool TryParseKey(string name, out KeyCode key) {
            key = KeyCode.None;
            // The modifier words map to the left-hand keys.
            switch (name.ToLowerInvariant()) {
                case "": return false;
                case "ctrl":
                case "control": key = KeyCode.LeftControl; return true;
                case "shift": key = KeyCode.LeftShift; return true;
                case "alt": key = KeyCode.LeftAlt; return true;
                case "enter":
                case "return": key = KeyCode.Return; return true;
                case "esc": key = KeyCode.Escape; return true;
            }
            // A single letter or digit goes through KeyOfCharacter; a letter outside ASCII such as
            // "é" passes IsLetterOrDigit but has no key, so it is refused.
            if (name.Length == 1 && char.IsLetterOrDigit(name[0])) {
                key = KeyOfCharacter(name[0]);
                return key != KeyCode.None;
            }
            // Any other KeyCode name, in any case, is accepted, such as "tab" or "F5"; the digit
            // check refuses numeric text like "13", which Enum.TryParse would otherwise read as a
            // raw value.
            return Enum.TryParse(name, true, out key) && Enum.IsDefined(typeof(KeyCode), key) && !char.IsDigit(name[0]);
        }

        private string Click(string what) {
            if (what.Length == 0) {
                return "usage: click <name|path|label|tooltip>";
            }

            // The frame runs whether or not the button was found or could be pressed.
            Button button = this.FindButton(what);
            string result = button ? Press(button, what) : "no button " + what;
            EngineLoop.RunFrame();
            return result;
        }

        private string Select(string recipe) {
            if (recipe.Length == 0) {
                return "usage: select <recipe>";
            }

            // Recipes are found by their entry's label in the list, not by their name on the
            // screen tree.
            Button entry = this.FindRecipeEntry(recipe);
            string result = entry ? Press(entry, recipe) : "no recipe " + recipe;
            EngineLoop.RunFrame();
            return result;
        }

        /// <summary>
        /// Calls onClick directly, with no pointer events; a button that is not Clickable is
        /// refused with a message and nothing is invoked.
        /// </summary>
        private static string Press(Button button, string what) {
            if (!Clickable(button)) {
                return what + " is not interactable";
            }
            button.onClick.Invoke();
            return string.Empty;
        }

        /// <summary>
        /// Both the component's enabled flag and IsInteractable must hold.
        /// </summary>
        private static bool Clickable(Button button) => button.enabled && button.IsInteractable();

        // Pointer exit to the object left, then pointer enter to the new one, each sent only to the
        // handlers that are active and enabled, as Unity's event system does.
        private string Hover(string what) {
            if (what.Length == 0) {
                return "usage: hover <name|path|label|tooltip> | hover none";
            }

            // "none" leaves target null, so only the exit is sent; an unknown button also leaves
            // target null and reports it, so the object currently hovered is still exited.
            GameObject target = null;
            string result = string.Empty;
            if (!what.Equals("none", StringComparison.OrdinalIgnoreCase)) {
                Button button = this.FindButton(what);
                if (button) {
                    target = button.gameObject;
                } else {
                    result = "no button " + what;
                }
            }

            // Hovering the object already hovered sends neither an exit nor an enter.
            if (this.hovered && !ReferenceEquals(this.hovered, target)) {
                var data = new PointerEventData(EventSystem.current) { pointerEnter = this.hovered };
                foreach (IPointerExitHandler handler in Handlers<IPointerExitHandler>(this.hovered)) {
                    handler.OnPointerExit(data);
                }
            }
            if (target && !ReferenceEquals(this.hovered, target)) {
                var data = new PointerEventData(EventSystem.current) { pointerEnter = target };
                foreach (IPointerEnterHandler handler in Handlers<IPointerEnterHandler>(target)) {
                    handler.OnPointerEnter(data);
                }
            }
            this.hovered = target;
            EngineLoop.RunFrame();
            return result;
        }

        // Collected before any is called, so a handler that enables another does not add it.
        private static List<T> Handlers<T>(GameObject gameObject) {
            var handlers = new List<T>();
            foreach (T handler in gameObject.GetComponents<T>()) {
                // Only components that are Behaviours and active and enabled are taken; handlers
                // of any other kind are skipped.
                if (handler is Behaviour behaviour && behaviour.isActiveAndEnabled) {
                    handlers.Add(handler);
                }
            }
            return handlers;
        }

        private string Frames(string count) {
            // Only a whole non-negative count is accepted; "frames 0" runs nothing.
            if (!int.TryParse(count, NumberStyles.Integer, CultureInfo.InvariantCulture, out int frames) || frames < 0) {
                return "usage: frames <count>";
            }

            for (int frame = 0; frame < frames; frame++) {
                EngineLoop.RunFrame(FrameTime);
            }
            return string.Empty;
        }

        private string Wait(string seconds) {
            if (!double.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out double time) || time < 0) {
                return "usage: wait <seconds>";
            }

            // The small epsilon keeps a quotient that floating-point error puts a hair above a
            // whole number from costing an extra frame; "wait 0.12" gives 2.4, so 3 frames and
            // 0.15 s, and "wait 0" runs none.
            int frames = (int)Math.Ceiling(time / WaitStep - 1e-6);
            for (int frame = 0; frame < frames; frame++) {
                EngineLoop.RunFrame(WaitStep);
            }
            return string.Empty;
        }

        private string Set(string arguments) {
            int split = IndexOfWhitespace(arguments);
            if (split < 0) {
                return "usage: set <key|Section.Key> <value>";
            }

            // The name is the first word and the value everything after it, trimmed, so a value
            // may contain spaces.
            string name = arguments.Substring(0, split);
            string value = arguments.Substring(split + 1).Trim();
            var printed = new List<string>();
            // The plug-in and key lists are copied before the loop, so the loop never walks a live
            // collection while values are being set.
            foreach (PluginInfo info in new List<PluginInfo>(Chainloader.PluginInfos.Values)) {
                if (info == null || !info.Instance) {
                    continue;
                }

                ConfigFile config = info.Instance.Config;
                foreach (ConfigDefinition definition in new List<ConfigDefinition>(config.Keys)) {
                    // Matches a bare key or "Section.Key", ignoring case, in every loaded plug-in;
                    // a bare key present in several sections or plug-ins sets them all, one
                    // printed line each.
                    if (!definition.Key.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                        !(definition.Section + "." + definition.Key).Equals(name, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    ConfigEntryBase entry = config[definition];
                    entry.SetSerializedValue(value);
                    // The value is read back after setting, so the line shows what the entry holds
                    // afterwards, not the text given.
                    printed.Add(info.Metadata.GUID + " " + definition.Section + "." + definition.Key + " = " + entry.GetSerializedValue());
                }
            }

            // Runs a frame even when nothing matched.
            EngineLoop.RunFrame();
            return printed.Count > 0 ? string.Join(Environment.NewLine, printed) : "no setting " + name;
        }

        private string Language(string name) {
            if (name.Length == 0) {
                return "usage: language <name>";
            }
            if (Localization.instance == null) {
                return "no language loaded";
            }

            // Switches the existing Localization, then runs a frame so the screen can show the new
            // language.
            Localization.instance.SetLanguage(name);
            EngineLoop.RunFrame();
            return string.Empty;
        }

        private string Remove(string what) {
            if (!what.Equals("player", StringComparison.OrdinalIgnoreCase)) {
                return "usage: remove player";
            }

            string result = string.Empty;
            if (this.Player) {
                // Destroy takes effect at the end of the frame run below; after it the Player
                // property still holds the reference, which then tests false, so a second "remove
                // player" reports that there is none.
                UnityEngine.Object.Destroy(this.Player.gameObject);
            } else {
                result = "there is no player";
            }
            EngineLoop.RunFrame();
            return result;
        }

        private string Unload() {
            string result = string.Empty;
            if (Chainloader.PluginInfos.TryGetValue(SearchPluginGuid, out PluginInfo info) && info.Instance) {
                // Only the plug-in's component is destroyed, and its entry stays in PluginInfos; a
                // second "unload" finds Instance false and says the plug-in is not loaded.
                UnityEngine.Object.Destroy(info.Instance);
            } else {
                result = SearchPluginGuid + " is not loaded";
            }
            EngineLoop.RunFrame();
            return result;
        }

        // --- finding things on the screen ---

        private InventoryGui RequireGui() {
            InventoryGui gui = InventoryGui.instance;
            if (!gui) {
                // Thrown instead of returned as text, since the commands that call it are
                // meaningless before Load.
                throw new InvalidOperationException("There is no inventory screen: load a world first.");
            }
            return gui;
        }

        /// <summary>
        /// The first Button that the screen draws, depth-first in sibling order, that the text
        /// names: by object name, by the end of its path, by its label or by its tooltip. An exact
        /// match anywhere wins over one that differs only in case.
        /// </summary>
        private Button FindButton(string what) {
            InventoryGui gui = InventoryGui.instance;
            // An inactive screen offers no buttons at all.
            if (!gui || !gui.gameObject.activeInHierarchy) {
                return null;
            }

            // Collected once in drawing order, then scanned twice: exactly first, ignoring case
            // second.
            var buttons = new List<(Button Button, string Path)>();
            CollectButtons(gui.gameObject, gui.gameObject.name, buttons);
            foreach (StringComparison comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase }) {
                foreach ((Button button, string path) in buttons) {
                    if (Names(button, path, what, comparison)) {
                        return button;
                    }
                }
            }
            return null;
        }

        private static void CollectButtons(GameObject gameObject, string path, List<(Button, string)> buttons) {
            // The starting object is tested without the active and CanvasGroup check, since
            // FindButton already required it active; only the children are screened.
            Button button = gameObject.GetComponent<Button>();
            if (button) {
                buttons.Add((button, path));
            }
            for (int index = 0; index < gameObject.transform.childCount; index++) {
                GameObject child = gameObject.transform.GetChild(index).gameObject;
                // A child that is inactive or hidden by its CanvasGroup is skipped with everything
                // under it.
                if (child.activeSelf && !HiddenByGroup(child)) {
                    CollectButtons(child, path + "/" + child.name, buttons);
                }
            }
        }

        private static bool Names(Button button, string path, string what, StringComparison comparison) {
            // Tried in order: name or path, then label, then tooltips, all with the same
            // comparison.
            if (button.gameObject.name.Equals(what, comparison) || path.Equals(what, comparison) ||
                path.EndsWith("/" + what, comparison)) {
                return true;
            }

            string label = Label(button);
            if (label != null && label.Equals(what, comparison)) {
                return true;
            }

            foreach (UITooltip tooltip in button.GetComponents<UITooltip>()) {
                // A tooltip matches by its raw text or by that text localized; a tooltip with
                // empty text never matches.
                string text = tooltip.m_text ?? string.Empty;
                string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
                if (text.Length > 0 && (text.Equals(what, comparison) || shown.Equals(what, comparison))) {
                    return true;
                }
            }
            return false;
        }

        // The text of the first active TMP_Text in the button's hierarchy.
        private static string Label(Button button) {
            TMP_Text label = button.GetComponentInChildren<TMP_Text>();
            return label ? label.text : null;
        }

        /// <summary>The recipe list's entry ("Recipe" with a Button) whose label is the text.</summary>
        private Button FindRecipeEntry(string recipe) {
            InventoryGui gui = InventoryGui.instance;
            if (!gui) {
                return null;
            }

            // Read from the current screen each time; with no list, or an inactive one, no recipe
            // can be found.
            Transform listRoot = (RectTransform)RecipeListRootField.GetValue(gui);
            if (!listRoot || !listRoot.gameObject.activeInHierarchy) {
                return null;
            }

            foreach (StringComparison comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase }) {
                for (int index = 0; index < listRoot.childCount; index++) {
                    Transform child = listRoot.GetChild(index);
                    Button button = child.GetComponent<Button>();
                    // Only direct children of the list named "Recipe", active themselves and
                    // holding a Button, count as entries.
                    if (child.name == "Recipe" && child.gameObject.activeSelf && button) {
                        string label = Label(button);
                        // The label is trimmed before comparing, so padding around the name still
                        // matches; exact matches beat case-only ones as in FindButton.
                        if (label != null && label.Trim().Equals(recipe, comparison)) {
                            return button;
                        }
                    }
                }
            }
            return null;
        }

        // --- small helpers ---

        private static ItemDrop ItemOf(string prefab, string where) {
            // With no database, no such prefab, or a prefab without an ItemDrop, the world file's
            // position is named in the InvalidDataException.
            GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
            if (!drop) {
                throw new InvalidDataException(where + ": no item " + prefab + " in the item database");
            }
            return drop;
        }

        private static int IndexOfWhitespace(string text) {
            // Any char.IsWhiteSpace counts, tabs included; -1 means the text is a single word.
            for (int index = 0; index < text.Length; index++) {
                if (char.IsWhiteSpace(text[index])) {
                    return index;
                }
            }
            return -1;
        }

        // Everything after "type" and one separating space, as typed (inner and trailing spaces kept).
        private static string TypedText(string line) {
            // "type  a b " gives " a b ": only the first space after the verb is dropped, the
            // second is typed. "type" alone gives empty text and so the usage line.
            string text = line.TrimStart();
            int split = IndexOfWhitespace(text);
            return split < 0 ? string.Empty : text.Substring(split + 1);
        }

        private static string BuildFontCharacters() {
            var characters = new StringBuilder();
            // From ' ' to '~', the 95 printable ASCII characters.
            for (char character = ' '; character <= '~'; character++) {
                characters.Append(character);
            }
            // Then U+00A0 to U+00FF, the 96 printable Latin-1 characters.
            for (char character = '\u00A0'; character <= '\u00FF'; character++) {
                characters.Append(character);
            }
            // ↕ ⚔ ✚ ⋯ and the en dash and ellipsis; × is in Latin-1 above.
            characters.Append("\u2195\u2694\u271A\u22EF\u2013\u2026");
            return characters.ToString();
        }

        /// <summary>The world file, read whole before anything is built.</summary>
        private sealed class World {
            /// <summary>
            /// English unless a language line names another; a later language line replaces an
            /// earlier one.
            /// </summary>
            public string Language = "English";
            public readonly List<Item> Items = new List<Item>();
            public readonly List<RecipeLine> Recipes = new List<RecipeLine>();
            public readonly List<Stack> PlayerItems = new List<Stack>();
            public readonly List<Stack> Stored = new List<Stack>();
            public ChestLine Chest;

            public sealed class Item {
                public string Prefab;
                /// <summary>
                /// Keeps its leading "$"; Load strips it only for the dictionary key.
                /// </summary>
                public string Token;
                public ItemDrop.ItemData.ItemType Type;
                public int MaxStack;
                public float Weight;
                public string ShownName;
                public string Description;
            }

            public sealed class RecipeLine {
                /// <summary>
                /// The file name and 1-based line, put in front of every error the line causes
                /// later.
                /// </summary>
                public string Where;
                public string Product;
                public int Amount;
                public readonly List<(string Prefab, int Count)> Resources = new List<(string, int)>();
            }

            public sealed class Stack {
                public string Where;
                public string Prefab;
                public int Count;
            }

            public sealed class ChestLine {
                public string Name;
                public int Width;
                public int Height;
            }

            public static World Read(string path) {
                if (!File.Exists(path)) {
                    throw new FileNotFoundException("No world file " + path, path);
                }

                var world = new World();
                string[] lines = File.ReadAllLines(path);
                // Counted from 1 so that error messages match the line numbers an editor shows.
                for (int number = 1; number <= lines.Length; number++) {
                    string line = lines[number - 1].Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) {
                        continue;
                    }

                    string where = Path.GetFileName(path) + ":" + number;
                    // Split on any run of whitespace; the first word picks the line kind, in any
                    // case.
                    string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    switch (words[0].ToLowerInvariant()) {
                        case "language":
                            Need(words, 2, where, "language <name>");
                            world.Language = words[1];
                            break;
                        case "item":
                            world.Items.Add(ReadItem(line, words, where));
                            break;
                        case "recipe":
                            world.Recipes.Add(ReadRecipe(words, where));
                            break;
                        case "player":
                            // Extra words after the needed ones are ignored on player, chest,
                            // store and language lines.
                            Need(words, 3, where, "player <Prefab> <count>");
                            world.PlayerItems.Add(new Stack { Where = where, Prefab = words[1], Count = Number(words[2], where) });
                            break;
                        case "chest":
                            Need(words, 4, where, "chest <Name> <width> <height>");
                            // A second chest line is an error, not a replacement.
                            if (world.Chest != null) {
                                throw new InvalidDataException(where + ": only one chest");
                            }
                            world.Chest = new ChestLine { Name = words[1], Width = Number(words[2], where), Height = Number(words[3], where) };
                            break;
                        case "store":
                            Need(words, 3, where, "store <Prefab> <count>");
                            // Store lines are refused until a chest line has been read, which is
                            // what lets Load skip Stored when there is no chest.
                            if (world.Chest == null) {
                                throw new InvalidDataException(where + ": store before any chest line");
                            }
                            world.Stored.Add(new Stack { Where = where, Prefab = words[1], Count = Number(words[2], where) });
                            break;
                        default:
                            throw new InvalidDataException(where + ": unknown line: " + line);
                    }
                }
                return world;
            }

            // item <Prefab> <$token> <ItemType> <maxStack> <weight> <Shown name...> [| <description>]
            private static Item ReadItem(string line, string[] words, string where) {
                // Seven words at least, the seventh being the first word of the shown name.
                Need(words, 7, where, "item <Prefab> <$token> <ItemType> <maxStack> <weight> <Shown name...> [| <description>]");
                if (!words[2].StartsWith("$", StringComparison.Ordinal)) {
                    throw new InvalidDataException(where + ": the token must start with $: " + words[2]);
                }
                // IsDefined refuses a number such as "999" that Enum.TryParse would accept as a
                // raw value.
                if (!Enum.TryParse(words[3], true, out ItemDrop.ItemData.ItemType type) || !Enum.IsDefined(typeof(ItemDrop.ItemData.ItemType), type)) {
                    throw new InvalidDataException(where + ": unknown item type " + words[3]);
                }
                if (!float.TryParse(words[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float weight)) {
                    throw new InvalidDataException(where + ": not a weight: " + words[5]);
                }

                // The shown name is everything after the sixth word, up to an optional "|".
                string tail = line;
                // Each of the first six words is cut off in turn, searching only what remains, so
                // a word repeated later does not confuse it: "item Wood $wood Material 50 1 Wood |
                // Logs" leaves " Wood | Logs", giving shown "Wood" and description "Logs".
                for (int word = 0; word < 6; word++) {
                    tail = tail.Substring(tail.IndexOf(words[word], StringComparison.Ordinal) + words[word].Length);
                }
                int bar = tail.IndexOf('|');
                string shown = (bar < 0 ? tail : tail.Substring(0, bar)).Trim();
                string description = bar < 0 ? string.Empty : tail.Substring(bar + 1).Trim();
                // A name made of the "|" part alone, such as "… 1 | Logs", is refused.
                if (shown.Length == 0) {
                    throw new InvalidDataException(where + ": the item needs a shown name");
                }

                // With no description the shown name plus a full stop is used, such as "Wood.".
                return new Item {
                    Prefab = words[1],
                    Token = words[2],
                    Type = type,
                    MaxStack = Number(words[4], where),
                    Weight = weight,
                    ShownName = shown,
                    Description = description.Length > 0 ? description : shown + ".",
                };
            }

            // recipe <ProductPrefab> <amount> <Prefab>:<count> [<Prefab>:<count> ...]
            private static RecipeLine ReadRecipe(string[] words, string where) {
                // At least one requirement is needed after the product and amount.
                Need(words, 4, where, "recipe <ProductPrefab> <amount> <Prefab>:<count> ...");
                var recipe = new RecipeLine { Where = where, Product = words[1], Amount = Number(words[2], where) };
                for (int index = 3; index < words.Length; index++) {
                    // The last colon splits, so only the count is cut off: "Wood:4" gives ("Wood",
                    // 4); a leading colon is refused, and a missing count fails in Number.
                    int colon = words[index].LastIndexOf(':');
                    if (colon <= 0) {
                        throw new InvalidDataException(where + ": a requirement is <Prefab>:<count>, not " + words[index]);
                    }
                    recipe.Resources.Add((words[index].Substring(0, colon), Number(words[index].Substring(colon + 1), where)));
                }
                return recipe;
            }

            private static void Need(string[] words, int count, string where, string usage) {
                // A minimum only; the caller decides what extra words mean.
                if (words.Length < count) {
                    throw new InvalidDataException(where + ": expected " + usage);
                }
            }

            private static int Number(string text, string where) {
                // Any whole number from zero up is accepted; "-1" and "3.5" both throw with the
                // line's position.
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value < 0) {
                    throw new InvalidDataException(where + ": not a count: " + text);
                }
                return value;
            }
        }
    }
}
