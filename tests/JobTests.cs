// One test a job of the search bar, each through the loaded plug-in as the example's program runs
// it: commands to the host, then the drawn screen or the game's own objects.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static CraftSearch.Tests.Support;

namespace CraftSearch.Tests {
    /// <summary>
    /// Every test builds its own host through Start, so no state carries over between tests; the
    /// host's replies to commands such as "screen", "click" and "wait" are plain strings that the
    /// tests match or parse.
    /// </summary>
    public class JobTests {
        /// <summary>
        /// The full recipe list in the order the screen shows it, used to check that a list is
        /// fully restored; order matters because Recipes is compared element by element.
        /// </summary>
        private static readonly string[] AllRecipes = {
            "Stone axe", "Club", "Crude bow", "Flint arrow", "Torch", "Wood shield", "Leather helmet", "Leather tunic",
            "Leather pants", "Deer hide cape", "Mead", "Cooked meat", "Workbench", "Campfire", "Frost Blade", "Glowcap Stew",
        };

        // 1
        [Fact]
        public void Load_WritesDefaultSettingsAndPutsTheBarOnTheScreen() {
            Host host = Start("open");

            // Splitting on " = " into at most two parts keeps any later " = " inside the value,
            // drops lines without that separator, and skips "#" comment lines; ToDictionary throws
            // if the same key is written twice.
            Dictionary<string, string> settings = File.ReadAllLines(host.ConfigFile)
                .Select(line => line.Split(" = ", 2))
                .Where(pair => pair.Length == 2 && !pair[0].StartsWith("#"))
                .ToDictionary(pair => pair[0], pair => pair[1]);
            var expected = new Dictionary<string, string> {
                ["EnableCraftSearch"] = "true", ["EnableChestSearch"] = "true", ["EnableChestSort"] = "true",
                ["EnableRecipeTypeFilters"] = "true", ["EnableCraftQuantity"] = "true",
                ["KeepCraftSearchText"] = "false", ["KeepChestSearchText"] = "false", ["KeepRecipeTypeFilters"] = "false",
                ["ExcludedRecipeCategories"] = "",
            };
            // Only the listed keys are checked, so extra settings in the file pass, while a
            // missing key throws KeyNotFoundException and fails the test.
            foreach (KeyValuePair<string, string> setting in expected) {
                Assert.Equal(setting.Value, settings[setting.Key]);
            }
            // Field returns "" only for a field that is shown and empty, and null when it is
            // hidden, so this checks both that the bar is on the screen and that it starts blank.
            Assert.Equal("", Field(host, "SearchBarPlus"));
            Assert.Equal(new[] { "Search..." }, Texts(host, "SearchBarPlus", "Placeholder"));
        }

        // 2
        [Fact]
        public void RecipeSearch_NarrowsTheListAndClearBringsItBack() {
            Host host = Start("open", "focus craft", "type arrow");
            Assert.Equal(new[] { "Flint arrow" }, Recipes(host));

            Run(host, "click SearchBarPlus/Clear");
            Assert.Equal("", Field(host, "SearchBarPlus"));
            Assert.Equal(AllRecipes, Recipes(host));
        }

        // 3
        [Fact]
        public void CategoryFilter_NarrowsTheListAndASecondClickReturnsToAll() {
            // Weapons here includes Torch and the other plug-in's Frost Blade, so the filter goes
            // by category and not by source.
            Host host = Start("open", "click Weapons");
            Assert.Equal(new[] { "Stone axe", "Club", "Crude bow", "Flint arrow", "Torch", "Frost Blade" }, Recipes(host));

            Run(host, "click Weapons");
            Assert.Equal(AllRecipes, Recipes(host));
        }

        [Fact]
        public void ExcludedCategory_HasNoFilterButton() {
            Host host = Start("set ExcludedRecipeCategories Weapons", "open");

            // A click on a missing button returns the message "no button Weapons", while a click
            // that lands returns "", which is how Armor is shown to still have its button.
            Assert.Equal("no button Weapons", host.Run("click Weapons"));
            Assert.Equal("", host.Run("click Armor"));
        }

        // 4
        [Fact]
        public void ModFilter_IsNamedAfterTheOtherPluginAndShowsOnlyItsRecipes() {
            Host host = Start("open", "click Extra Items");

            Assert.Equal(new[] { "Frost Blade", "Glowcap Stew" }, Recipes(host));
        }

        // 5
        [Fact]
        public void ChestSearch_DimsTheItemsThatDontMatchAndClearingRestoresThem() {
            Host host = Start("open chest", "focus chest", "type wood");
            string grid = host.Run("screen ContainerGrid");
            // In the grid dump, a dimmed item is written as Name "…" followed by " #", so the
            // capture collects dimmed names in grid order; every item except Wood should appear
            // here.
            List<string> dimmed = Regex.Matches(grid, "Name \"([^\"]*)\" #").Select(match => match.Groups[1].Value).ToList();
            Assert.Equal(new[] { "Stone", "Resin", "Flint", "Feathers", "Leather scraps" }, dimmed);

            Run(host, "click ChestSearch/Clear");
            Assert.Equal("", Field(host, "ChestSearch"));
            // No "#" anywhere in the dump means that no item is dimmed.
            Assert.DoesNotContain("#", host.Run("screen ContainerGrid"));
        }

        // 6
        [Fact]
        public void ChestSort_OrdersTheChestByShownNameRowByRow() {
            Host host = Start("open chest", "click SearchBarPlusChestSort");

            Inventory chest = host.Chest.GetInventory();
            // Items are ordered by their flattened slot index, so the expected names read row by
            // row, left to right.
            List<ItemDrop.ItemData> items = chest.GetAllItems().OrderBy(item => Slot(chest, item)).ToList();
            Assert.Equal(new[] { "Feathers", "Flint", "Leather scraps", "Resin", "Stone", "Wood", "Wood" },
                items.Select(item => Localization.instance.Localize(item.m_shared.m_name)));
            // The slots must run 0 to 6 with no gaps, so sorting also packs the chest from the
            // first slot.
            Assert.Equal(Enumerable.Range(0, items.Count), items.Select(item => Slot(chest, item)));
        }

        // 7
        [Fact]
        public void Batch_ShowsTheTotalsAndDisablesCreateWhenShort() {
            // Flint arrow: 20 arrows from 8 wood, 2 flint and 2 feathers; the player has 50, 20 and 20.
            Host host = Start("open", "select Flint arrow");
            // With 3 batches, 3 × 20 gives 60 arrows, and 3 × 8, 3 × 2 and 3 × 2 give 24, 6 and 6,
            // all within 50, 20 and 20.
            SetQuantity(host, 3);
            Assert.Equal(new[] { "Flint arrow x60" }, Texts(host, "Description", "RecipeName"));
            Assert.Equal(new[] { "24", "6", "6" }, Texts(host, "Description", "res_amount"));
            Assert.DoesNotContain("[disabled]", host.Run("screen Create"));

            // 7 batches need 56 wood; the player has 50.
            SetQuantity(host, 7);
            // 7 × 8 gives 56 wood against the 50 held, so Create is disabled even though flint
            // (14) and feathers (14) are still covered.
            Assert.Contains("[disabled]", host.Run("screen Create"));
        }

        [Fact]
        public void Batch_CraftsNAndTakesTheMaterials() {
            Host host = Start("open", "select Flint arrow");
            SetQuantity(host, 3);
            // One craft takes about a second, since a batch of 2 takes 2 s, so 3.5 s leaves half a
            // second of margin after the third.
            Run(host, "click Create", "wait 3.5");

            Assert.Equal(60, Count(host, "$item_arrow_flint"));
            // 50 − 24 = 26 wood and 20 − 6 = 14 each of flint and feathers.
            Assert.Equal(new[] { 26, 14, 14 }, new[] { Count(host, "$item_wood"), Count(host, "$item_flint"), Count(host, "$item_feathers") });
        }

        [Fact]
        public void Cancel_StopsTheCraftWithNothingCraftedOrTaken() {
            Host host = Start("open", "select Flint arrow");
            SetQuantity(host, 3);
            // One second into a three-second batch the craft is still running, which is why the
            // label reads Cancel.
            Run(host, "click Create", "wait 1");
            Assert.Equal(new[] { "Cancel" }, Texts(host, "Create", "Label"));

            // The same button cancels while a craft runs.
            Run(host, "click Create", "wait 3.5");
            Assert.Equal(0, Count(host, "$item_arrow_flint"));
            // The wait runs past the time the batch would have ended, so the counts prove that
            // cancelling takes nothing and refunds nothing half-made.
            Assert.Equal(new[] { 50, 20, 20 }, new[] { Count(host, "$item_wood"), Count(host, "$item_flint"), Count(host, "$item_feathers") });
            Assert.Equal(new[] { "Create" }, Texts(host, "Create", "Label"));
        }

        // 8
        [Fact]
        public void EnableSwitch_HidesItsPartAndItsEffect() {
            Host host = Start("open chest", "set EnableChestSort false");

            Assert.StartsWith("nothing named", host.Run("screen SearchBarPlusChestSort"));
            Assert.Equal("", Field(host, "ChestSearch"));

            // Switched off while in use: no dimmed chest item, and the whole recipe list, filter and text aside.
            Run(host, "focus chest", "type wood", "click Armor", "focus craft", "type helmet",
                "set EnableChestSearch false", "set EnableCraftSearch false");
            Assert.DoesNotContain("#", host.Run("screen ContainerGrid"));
            Assert.Equal(AllRecipes, Recipes(host));
        }

        [Fact]
        public void QuantityCraftingTurnedOffDuringACraft_WaitsForTheCraftToEnd() {
            // A batch of 2 (the plus button) takes 2 s; the setting goes off half a second in.
            Host host = Start("open", "select Flint arrow", "click Plus", "click Create", "wait 0.5", "set EnableCraftQuantity false");
            // The running batch is not cut short when the setting goes off, so the Cancel label
            // stays.
            Assert.Equal(new[] { "Cancel" }, Texts(host, "Create", "Label"));

            Run(host, "wait 2");
            // 2.5 s in total covers both crafts, giving 2 × 20 = 40 arrows and 50 − 2 × 8 = 34
            // wood.
            Assert.Equal(40, Count(host, "$item_arrow_flint"));
            Assert.Equal(34, Count(host, "$item_wood"));
            // Only after the batch ends does the game's own Craft button return and the quantity
            // controls leave the screen.
            Assert.Equal(new[] { "Craft" }, Texts(host, "CraftButton", "Text"));
            Assert.StartsWith("nothing named", host.Run("screen SearchBarPlusCraftControls"));
        }

        [Fact]
        public void KeepText_KeepsTheSearchBetweenOpenings() {
            // Closing and reopening with the keep setting on must restore both the text and the
            // filtered list.
            Host host = Start("set KeepCraftSearchText true", "open", "focus craft", "type arrow", "close", "open");

            Assert.Equal("arrow", Field(host, "SearchBarPlus"));
            Assert.Equal(new[] { "Flint arrow" }, Recipes(host));
        }

        // 9
        [Fact]
        public void CtrlBackspace_DeletesAWord() {
            Host host = Start("open", "focus craft", "type iron sword", "press Ctrl+Backspace");

            // Only the last word is removed; the space before it stays.
            Assert.Equal("iron ", Field(host, "SearchBarPlus"));
        }

        [Fact]
        public void Typing_HoldsBackTheGamesHotkeysButNotTab() {
            // E is the game's Use key, which closes the inventory.
            Host host = Start("open", "focus craft", "type e");
            // The screen dump begins with "(inventory closed)" once the game has closed the
            // inventory, so its absence shows that the typed E was held back.
            Assert.DoesNotContain("(inventory closed)", host.Run("screen"));
            Assert.Equal("e", Field(host, "SearchBarPlus"));

            Run(host, "press Tab");
            Assert.StartsWith("(inventory closed)", host.Run("screen"));
        }

        // 10
        [Fact]
        public void LanguageSwitch_ChangesThePlaceholderAndTheCreateLabel() {
            Host host = Start("open", "language German");

            Assert.Equal(new[] { "Suchen..." }, Texts(host, "SearchBarPlus", "Placeholder"));
            Assert.Equal(new[] { "Herstellen" }, Texts(host, "Create", "Label"));

            // Laid out again while open, the bar still sits above the recipe list, not on it.
            Vector3[] bar = new Vector3[4], list = new Vector3[4];
            RectOf(host, "SearchBarPlus").GetWorldCorners(bar);
            RectOf(host, "RecipeList").GetWorldCorners(list);
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order, so this compares the bar's bottom edge with the list's top edge.
            Assert.True(bar[0].y >= list[1].y, $"bar bottom {bar[0].y} below list top {list[1].y}");
        }

        // 11
        [Fact]
        public void PlayerGone_ClearsTheKeptTexts() {
            Host host = Start("set KeepCraftSearchText true", "set KeepChestSearchText true", "open chest",
                "focus craft", "type arrow", "focus chest", "type wood", "close", "remove player");
            // The inventory is closed at this point, so InputText reads the fields even though
            // they are hidden, whereas Field would return null.
            Assert.Equal("", InputText(host, "SearchBarPlus"));
            Assert.Equal("", InputText(host, "ChestSearch"));

            // The next player opens the inventory with empty fields.
            new GameObject("Player").AddComponent<Player>();
            Run(host, "open chest");
            Assert.Equal("", Field(host, "SearchBarPlus"));
            Assert.Equal("", Field(host, "ChestSearch"));
        }

        // 12
        [Fact]
        public void FilterTooltip_WaitsItsDelay() {
            // Half a second of hover is shorter than the delay, so no tooltip shows yet.
            Host host = Start("open", "hover Armor", "wait 0.5");
            Assert.Empty(Tooltips(host));

            // Left sooner: none comes later either.
            Run(host, "hover none", "wait 1");
            // Leaving at 0.5 s and then waiting past 1.5 s shows that a pending tooltip is
            // dropped, not just postponed.
            Assert.Empty(Tooltips(host));

            Run(host, "hover Armor", "wait 0.5");
            Assert.Empty(Tooltips(host));
            Run(host, "wait 1");
            // A continuous 1.5 s hover is long enough, so the delay lies between 0.5 s and 1.5 s.
            Assert.Equal(new[] { "Armor" }, Tooltips(host));
        }

        // 13
        [Fact]
        public void RequirementRowsOfAnotherPlugin_AreLeftAlone() {
            // A batch of 2 stone axes: the other plug-in writes have/need of 50 wood and 20 stone.
            Host host = Start("open", "select Stone axe", "set DrawRequirementRows true", "click Plus");

            Assert.Equal(new[] { "Stone axe x2" }, Texts(host, "Description", "RecipeName"));
            // The other plug-in's have/need rows stay as it wrote them: 50 wood held against 2 × 5
            // = 10 needed, and 20 stone against 2 × 4 = 8, not rewritten into batch totals.
            Assert.Equal(new[] { "50/10", "20/8" }, Texts(host, "Description", "res_amount"));
        }

        // 14
        [Fact]
        public void Unload_RestoresTheGamesScreen() {
            Host host = Start("open", "unload");

            Assert.Equal(new[] { "Craft" }, Texts(host, "CraftButton", "Text"));
            Assert.DoesNotContain("[disabled]", host.Run("screen CraftButton"));
            // The game lays its recipe list out at (20, -60), 300 x 700.
            RectTransform list = (RectTransform)host.Gui.GetComponentInChildren<ScrollRect>(true).transform;
            Assert.Equal(new Vector2(20f, -60f), list.anchoredPosition);
            Assert.Equal(new Vector2(300f, 700f), list.sizeDelta);
            Transform progress = host.Gui.GetComponentInChildren<GuiBar>(true).transform;
            // The progress bar must be parented back under the game's "Crafting" object.
            Assert.Equal("Crafting", progress.parent.name);
        }

        // 15
        [Fact]
        public void MultiCraftModifier_ChangesTheGamesViewOnlyWithQuantityCraftingOff() {
            // Stone axe: 5 wood and 4 stone a craft; the player can afford 5. Quantity crafting on:
            // the quantity row (1) decides, not the modifier.
            Host host = Start("open", "select Stone axe", "hold Shift");
            Assert.Equal(new[] { "Stone axe" }, Texts(host, "Description", "RecipeName"));
            // With quantity crafting on, Shift is ignored and one craft's cost of 5 wood and 4
            // stone shows.
            Assert.Equal(new[] { "5", "4" }, Texts(host, "Description", "res_amount"));

            // Turned off, the game's own view follows the modifier, frame after frame.
            Run(host, "release Shift", "set EnableCraftQuantity false", "hold Shift", "frames 2");
            Assert.Equal(new[] { "Stone axe x5" }, Texts(host, "Description", "RecipeName"));
            // The player's 50 wood and 20 stone allow min(50 / 5, 20 / 4) = 5 crafts, so the view
            // shows x5 with 25 wood and 20 stone.
            Assert.Equal(new[] { "25", "20" }, Texts(host, "Description", "res_amount"));
        }

        // --- shared steps ---

        /// <summary>The text of a shown input field, or null when it is not shown.</summary>
        private static string Field(Host host, string name) {
            // The reply must begin with a single name token followed by [input "text"]; any other
            // reply, such as "nothing named", fails the match.
            Match match = Regex.Match(host.Run("screen " + name), "^\\S+ \\[input \"([^\"]*)\"\\]");
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>The text of an input field, shown or not.</summary>
        private static string InputText(Host host, string name) =>
            host.Gui.GetComponentsInChildren<TMPro.TMP_InputField>(true).Single(field => field.name == name).text;

        /// <summary>
        /// This includes inactive objects and requires exactly one match, as InputText does.
        /// </summary>
        private static RectTransform RectOf(Host host, string name) =>
            host.Gui.GetComponentsInChildren<RectTransform>(true).Single(rect => rect.name == name);

        /// <summary>
        /// A single Backspace clears only a one-digit entry such as the starting 1, so this expects
        /// the field to hold a single digit before typing.
        /// </summary>
        private static void SetQuantity(Host host, int quantity) =>
            Run(host, "focus quantity", "press Backspace", "type " + quantity, "press Enter");

        /// <summary>
        /// Counts by the item's localization token, so stacks of one item in any slot are summed.
        /// </summary>
        private static int Count(Host host, string item) => host.Player.GetInventory().CountItems(item);

        /// <summary>
        /// Row-major index; for example, on a grid 8 wide, slot (3, 1) gives 1 × 8 + 3 = 11.
        /// </summary>
        private static int Slot(Inventory inventory, ItemDrop.ItemData item) => item.m_gridPos.y * inventory.GetWidth() + item.m_gridPos.x;

        /// <summary>
        /// Reads the text of the tooltip object under InventoryGui; an empty list means that none
        /// is shown.
        /// </summary>
        private static List<string> Tooltips(Host host) => Texts(host, "Tooltip", "InventoryGui/Tooltip");
    }
}
