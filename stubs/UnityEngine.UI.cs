// Stand-in for Unity UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems): a plain
// replacement written from this project's callers so the plug-in can run outside the game. The
// widgets hold their settings; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events {
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Only runtime listeners exist here; unlike Unity, there is no RemoveListener or
    /// RemoveAllListeners and no persistent listeners.
    /// </summary>
    public class UnityEvent {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) =>
            this.listeners.Add(call ?? throw new ArgumentNullException(nameof(call)));

        // Listeners added or removed while it runs take effect from the next Invoke.
        public void Invoke() {
            foreach (UnityAction listener in this.listeners.ToArray()) {
                listener();
            }
        }
    }

    public class UnityEvent<T0> {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) =>
            this.listeners.Add(call ?? throw new ArgumentNullException(nameof(call)));

        public void Invoke(T0 arg0) {
            foreach (UnityAction<T0> listener in this.listeners.ToArray()) {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.EventSystems {
    public interface IEventSystemHandler {
    }

    public interface IPointerEnterHandler : IEventSystemHandler {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler {
        void OnPointerExit(PointerEventData eventData);
    }

    // Components told when the event system's selection moves to or from their object (the text
    // input field focuses and unfocuses with it, as in Unity).
    internal interface ISelectionListener {
        void OnSelected();
        void OnDeselected();
    }

    public class BaseEventData {
        internal readonly EventSystem eventSystem;

        public BaseEventData(EventSystem eventSystem) {
            this.eventSystem = eventSystem;
        }
    }

    public class PointerEventData : BaseEventData {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) {
        }

        public GameObject pointerEnter { get; set; }
    }

    public class EventSystem : MonoBehaviour {
        private GameObject selected;

        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject => this.selected;

        /// <summary>
        /// Unlike Unity, which refuses a selection change made inside a select or deselect handler,
        /// a handler here may change the selection again.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) {
            if (ReferenceEquals(selected, this.selected)) {
                return;
            }

            GameObject previous = this.selected;
            this.selected = selected;
            if (previous) {
                foreach (ISelectionListener listener in previous.GetComponents<ISelectionListener>()) {
                    listener.OnDeselected();
                }
            }
            // Only if a deselect handler did not already move the selection elsewhere.
            if (selected && ReferenceEquals(this.selected, selected)) {
                foreach (ISelectionListener listener in selected.GetComponents<ISelectionListener>()) {
                    listener.OnSelected();
                }
            }
        }

        protected virtual void OnEnable() {
            current = this;
        }

        protected virtual void OnDisable() {
            if (ReferenceEquals(current, this)) {
                current = null;
            }
        }

        protected virtual void OnDestroy() {
            if (ReferenceEquals(current, this)) {
                current = null;
            }
        }
    }
}

namespace UnityEngine.UI {
    public class Graphic : MonoBehaviour {
        public virtual Color color { get; set; } = Color.white;
        public virtual Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => this.transform as RectTransform;
    }

    public class MaskableGraphic : Graphic {
    }

    public class Image : MaskableGraphic {
        public enum Type { Simple }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
    }

    public struct ColorBlock {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.961f, 0.961f, 0.961f, 1f),
            pressedColor = new Color(0.784f, 0.784f, 0.784f, 1f),
            selectedColor = new Color(0.961f, 0.961f, 0.961f, 1f),
            disabledColor = new Color(0.784f, 0.784f, 0.784f, 0.502f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public struct SpriteState {
    }

    public class AnimationTriggers {
    }

    public struct Navigation {
        public enum Mode { Automatic }

        public Mode mode { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : MonoBehaviour {
        public enum Transition { ColorTint }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public AnimationTriggers animationTriggers { get; set; } = new AnimationTriggers();
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Graphic targetGraphic { get; set; }

        // False when switched off here or by an enabled CanvasGroup on this object or a parent.
        public bool IsInteractable() {
            if (!this.interactable) {
                return false;
            }

            // Unlike Unity, the walk does not stop at a group that ignores parent groups, so a
            // non-interactable group above it still disables this control.
            for (Transform current = this.transform; current; current = current.parent) {
                foreach (CanvasGroup group in current.GetComponents<CanvasGroup>()) {
                    if (group.enabled && !group.interactable) {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Nothing here invokes onClick; unlike Unity's Button, which fires it on a click or submit,
    /// callers must call Invoke.
    /// </summary>
    public class Button : Selectable {
        public class ButtonClickedEvent : Events.UnityEvent {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Scrollbar : Selectable {
    }

    public class ScrollRect : MonoBehaviour {
        public RectTransform content { get; set; }
        /// <summary>
        /// Kept as given; unlike Unity, which derives it from the content bounds and moves the
        /// content when set, nothing moves here.
        /// </summary>
        public float verticalNormalizedPosition { get; set; } = 1f;
        public Vector2 velocity { get; set; }

        public void StopMovement() => this.velocity = Vector2.zero;
    }

    public class RectMask2D : MonoBehaviour {
    }

    public class LayoutElement : MonoBehaviour {
        public bool ignoreLayout { get; set; }
    }
}
