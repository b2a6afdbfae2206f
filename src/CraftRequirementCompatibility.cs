using System.Reflection;
using HarmonyLib;

namespace CraftSearch {
    /// <summary>
    /// Detects another plug-in that draws the game's requirement rows itself, so this plug-in
    /// leaves those rows alone.
    /// </summary>
    public static class CraftRequirementCompatibility {
        private static readonly MethodInfo SetupRequirementListMethod =
            AccessTools.Method(typeof(InventoryGui), "SetupRequirementList");

        /// <summary>
        /// True when InventoryGui.SetupRequirementList carries a Harmony patch of any owner other
        /// than this plug-in. Read each time, since plug-ins may patch late.
        /// </summary>
        public static bool HasExternalProvider {
            get {
                if (SetupRequirementListMethod == null) {
                    return false;
                }

                HarmonyLib.Patches patches = Harmony.GetPatchInfo(SetupRequirementListMethod);
                if (patches == null) {
                    return false;
                }

                foreach (string owner in patches.Owners) {
                    if (owner != Plugin.PluginGuid) {
                        return true;
                    }
                }

                return false;
            }
        }
    }
}
