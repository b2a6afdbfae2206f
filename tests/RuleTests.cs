using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using Example;
using UnityEngine;
using Xunit;

namespace CraftSearch.Tests {
    /// <summary>
    /// The rules the search bar's jobs rest on: how a query matches, which filters the exclusion
    /// setting hides, which category an item type falls in, how the quantity field is read, the
    /// recipe name's total and the chest sort's order.
    /// </summary>
    public class RuleTests {
        private static readonly string[] AllRecipes = {
            "Stone axe", "Club", "Crude bow", "Flint arrow", "Torch", "Wood shield", "Leather helmet", "Leather tunic",
            "Leather pants", "Deer hide cape", "Mead", "Cooked meat", "Workbench", "Campfire", "Frost Blade", "Glowcap Stew",
        };

        private static readonly string[] AllFilters = {
            "category:all", "category:weapons", "category:armor", "category:consumables", "category:construction",
            "category:other", "mod:Extra Items",
        };

        [Theory]
        [InlineData("   ", "*")] // blank: everything
        [InlineData("pants leather", "Leather pants")] // every term, in any order
        [InlineData("cLuB", "Club")] // case ignored
        [InlineData("chest", "Leather tunic")] // the name token $item_chest_leather
        [InlineData("tunic chest", "Leather tunic")] // one term in the shown name, one in the token
        public void QueryTermsMatchTheShownNameAndTheNameToken(string query, string expected) {
            Host host = Support.Start("open", "focus craft", "type " + query);

            Assert.Equal(query, Support.Texts(host, "SearchBarPlus", "Text").Single());
            Assert.Equal(expected == "*" ? AllRecipes : expected.Split('|'), Support.Recipes(host));
        }

        [Theory]
        [InlineData("", "")]
        [InlineData("Weapons,armor", "category:weapons|category:armor")] // English name; any case (so the key's suffix too)
        [InlineData("Armor;Other", "category:armor|category:other")]
        [InlineData("Consumables|Construction", "category:consumables|category:construction")]
        [InlineData("Weapons\nOther\r\nArmor", "category:weapons|category:other|category:armor")]
        [InlineData(" \"Weapons\" , 'Other' ", "category:weapons|category:other")]
        [InlineData("mods", "mod:Extra Items")]
        [InlineData("mod:Extra Items", "mod:Extra Items")]
        [InlineData("All,Construction", "category:construction")] // All is never hidden
        public void ExclusionEntriesHideTheirFilters(string excluded, string hidden) {
            Host host = Support.Start();
            SetExcluded(excluded);
            Support.Run(host, "open");

            Assert.Equal(FiltersBut(hidden.Split('|')), Filters(host));
        }

        [Fact]
        public void ExclusionChangedWhileOpenIsSyncedAtOnce() {
            Host host = Support.Start("open", "click Weapons");
            Assert.Equal(FiltersBut(), Filters(host));

            Support.Run(host, "set ExcludedRecipeCategories Weapons;mods");
            Assert.Equal(FiltersBut("category:weapons", "mod:Extra Items"), Filters(host));
            // The selected filter is gone: the list shows every recipe again.
            Assert.Equal(AllRecipes, Support.Recipes(host));

            SetExcluded("");
            Support.Run(host, "frames 2");
            Assert.Equal(FiltersBut(), Filters(host));
        }

        [Theory]
        [InlineData("weapons", "Stone axe|Club|Crude bow|Flint arrow|Torch|Frost Blade")]
        [InlineData("armor", "Wood shield|Leather helmet|Leather tunic|Leather pants|Deer hide cape|Leather gloves")]
        [InlineData("consumables", "Mead|Cooked meat|Glowcap Stew")]
        [InlineData("construction", "Workbench|Campfire")]
        [InlineData("other", "Resin")]
        public void EachCategoryListsTheRecipesOfItsItemTypes(string category, string expected) {
            // world.txt has no Hands item and no recipe making a Material: one of each is added.
            Host host = Support.Start();
            var gloves = new GameObject("GlovesLeather").AddComponent<ItemDrop>();
            gloves.m_itemData.m_shared.m_name = "$item_gloves_leather";
            gloves.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Hands;
            Localization.instance.AddWord("item_gloves_leather", "Leather gloves");
            AddRecipe(gloves);
            AddRecipe(ObjectDB.instance.GetItemPrefab("Resin").GetComponent<ItemDrop>());

            Support.Run(host, "open", "click SearchBarPlusRecipeType_category:" + category);

            Assert.Equal(expected.Split('|'), Support.Recipes(host));
        }

        [Fact]
        public void QuantityFieldIsReadWithinOneTo9999() {
            Host host = Support.Start("open", "select Flint arrow");

            // Flint arrow needs 8 wood a craft.
            EnterQuantity(host, "3");
            AssertQuantity(host, "3", "24");
            EnterQuantity(host, ""); // a cleared field keeps the last quantity
            AssertQuantity(host, "3", "24");
            EnterQuantity(host, "0");
            AssertQuantity(host, "1", "8");
            EnterQuantity(host, "3");
            EnterQuantity(host, "-5");
            AssertQuantity(host, "1", "8");
            EnterQuantity(host, "99999"); // the field takes 4 characters
            AssertQuantity(host, "9999", "79992");
            Support.Run(host, "click QuantityRow/Plus");
            AssertQuantity(host, "9999", "79992");
        }

        [Fact]
        public void RecipeNameShowsTheTotalOnce() {
            Host host = Support.Start("open", "select Flint arrow");
            Assert.Equal("Flint arrow x20", RecipeName(host));

            EnterQuantity(host, "3");
            Assert.Equal("Flint arrow x60", RecipeName(host));
            EnterQuantity(host, "5");
            EnterQuantity(host, "3");
            Support.Run(host, "frames 10");
            Assert.Equal("Flint arrow x60", RecipeName(host));
            Support.Run(host, "click QuantityRow/Plus", "click QuantityRow/Minus");
            Assert.Equal("Flint arrow x60", RecipeName(host));

            Support.Run(host, "select Club");
            EnterQuantity(host, "2");
            Assert.Equal("Club x2", RecipeName(host));
            EnterQuantity(host, "1");
            Support.Run(host, "frames 10");
            Assert.Equal("Club", RecipeName(host));
        }

        [Fact]
        public void SortBreaksNameTiesByTokenTheSameWayEachTime() {
            // An item also shown as "Wood", whose token sorts before $item_wood, joins the chest's
            // two wood stacks.
            Host host = Support.Start();
            Localization.instance.AddWord("item_aaa_wood", "Wood");
            host.Chest.GetInventory().GetAllItems().Add(new ItemDrop.ItemData { m_stack = 99, m_gridPos = new Vector2i(2, 1), m_shared = { m_name = "$item_aaa_wood" } });

            Support.Run(host, "open chest", "click SearchBarPlusChestSort");
            List<string> amounts = Support.Texts(host, "ContainerGrid", "Amount");
            Assert.Equal(new[] { "Feathers", "Flint", "Leather scraps", "Resin", "Stone", "Wood", "Wood", "Wood" }, Support.Texts(host, "ContainerGrid", "Name"));
            Assert.Equal("99", amounts[5]);

            Support.Run(host, "click SearchBarPlusChestSort");
            Assert.Equal(amounts, Support.Texts(host, "ContainerGrid", "Amount"));
        }

        [Fact]
        public void SortLeavesItemsPastTheGridInPlace() {
            // The 5 x 2 chest holds 7 stacks; five more lie below the grid, in row 2.
            Host host = Support.Start();
            List<ItemDrop.ItemData> items = host.Chest.GetInventory().GetAllItems();
            string[] below = { "CookedMeat", "Mead", "Torch", "ShieldWood", "Workbench" };
            for (int x = 0; x < below.Length; x++) {
                items.Add(Stack(below[x], 1, x, 2));
            }

            Support.Run(host, "open chest", "click SearchBarPlusChestSort");

            // The first ten by name fill the grid, those below it among them; the last two keep
            // their places.
            string[] expected = {
                "Cooked meat (0,0)", "Feathers (1,0)", "Flint (2,0)", "Leather scraps (3,0)", "Mead (4,0)",
                "Resin (0,1)", "Stone (1,1)", "Torch (2,1)", "Wood (3,1)", "Wood (4,1)", "Wood shield (3,2)", "Workbench (4,2)",
            };
            Assert.Equal(expected, items.OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x)
                .Select(item => Localization.instance.Localize(item.m_shared.m_name) + " (" + item.m_gridPos.x + "," + item.m_gridPos.y + ")"));
        }

        // --- helpers ---

        private static void SetExcluded(string value) {
            Chainloader.PluginInfos["craftsearch"].Instance.Config["Filters", "ExcludedRecipeCategories"].BoxedValue = value;
        }

        /// <summary>The keys of every filter but those, sorted.</summary>
        private static List<string> FiltersBut(params string[] hidden) =>
            AllFilters.Except(hidden).OrderBy(key => key, StringComparer.Ordinal).ToList();

        /// <summary>The keys of the filter buttons shown, sorted (their places come from the layout).</summary>
        private static List<string> Filters(Host host) {
            return Regex.Matches(host.Run("screen SearchBarPlusRecipeTypeFilters"), "^\\s*SearchBarPlusRecipeType_(.+?) \\[button\\]", RegexOptions.Multiline)
                .Select(match => match.Groups[1].Value).OrderBy(key => key, StringComparer.Ordinal).ToList();
        }

        /// <summary>A new stack of the world's item at a grid position.</summary>
        private static ItemDrop.ItemData Stack(string prefab, int count, int x, int y) {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = count;
            item.m_gridPos = new Vector2i(x, y);
            return item;
        }

        private static void AddRecipe(ItemDrop product) {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + product.name;
            recipe.m_item = product;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>() } };
            ObjectDB.instance.m_recipes.Add(recipe);
        }

        /// <summary>Focuses the quantity field, clears it, types the text and commits it with Enter.</summary>
        private static void EnterQuantity(Host host, string text) {
            Support.Run(host, "focus quantity", "press Backspace", "press Backspace", "press Backspace", "press Backspace");
            if (text.Length > 0) {
                Support.Run(host, "type " + text);
            }
            Support.Run(host, "press Enter");
        }

        private static void AssertQuantity(Host host, string field, string wood) {
            Assert.Equal(new[] { field }, Support.Texts(host, "SearchBarPlusCraftControls", "Text"));
            Assert.Equal(wood, Support.Texts(host, "Description", "res_amount")[0]);
        }

        private static string RecipeName(Host host) => Support.Texts(host, "Description", "RecipeName").Single();
    }
}
