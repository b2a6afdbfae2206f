// Stand-in for TextMeshPro (TMPro): a plain replacement written from this project's callers so
// the plug-in can run outside the game. Texts hold their settings without drawing, fonts know
// which characters they hold, and the input field edits its text from the keys the host feeds
// through UnityEngine.Input.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro {
    public class TMP_FontAsset : ScriptableObject {
        private readonly HashSet<char> characters = new HashSet<char>();

        public TMP_FontAsset(string characters) {
            this.characters.UnionWith(characters ?? string.Empty);
        }

        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        // tryAddCharacter never adds a character in this stand-in.
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            this.HasCharacter(character, searchFallbacks, new HashSet<TMP_FontAsset>(ReferenceEqualityComparer.Instance));

        // The visited set keeps a fallback cycle from looping.
        private bool HasCharacter(char character, bool searchFallbacks, HashSet<TMP_FontAsset> visited) {
            if (this.characters.Contains(character)) {
                return true;
            }

            if (!searchFallbacks || !visited.Add(this) || this.fallbackFontAssetTable is null) {
                return false;
            }

            foreach (TMP_FontAsset fallback in this.fallbackFontAssetTable) {
                if (fallback && fallback.HasCharacter(character, true, visited)) {
                    return true;
                }
            }
            return false;
        }
    }

    public static class TMP_Settings {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    /// <summary>
    /// Only two of TMP's alignments exist here, unlike the full set of horizontal and vertical
    /// combinations.
    /// </summary>
    public enum TextAlignmentOptions {
        TopLeft, Center,
    }

    public class TMP_Text : MaskableGraphic {
        private string textValue = string.Empty;

        public virtual string text {
            get => this.textValue;
            set => this.textValue = value ?? string.Empty;
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text {
    }

    // Keys are handled once a frame in EngineLoop's input phase while the field is focused,
    // active and interactable: Backspace, then the typed characters, then Return/KeypadEnter.
    public class TMP_InputField : Selectable, IFrameInput, ISelectionListener {
        /// <summary>
        /// MultiLineSubmit is missing, unlike TMP, so every line type but MultiLineNewline submits
        /// on Return.
        /// </summary>
        public enum LineType { SingleLine, MultiLineNewline }

        /// <summary>
        /// Only two of TMP's content types exist here; the real enum also has decimal,
        /// alphanumeric, name, email, password, pin and custom types.
        /// </summary>
        public enum ContentType {
            Standard, IntegerNumber,
        }

        public class OnChangeEvent : UnityEvent<string> {
        }

        public class SubmitEvent : UnityEvent<string> {
        }

        private string currentText = string.Empty;
        private TMP_Text textComponentValue;
        private Graphic placeholderValue;
        private int caret;
        private int anchor;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public RectTransform textViewport { get; set; }
        public LineType lineType { get; set; } = LineType.SingleLine;
        public int characterLimit { get; set; }
        public bool richText { get; set; } = true;
        public ContentType contentType { get; set; } = ContentType.Standard;
        public bool isFocused { get; private set; }

        public TMP_Text textComponent {
            get => this.textComponentValue;
            set {
                this.textComponentValue = value;
                this.UpdateDisplay();
            }
        }

        public Graphic placeholder {
            get => this.placeholderValue;
            set {
                this.placeholderValue = value;
                this.UpdateDisplay();
            }
        }

        public string text {
            get => this.currentText;
            set => this.ApplyText(value, true, null);
        }

        public void SetTextWithoutNotify(string input) => this.ApplyText(input, false, null);

        // The caret and the selection anchor move independently; the selection lies between them.
        public int stringPosition {
            get => this.caret;
            set => this.caret = this.ClampPosition(value);
        }

        public int selectionStringAnchorPosition {
            get => this.anchor;
            set => this.anchor = this.ClampPosition(value);
        }

        // Focuses at once (Unity waits a frame) with the caret at the end of the text.
        public void ActivateInputField() {
            if (!this.isActiveAndEnabled || !this.IsInteractable()) {
                return;
            }

            this.isFocused = true;
            this.caret = this.anchor = this.currentText.Length;
            EventSystem system = EventSystem.current;
            if (system) {
                system.SetSelectedGameObject(this.gameObject);
            }
        }

        public void DeactivateInputField(bool clearSelection = false) {
            if (!this.isFocused) {
                return;
            }

            this.isFocused = false;
            if (clearSelection) {
                this.anchor = this.caret;
            }
            this.onEndEdit.Invoke(this.currentText);
        }

        protected virtual void OnDisable() {
            this.DeactivateInputField();
        }

        void ISelectionListener.OnSelected() {
            if (!this.isFocused) {
                this.ActivateInputField();
            }
        }

        void ISelectionListener.OnDeselected() {
            this.DeactivateInputField();
        }

        void IFrameInput.ProcessFrameInput() {
            if (!this.isFocused || !this.isActiveAndEnabled || !this.IsInteractable()) {
                return;
            }

            // Backspace is the only editing key read; unlike TMP_InputField, Delete, the arrow
            // keys, Home, End and copy or paste shortcuts do nothing here.
            if (Input.GetKeyDown(KeyCode.Backspace)) {
                int start = Math.Min(this.caret, this.anchor);
                int end = Math.Max(this.caret, this.anchor);
                if (start == end && start > 0) {
                    start--;
                }
                if (start != end) {
                    this.ApplyText(this.currentText.Remove(start, end - start), true, start);
                }
            }

            foreach (char character in Input.inputString) {
                if (!this.isFocused) {
                    return; // a listener dropped focus
                }
                if (!char.IsControl(character)) {
                    this.Insert(character);
                }
            }

            if (this.isFocused && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) {
                if (this.lineType == LineType.MultiLineNewline) {
                    this.Insert('\n');
                    return;
                }

                this.onSubmit.Invoke(this.currentText);
                if (this.isFocused) {
                    this.DeactivateInputField();
                }
            }
        }

        // Replaces the selection with the character, unless the limit or the content type refuses it.
        private void Insert(char character) {
            int start = Math.Min(this.caret, this.anchor);
            int end = Math.Max(this.caret, this.anchor);
            string rest = this.currentText.Remove(start, end - start);
            if ((this.characterLimit > 0 && rest.Length >= this.characterLimit) || !this.Accepts(character, start, rest)) {
                return;
            }
            this.ApplyText(rest.Insert(start, character.ToString()), true, start + 1);
        }

        // Only IntegerNumber is checked: digits, and one '-' at the very start.
        private bool Accepts(char character, int position, string rest) {
            if (this.contentType != ContentType.IntegerNumber) {
                return true;
            }

            bool signFirst = rest.Length > 0 && rest[0] == '-';
            if (character == '-') {
                return position == 0 && !signFirst;
            }
            return character >= '0' && character <= '9' && !(position == 0 && signFirst);
        }

        // The single path for every text change, typed or set.
        private void ApplyText(string value, bool notify, int? caretAfter) {
            value ??= string.Empty;
            if (this.characterLimit > 0 && value.Length > this.characterLimit) {
                value = value.Substring(0, this.characterLimit);
            }

            bool changed = !string.Equals(value, this.currentText, StringComparison.Ordinal);
            this.currentText = value;
            if (caretAfter.HasValue) {
                this.caret = this.anchor = caretAfter.Value;
            }
            this.caret = this.ClampPosition(this.caret);
            this.anchor = this.ClampPosition(this.anchor);
            this.UpdateDisplay();
            if (changed && notify) {
                this.onValueChanged.Invoke(value);
            }
        }

        // The text component mirrors the text; the placeholder shows only while it is empty.
        private void UpdateDisplay() {
            if (this.textComponentValue) {
                this.textComponentValue.text = this.currentText;
            }
            if (this.placeholderValue) {
                this.placeholderValue.gameObject.SetActive(this.currentText.Length == 0);
            }
        }

        private int ClampPosition(int position) => Math.Clamp(position, 0, this.currentText.Length);
    }
}
