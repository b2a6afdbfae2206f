using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CraftSearch {
    /// <summary>
    /// Tells which loaded plug-in added an item to the game. Items are noted as they enter the
    /// game's item database, with the plug-in found on the call stack at that moment. The game's
    /// own items give "".
    /// </summary>
    public static class ModSourceResolver {
        /// <summary>
        /// Owner names noted by the UpdateRegisters patch, by item GameObject and by its name.
        /// </summary>
        private static readonly Dictionary<GameObject, string> OwnerByObject = new Dictionary<GameObject, string>();
        private static readonly Dictionary<string, string> OwnerByName = new Dictionary<string, string>();
        /// <summary>
        /// Results of GetModNameCached, so each item is resolved once.
        /// </summary>
        private static readonly Dictionary<GameObject, string> Resolved = new Dictionary<GameObject, string>();

        /// <summary>
        /// Only what was noted for the item's GameObject, else "".
        /// </summary>
        public static string GetModNameFast(ItemDrop item) {
            if (!item) {
                return string.Empty;
            }

            return OwnerByObject.TryGetValue(item.gameObject, out string owner) ? owner : string.Empty;
        }

        /// <summary>
        /// Noted owner, else the owner noted for an item of the same GameObject name, else "". The
        /// result is kept for the GameObject.
        /// </summary>
        public static string GetModNameCached(ItemDrop item) {
            if (!item) {
                return string.Empty;
            }

            GameObject itemObject = item.gameObject;
            if (Resolved.TryGetValue(itemObject, out string owner)) {
                return owner;
            }

            if (!OwnerByObject.TryGetValue(itemObject, out owner) &&
                !OwnerByName.TryGetValue(itemObject.name ?? string.Empty, out owner)) {
                owner = string.Empty;
            }

            Resolved[itemObject] = owner;
            return owner;
        }

        /// <summary>
        /// Notes every item of the database not noted yet. The stack is walked once per call, and
        /// only when there is a new item.
        /// </summary>
        private static void NoteNewItems(ObjectDB database) {
            if (!database || database.m_items == null) {
                return;
            }

            string owner = null;
            foreach (GameObject itemObject in database.m_items) {
                if (!itemObject || OwnerByObject.ContainsKey(itemObject)) {
                    continue;
                }

                owner = owner ?? FindCallingPlugin();
                OwnerByObject[itemObject] = owner;
                // A result cached before the item was noted would hide its owner.
                Resolved.Remove(itemObject);
                string name = itemObject.name ?? string.Empty;
                if (!OwnerByName.TryGetValue(name, out string named) || named.Length == 0) {
                    OwnerByName[name] = owner;
                }
            }
        }

        /// <summary>
        /// The Name of the loaded plug-in whose assembly is nearest on the call stack, skipping
        /// this plug-in and Harmony. "" when no plug-in is on the stack.
        /// </summary>
        private static string FindCallingPlugin() {
            Dictionary<Assembly, string> plugins = new Dictionary<Assembly, string>();
            if (Chainloader.PluginInfos != null) {
                foreach (PluginInfo info in Chainloader.PluginInfos.Values) {
                    BaseUnityPlugin instance = info?.Instance;
                    if (instance is null || info.Metadata == null) {
                        continue;
                    }

                    Assembly assembly = instance.GetType().Assembly;
                    if (!plugins.ContainsKey(assembly)) {
                        plugins[assembly] = info.Metadata.Name ?? string.Empty;
                    }
                }
            }

            if (plugins.Count == 0) {
                return string.Empty;
            }

            Assembly own = typeof(ModSourceResolver).Assembly;
            Assembly harmony = typeof(Harmony).Assembly;
            StackFrame[] frames = new StackTrace(false).GetFrames();
            if (frames == null) {
                return string.Empty;
            }

            foreach (StackFrame frame in frames) {
                Type declaringType = frame?.GetMethod()?.DeclaringType;
                if (declaringType == null) {
                    continue;
                }

                Assembly assembly = declaringType.Assembly;
                if (assembly == own || assembly == harmony) {
                    continue;
                }

                if (plugins.TryGetValue(assembly, out string name)) {
                    return name;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// UpdateRegisters runs whenever items were added to the database, by the game or by a
        /// plug-in, so the caller at that moment is the items' owner.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
        internal static class UpdateRegistersPatch {
            private static void Prefix(ObjectDB __instance) {
                try {
                    NoteNewItems(__instance);
                } catch (Exception error) {
                    if (Plugin.Instance) {
                        Plugin.Instance.Report(error);
                    }
                }
            }
        }
    }
}
