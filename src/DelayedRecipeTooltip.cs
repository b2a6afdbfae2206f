using UnityEngine;
using UnityEngine.EventSystems;

namespace CraftSearch {
    /// <summary>
    /// Holds back a button's tooltip until the pointer has rested on the button for a while. A
    /// pointer that leaves sooner shows none.
    /// </summary>
    public sealed class DelayedRecipeTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
        private UITooltip tooltip;
        private float delay;
        private float rested;
        private bool counting;
        private bool shown;

        /// <summary>
        /// Disables the tooltip, so it gets no pointer events of its own until this shows it.
        /// </summary>
        public void Configure(UITooltip tooltip, float seconds) {
            this.Stop();
            this.tooltip = tooltip;
            this.delay = Mathf.Max(0f, seconds);
            if (this.tooltip) {
                this.tooltip.enabled = false;
            }
        }

        public void OnPointerEnter(PointerEventData eventData) {
            if (this.shown) {
                return;
            }

            this.rested = 0f;
            this.counting = true;
            if (this.delay <= 0f) {
                this.Show();
            }
        }

        public void OnPointerExit(PointerEventData eventData) {
            this.Stop();
        }

        private void Update() {
            if (!this.counting) {
                return;
            }

            this.rested += Time.unscaledDeltaTime;
            if (this.rested >= this.delay) {
                this.Show();
            }
        }

        private void OnDisable() {
            this.Stop();
        }

        private void Show() {
            this.counting = false;
            if (!this.tooltip) {
                return;
            }

            this.tooltip.enabled = true;
            this.shown = true;
            this.tooltip.OnPointerEnter(new PointerEventData(EventSystem.current));
        }

        /// <summary>
        /// Stops counting and, if the tooltip is showing, hides and disables it again.
        /// </summary>
        private void Stop() {
            this.counting = false;
            this.rested = 0f;
            if (!this.shown) {
                return;
            }

            this.shown = false;
            if (this.tooltip) {
                this.tooltip.OnPointerExit(new PointerEventData(EventSystem.current));
                this.tooltip.enabled = false;
            }
        }
    }
}
