// The example's second plug-in, standing in for another mod that adds items: it puts two items of
// its own into the game's item database, so the main plug-in's mod filter has a real other plug-in
// to find, and can optionally redraw the crafting requirement rows its own way.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ExtraItems {
    [BepInPlugin("example.extraitems", "Extra Items", "1.0.0")]
    public class ExtraItemsPlugin : BaseUnityPlugin {
        private static readonly MethodInfo ObjectDBAwake = AccessTools.Method(typeof(ObjectDB), "Awake");
        private static readonly MethodInfo SetupRequirementList = AccessTools.Method(typeof(InventoryGui), "SetupRequirementList",
            new[] { typeof(int), typeof(Player), typeof(bool), typeof(int) });
        private static readonly FieldInfo RequirementListField = AccessTools.Field(typeof(InventoryGui), "m_recipeRequirementList");
        private static readonly FieldInfo SelectedRecipeField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");

        private Harmony harmony;
        private ConfigEntry<bool> drawRequirementRows;
        private bool rowsPatched;

        private void Awake() {
            harmony = new Harmony("example.extraitems");
            harmony.Patch(ObjectDBAwake, postfix: new HarmonyMethod(typeof(ExtraItemsPlugin), nameof(ObjectDBAwakePostfix)));
            drawRequirementRows = Config.Bind("Compatibility", "DrawRequirementRows", false,
                "Draw the crafting requirement rows this plug-in's way (have/need).");
            drawRequirementRows.SettingChanged += OnDrawRequirementRowsChanged;
            SyncRequirementRowsPatch();
        }

        private void OnDestroy() {
            drawRequirementRows.SettingChanged -= OnDrawRequirementRowsChanged;
            // Lib.Harmony has no UnpatchSelf; UnpatchAll with our own id removes only this plug-in's patches.
            harmony.UnpatchAll(harmony.Id);
            rowsPatched = false;
        }

        private void OnDrawRequirementRowsChanged(object sender, EventArgs args) => SyncRequirementRowsPatch();

        /// <summary>Patches or unpatches only the requirement-row postfix to follow the setting.</summary>
        private void SyncRequirementRowsPatch() {
            bool wanted = drawRequirementRows.Value;
            if (wanted == rowsPatched || SetupRequirementList == null) {
                return;
            }
            if (wanted) {
                harmony.Patch(SetupRequirementList, postfix: new HarmonyMethod(typeof(ExtraItemsPlugin), nameof(RequirementRowsPostfix)));
            } else {
                harmony.Unpatch(SetupRequirementList, HarmonyPatchType.Postfix, harmony.Id);
            }
            rowsPatched = wanted;
        }

        // Not inlined, so this frame (in this assembly) is on the stack when UpdateRegisters runs:
        // that is how the main plug-in tells these items came from this plug-in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ObjectDBAwakePostfix() {
            ObjectDB db = ObjectDB.instance;
            if (db == null) {
                return;
            }
            if (Localization.instance != null) {
                Localization.instance.AddWord("item_frostblade", "Frost Blade");
                Localization.instance.AddWord("item_frostblade_description", "A blade of winter ice.");
                Localization.instance.AddWord("item_glowcapstew", "Glowcap Stew");
                Localization.instance.AddWord("item_glowcapstew_description", "Warm and faintly glowing.");
            }
            AddItem(db.m_items, "FrostBlade", "$item_frostblade", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, 3f);
            AddItem(db.m_items, "GlowcapStew", "$item_glowcapstew", ItemDrop.ItemData.ItemType.Consumable, 10, 1f);
            db.UpdateRegisters();
        }

        /// <summary>Adds a plain item prefab, once; its description token is the name token + "_description".</summary>
        private static void AddItem(List<GameObject> items, string prefabName, string token, ItemDrop.ItemData.ItemType type,
            int maxStack, float weight) {
            if (items.Exists(item => item != null && item.name == prefabName)) {
                return;
            }
            var prefab = new GameObject(prefabName);
            ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = token;
            shared.m_description = token + "_description";
            shared.m_itemType = type;
            shared.m_maxStackSize = maxStack;
            shared.m_weight = weight;
            items.Add(prefab);
        }

        /// <summary>Rewrites each shown requirement row's amount from "need" to "have/need".</summary>
        private static void RequirementRowsPostfix(InventoryGui __instance, int quality, Player player) {
            var rows = RequirementListField?.GetValue(__instance) as GameObject[];
            object selected = SelectedRecipeField?.GetValue(__instance);
            var recipe = selected?.GetType().GetProperty("Recipe")?.GetValue(selected) as Recipe;
            if (rows == null || recipe == null || recipe.m_resources == null || player == null) {
                return;
            }
            Inventory inventory = player.GetInventory();
            int row = 0;
            // Rows are filled in order, one per requirement that needs any at this quality.
            foreach (Piece.Requirement requirement in recipe.m_resources) {
                if (requirement?.m_resItem == null || requirement.GetAmount(quality) <= 0) {
                    continue;
                }
                if (row >= rows.Length) {
                    break;
                }
                GameObject rowObject = rows[row++];
                if (rowObject == null || !rowObject.activeSelf) {
                    continue;
                }
                Transform amountChild = rowObject.transform.Find("res_amount");
                TMP_Text amount = amountChild != null ? amountChild.GetComponent<TMP_Text>() : null;
                if (amount == null || !amount.gameObject.activeSelf || !int.TryParse(amount.text, out int need)) {
                    continue;
                }
                int have = inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name, -1, true);
                amount.text = have + "/" + need;
            }
        }
    }
}
