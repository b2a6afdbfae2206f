using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CraftSearch {
    /// <summary>
    /// The Harmony patches through which the game's inventory screen reaches the SearchBar.
    /// Plugin applies every class here with PatchAll and removes them on unload.
    /// </summary>
    internal static class Patches {
        /// <summary>
        /// Adds the bar once the game's inventory screen exists. A failed Initialize is reported
        /// and the component removed, so the game's own screen works on.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        private static class AddBar {
            private static void Postfix(InventoryGui __instance) {
                SearchBar bar = __instance.gameObject.AddComponent<SearchBar>();
                try {
                    bar.Initialize(__instance);
                    Plugin.Bar = bar;
                } catch (Exception error) {
                    Plugin.Instance.Report(error);
                    UnityEngine.Object.Destroy(bar);
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        private static class Shown {
            private static void Postfix(Container container) {
                if (!Plugin.Bar) {
                    return;
                }

                Plugin.Bar.OnInventoryShown();
                if (container) {
                    Plugin.Bar.RefreshContainerFilter();
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static class Hidden {
            private static void Postfix() {
                if (Plugin.Bar) {
                    Plugin.Bar.OnInventoryHidden();
                }
            }
        }

        /// <summary>
        /// Every recipe the game lists is registered for the filters first; one that fails the
        /// selected filter or the search text is left out of the list. The filters, shown only
        /// with the bar, apply only while EnableCraftSearch is on too.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
        private static class FilterRecipe {
            private static bool Prefix(Recipe recipe) {
                SearchBar bar = Plugin.Bar;
                if (!bar) {
                    return true;
                }

                bar.RegisterRecipeType(recipe);
                if (Plugin.EnableCraftSearch.Value && Plugin.EnableRecipeTypeFilters.Value && !bar.MatchesRecipeType(recipe)) {
                    return false;
                }

                if (!Plugin.EnableCraftSearch.Value || !recipe || !recipe.m_item) {
                    return true;
                }

                string token = recipe.m_item.m_itemData.m_shared.m_name;
                string shown = Localization.instance != null ? Localization.instance.Localize(token) : token;
                return SearchText.Matches(shown, token, bar.GetParsedCraftQuery(bar.CraftQuery));
            }
        }

        /// <summary>
        /// While the bar is typing the game's key reads get nothing; while the bar's quantity row
        /// is in charge the multi-craft modifier reads as up.
        /// </summary>
        [HarmonyPatch]
        private static class GameKeys {
            private static IEnumerable<MethodBase> TargetMethods() {
                yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton));
                yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown));
            }

            private static bool Prefix(string name, ref bool __result) {
                SearchBar bar = Plugin.Bar;
                if (bar && (bar.Typing || (bar.IgnoreCraftModifier && (name == "AltPlace" || name == "JoyLStick")))) {
                    __result = false;
                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "SetupRequirementList")]
        private static class RequirementAmount {
            private static void Prefix(InventoryGui __instance, ref int num) {
                if (Plugin.Bar && Plugin.Bar.TryGetCustomCraftRequirementAmount(__instance, out int amount)) {
                    num = amount;
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        private static class CraftPressed {
            private static void Prefix(InventoryGui __instance) {
                if (Plugin.Bar) {
                    Plugin.Bar.BlurTextInputsForCraft(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static class RecipeUpdated {
            private static void Postfix() {
                if (Plugin.Bar) {
                    Plugin.Bar.RefreshCraftActionState();
                    Plugin.Bar.SyncNativeQuantityFields();
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedRecipe")]
        private static class RecipeSelected {
            private static void Postfix() {
                if (Plugin.Bar) {
                    Plugin.Bar.RefreshCraftControls(true);
                }
            }
        }

        [HarmonyPatch(typeof(Localization), nameof(Localization.SetLanguage))]
        private static class LanguageChanged {
            private static void Postfix() {
                if (Plugin.Bar) {
                    Plugin.Bar.RefreshLanguage();
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        private static class GridRedrawn {
            private static void Postfix(InventoryGrid __instance) {
                if (Plugin.Bar && InventoryGui.instance && __instance == InventoryGui.instance.ContainerGrid) {
                    Plugin.Bar.NotifyContainerGridUpdated();
                }
            }
        }

        /// <summary>
        /// The game's crafting step crafts the pending batch: its reads of m_multiCrafting and
        /// m_multiCraftAmount go through the bar, and the batch is completed after the outermost
        /// call, also when it throws.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class Crafting {
            private static void Prefix(InventoryGui __instance) {
                if (Plugin.Bar) {
                    Plugin.Bar.EnterNativeDoCrafting();
                    Plugin.CraftDebug("DoCrafting-enter " + Plugin.Bar.CraftDebugState(__instance));
                }
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
                FieldInfo multiCrafting = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");
                FieldInfo multiCraftAmount = AccessTools.Field(typeof(InventoryGui), "m_multiCraftAmount");
                foreach (CodeInstruction instruction in instructions) {
                    if (instruction.LoadsField(multiCrafting)) {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(SearchBar), nameof(SearchBar.GetDoCraftingMultiFlag));
                    } else if (instruction.LoadsField(multiCraftAmount)) {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(SearchBar), nameof(SearchBar.GetDoCraftingAmount));
                    }
                    yield return instruction;
                }
            }

            private static void Finalizer(InventoryGui __instance) {
                SearchBar bar = Plugin.Bar;
                if (!bar) {
                    return;
                }

                bar.ExitNativeDoCrafting();
                Plugin.CraftDebug("DoCrafting-exit " + bar.CraftDebugState(__instance));
                if (!bar.IsNativeDoCrafting) {
                    bar.CompletePendingCraftBatch(__instance);
                }
            }
        }
    }
}
