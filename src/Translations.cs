using System;
using System.Collections.Generic;

namespace CraftSearch {
    /// <summary>
    /// The plug-in's own texts in English and German. The language is the game's selected language
    /// name: "German" (any case) gives German, anything else English.
    /// </summary>
    public static class Translations {
        /// <summary>
        /// Each entry holds the English text first and the German text second.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) {
                { "placeholder", new[] { "Search...", "Suchen..." } },
                { "create", new[] { "Create", "Herstellen" } },
                { "cancel", new[] { "Cancel", "Abbrechen" } },
                { "category:all", new[] { "All", "Alle" } },
                { "category:weapons", new[] { "Weapons", "Waffen" } },
                { "category:armor", new[] { "Armor", "Rüstung" } },
                { "category:consumables", new[] { "Consumables", "Verbrauchsgüter" } },
                { "category:construction", new[] { "Construction", "Bauwerke" } },
                { "category:other", new[] { "Other", "Sonstiges" } },
            };

        public static string Placeholder(string lang) {
            return Text(lang, "placeholder");
        }

        public static string Create(string lang) {
            return Text(lang, "create");
        }

        /// <summary>
        /// The craft button's label: Create while idle, Cancel while crafting.
        /// </summary>
        public static string CraftAction(string lang, bool crafting) {
            return Text(lang, crafting ? "cancel" : "create");
        }

        /// <summary>
        /// The tooltip of a recipe filter button. Category keys are translated. A "mod:" key, or
        /// any key not in the table, gives the tooltip passed in.
        /// </summary>
        public static string RecipeFilter(string lang, string key, string tooltip) {
            if (key == null || !key.StartsWith("category:", StringComparison.OrdinalIgnoreCase) ||
                !Texts.ContainsKey(key)) {
                return tooltip;
            }

            return Text(lang, key);
        }

        private static string Text(string lang, string key) {
            string[] texts = Texts[key];
            return string.Equals(lang, "German", StringComparison.OrdinalIgnoreCase) ? texts[1] : texts[0];
        }
    }
}
