using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CraftSearch {
    /// <summary>
    /// Dims the open container's items that do not match the chest search. Every colour it changes
    /// is remembered, so Restore can put the grid back as drawn.
    /// </summary>
    public static class ChestFilter {
        private const float DimRgb = 0.35f;
        private const float DimAlpha = 0.5f;

        /// <summary>
        /// Each dimmed graphic with its colour before Apply and the dimmed colour Apply set. The
        /// dimmed colour tells whether a grid redraw has already put the graphic back.
        /// </summary>
        private static readonly Dictionary<Graphic, Change> Dimmed = new Dictionary<Graphic, Change>();

        /// <summary>
        /// Restores first, so a second Apply never dims twice. A blank query, or no open
        /// container, leaves the grid as drawn.
        /// </summary>
        public static void Apply(InventoryGui gui, string query) {
            if (!gui) {
                return;
            }

            Restore(gui);
            if (string.IsNullOrWhiteSpace(query) || !gui.IsContainerOpen()) {
                return;
            }

            InventoryGrid grid = gui.ContainerGrid;
            Inventory inventory = grid ? grid.GetInventory() : null;
            if (inventory == null || grid.m_elements == null) {
                return;
            }

            SearchQuery parsed = SearchText.Parse(query);
            foreach (InventoryGrid.Element element in grid.m_elements) {
                if (element == null) {
                    continue;
                }

                ItemDrop.ItemData item = inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
                if (item == null || item.m_shared == null) {
                    continue;
                }

                string token = item.m_shared.m_name;
                string shown = Localization.instance != null ? Localization.instance.Localize(token) : token;
                if (SearchText.Matches(shown ?? token, token, parsed)) {
                    continue;
                }

                Dim(element.m_icon);
                Dim(element.m_name);
                Dim(element.m_amount);
            }
        }

        /// <summary>
        /// Puts back the colours Apply changed on graphics that still exist and still show the
        /// dimmed colour, then forgets them all.
        /// </summary>
        public static void Restore(InventoryGui gui) {
            if (!gui) {
                return;
            }

            foreach (KeyValuePair<Graphic, Change> entry in Dimmed) {
                if (entry.Key && entry.Key.color.Equals(entry.Value.Dimmed)) {
                    entry.Key.color = entry.Value.Original;
                }
            }

            Dimmed.Clear();
        }

        private static void Dim(Graphic graphic) {
            if (!graphic || Dimmed.ContainsKey(graphic)) {
                return;
            }

            Color original = graphic.color;
            Color dimmed = new Color(original.r * DimRgb, original.g * DimRgb, original.b * DimRgb, original.a * DimAlpha);
            Dimmed[graphic] = new Change { Original = original, Dimmed = dimmed };
            graphic.color = dimmed;
        }

        private struct Change {
            internal Color Original;
            internal Color Dimmed;
        }
    }
}
