using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CraftSearch {
    /// <summary>
    /// One instance serves one InventoryGui, held in gui. OnDestroy clears Plugin.Bar only when it
    /// still points at this instance, so a replacement bar registered earlier is left in place.
    /// </summary>
    public sealed class SearchBar : MonoBehaviour {
        /// <summary>
        /// Each handle below is resolved once, when the class is first used. A member the game
        /// lacks resolves to null, which is why nearly every use goes through ?. or an explicit
        /// null test instead of invoking directly.
        /// </summary>
        private static readonly MethodInfo Refresh = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
        private static readonly FieldInfo ContainerField = AccessTools.Field(typeof(InventoryGui), "m_container");
        private static readonly FieldInfo ContainerNameField =
            AccessTools.Field(typeof(InventoryGui), "m_containerName");
        private static readonly FieldInfo ContainerWeightField =
            AccessTools.Field(typeof(InventoryGui), "m_containerWeight");
        private static readonly FieldInfo CraftingField = AccessTools.Field(typeof(InventoryGui), "m_crafting");
        private static readonly MethodInfo InCraftTabMethod = AccessTools.Method(typeof(InventoryGui), "InCraftTab");
        /// <summary>
        /// Used only when InCraftTabMethod is missing; IsCraftTab negates its result, so a true
        /// from this method means the craft tab is not showing.
        /// </summary>
        private static readonly MethodInfo InUpgradeTabMethod =
            AccessTools.Method(typeof(InventoryGui), "InUpradeTab");
        private static readonly FieldInfo CraftTabField = AccessTools.Field(typeof(InventoryGui), "m_tabCraft");
        private static readonly FieldInfo UpgradeTabField = AccessTools.Field(typeof(InventoryGui), "m_tabUpgrade");
        private static readonly FieldInfo GridScrollbarField = AccessTools.Field(typeof(InventoryGrid), "m_scrollbar");
        /// <summary>
        /// Gap kept between the bottom of the chest search bar and the top of the shrunken
        /// container grid in PositionChestSearch, added in world space.
        /// </summary>
        private const float ChestSearchGap = 6f;
        private static readonly FieldInfo RepairButtonField = AccessTools.Field(typeof(InventoryGui), "m_repairButton");
        private static readonly FieldInfo CraftButtonField = AccessTools.Field(typeof(InventoryGui), "m_craftButton");
        private static readonly FieldInfo CraftCancelButtonField = AccessTools.Field(typeof(InventoryGui), "m_craftCancelButton");
        private static readonly FieldInfo CraftProgressPanelField = AccessTools.Field(typeof(InventoryGui), "m_craftProgressPanel");
        private static readonly FieldInfo CraftProgressBarField = AccessTools.Field(typeof(InventoryGui), "m_craftProgressBar");
        /// <summary>
        /// Read once by ConfigureProgressPanel so the progress bar's width can be written back when
        /// the panel returns to its native place.
        /// </summary>
        private static readonly FieldInfo GuiBarWidthField = AccessTools.Field(typeof(GuiBar), "m_width");
        private static readonly FieldInfo CraftTimerField = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
        private static readonly FieldInfo SelectedRecipeField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        private static readonly FieldInfo CraftRecipeField = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        private static readonly FieldInfo MultiCraftingField = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");
        private static readonly FieldInfo MultiCraftAmountField = AccessTools.Field(typeof(InventoryGui), "m_multiCraftAmount");
        private static readonly FieldInfo CraftDurationField = AccessTools.Field(typeof(InventoryGui), "m_craftDuration");
        private static readonly FieldInfo MultiCraftDurationField = AccessTools.Field(typeof(InventoryGui), "m_multiCraftDuration");
        private static readonly FieldInfo TouchMultiCraftingField = AccessTools.Field(typeof(InventoryGui), "m_touchMultiCrafting");
        private static readonly FieldInfo CraftUpgradeItemField = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        private static readonly FieldInfo RecipeNameField = AccessTools.Field(typeof(InventoryGui), "m_recipeName");
        private static readonly FieldInfo RecipeDescriptionField = AccessTools.Field(typeof(InventoryGui), "m_recipeDecription");
        private static readonly FieldInfo RecipeRequirementListField = AccessTools.Field(typeof(InventoryGui), "m_recipeRequirementList");
        /// <summary>
        /// SortContainerByName writes item grid positions straight into this field, bypassing
        /// inventory methods, so the inventory's Changed method and the grid's UpdateGui must be
        /// invoked afterwards.
        /// </summary>
        private static readonly FieldInfo ItemGridPositionField = AccessTools.Field(typeof(ItemDrop.ItemData), "m_gridPos");
        /// <summary>
        /// Resolved with explicit parameter types so the lookup picks the overload with this exact
        /// signature rather than failing or matching another one.
        /// </summary>
        private static readonly MethodInfo InventoryChangedMethod =
            AccessTools.Method(typeof(Inventory), "Changed", new Type[] { typeof(bool), typeof(bool) });
        private static readonly MethodInfo GridUpdateGuiMethod =
            AccessTools.Method(typeof(InventoryGrid), "UpdateGui", new Type[] { typeof(Player), typeof(ItemDrop.ItemData) });
        private static readonly MethodInfo UpdateRecipeMethod =
            AccessTools.Method(typeof(InventoryGui), "UpdateRecipe", new Type[] { typeof(Player), typeof(float) });
        private static readonly MethodInfo SetupRequirementListMethod =
            AccessTools.Method(typeof(InventoryGui), "SetupRequirementList",
                new Type[] { typeof(int), typeof(Player), typeof(bool), typeof(int) });
        private static readonly MethodInfo CraftPressedMethod = AccessTools.Method(typeof(InventoryGui), "OnCraftPressed");
        private static readonly MethodInfo CraftCancelMethod = AccessTools.Method(typeof(InventoryGui), "OnCraftCancelPressed");
        /// <summary>
        /// The owner passed to Initialize; every reflective read and write targets this instance,
        /// and the internal entry points ignore calls for any other InventoryGui.
        /// </summary>
        private InventoryGui gui;
        /// <summary>
        /// Recipe search field; null until Initialize runs, in which case CraftQuery falls back to
        /// the stored plugin text.
        /// </summary>
        private TMP_InputField input;
        private TMP_InputField chestInput;
        private TMP_Text placeholder;
        private TMP_Text chestPlaceholder;
        /// <summary>
        /// The game's recipe list root; its parent ScrollRect becomes scroll, whose top edge is
        /// lowered to make room for the search bar.
        /// </summary>
        private RectTransform recipeList;
        private RectTransform scroll;
        private RectTransform containerRoot;
        /// <summary>
        /// Parent of the search bar and the fallback parent for the filter column, normally the
        /// ScrollRect's own parent.
        /// </summary>
        private Transform craftParent;
        /// <summary>
        /// The ScrollRect's offsetMax as the game set it; every relayout measures from this value
        /// and every restore writes it back.
        /// </summary>
        private Vector2 originalMax;
        private GameObject root;
        private GameObject chestRoot;
        private GameObject craftControls;
        private Button createButton;
        private Button quantityDownButton;
        private Button quantityUpButton;
        private TMP_InputField quantityInput;
        private Button chestSortButton;
        private RectTransform recipeTypeFilterRoot;
        private Button repairButton;
        private TMP_Text recipeTypeSample;
        /// <summary>
        /// Kept sorted by SortRecipeTypeFilters after each insert; that order decides the rows and
        /// columns PositionRecipeTypeFilters assigns.
        /// </summary>
        private readonly List<RecipeTypeFilter> recipeTypeFilters = new List<RecipeTypeFilter>();
        /// <summary>
        /// Set whenever a filter is added or removed or the column's visibility changes;
        /// PositionRecipeTypeFilters clears it after placing the buttons.
        /// </summary>
        private bool recipeTypeFiltersDirty = true;
        /// <summary>
        /// Only one filter can be selected at a time; AllFilterKey means no filtering, and keys are
        /// compared case-insensitively everywhere.
        /// </summary>
        private string selectedRecipeFilterKey;
        /// <summary>
        /// Filter buttons are 28-unit squares with a 3-unit gap. The column sits 48 below the
        /// repair button, and 48 is also the size of the generated category sprites.
        /// </summary>
        private const float RecipeTypeFilterSize = 28f;
        private const float RecipeTypeFilterGap = 3f;
        private const float RecipeTypeFilterOffset = 48f;
        /// <summary>
        /// Mod filters fill columns of at most 20 rows before a new column starts to their right.
        /// </summary>
        private const int RecipeTypeFilterModRows = 20;
        /// <summary>
        /// Built-in keys carry the "category:" prefix; mod filters use "mod:" followed by the mod
        /// name, which IsModFilter tests for.
        /// </summary>
        private const string AllFilterKey = "category:all";
        private const string WeaponsFilterKey = "category:weapons";
        private const string ArmorFilterKey = "category:armor";
        private const string ConsumablesFilterKey = "category:consumables";
        private const string ConstructionFilterKey = "category:construction";
        private const string OtherFilterKey = "category:other";
        private Button nativeCraftButton;
        private Button nativeCraftCancelButton;
        private Transform nativeCraftProgressPanel;
        /// <summary>
        /// The native cancel button is hidden through this CanvasGroup; the flag below records
        /// whether it was added here, so OnDestroy can remove it rather than merely restore the
        /// saved values.
        /// </summary>
        private CanvasGroup nativeCraftCancelCanvasGroup;
        private bool nativeCraftCancelCanvasGroupCreated;
        /// <summary>
        /// Cancel-button CanvasGroup values as they were before hiding, written back by OnDestroy
        /// when the group was not created here.
        /// </summary>
        private float nativeCraftCancelCanvasAlpha = 1f;
        private bool nativeCraftCancelCanvasInteractable = true;
        private bool nativeCraftCancelCanvasBlocksRaycasts = true;
        /// <summary>
        /// Mirrors whether a craft is running, as judged by RefreshCraftActionState from the GUI's
        /// craft timer or the progress panel; while true the Create button acts as Cancel.
        /// </summary>
        private bool craftInProgress;
        /// <summary>
        /// Set by the first ConfigureProgressPanel so the native layout is recorded once and never
        /// overwritten by the custom layout.
        /// </summary>
        private bool progressLayoutCaptured;
        /// <summary>
        /// True while the progress panel sits inside craftControls with the custom anchors;
        /// RestoreNativeProgressLayout clears it.
        /// </summary>
        private bool progressCustomLayoutApplied;
        /// <summary>
        /// Records that the RectMask2D on the progress panel was added here, so the restore removes
        /// only a mask this class created.
        /// </summary>
        private bool progressMaskAdded;
        private Transform progressOriginalParent;
        private int progressOriginalSiblingIndex;
        private Vector2 progressOriginalAnchorMin;
        private Vector2 progressOriginalAnchorMax;
        private Vector2 progressOriginalPivot;
        private Vector2 progressOriginalSizeDelta;
        private Vector2 progressOriginalAnchoredPosition;
        private Vector3 progressOriginalLocalScale;
        private Quaternion progressOriginalLocalRotation;
        /// <summary>
        /// Native progress bar widths, each with a flag saying whether it was read;
        /// RestoreNativeProgressBarWidth takes the larger of the captured ones.
        /// </summary>
        private float progressOriginalGuiBarWidth;
        private bool progressOriginalGuiBarWidthCaptured;
        private float progressOriginalBarRectWidth;
        private bool progressOriginalBarRectWidthCaptured;
        /// <summary>
        /// Hides the native craft button without deactivating it; the flags and values below follow
        /// the same create-or-restore rule as the cancel group.
        /// </summary>
        private CanvasGroup nativeCraftCanvasGroup;
        private bool nativeCraftCanvasGroupCreated;
        private float nativeCraftCanvasAlpha = 1f;
        private bool nativeCraftCanvasInteractable = true;
        private bool nativeCraftCanvasBlocksRaycasts = true;
        /// <summary>
        /// Tracks the current hidden state so SetNativeCraftVisualHidden writes the CanvasGroup
        /// only when the requested state actually changes.
        /// </summary>
        private bool nativeCraftCanvasVisualHidden;
        /// <summary>
        /// Starts true so the first LateUpdate with the craft UI visible runs RefreshCraftControls.
        /// </summary>
        private bool craftControlsDirty = true;
        /// <summary>
        /// Set when quantity crafting is switched off while a craft timer is running; LateUpdate
        /// completes the switch-off once the timer stops, and until then cancel and visual updates
        /// keep working.
        /// </summary>
        private bool quantityDisablePending;
        /// <summary>
        /// Last value of the quantity setting seen, so OnCraftQuantitySettingChanged reacts only to
        /// a real change.
        /// </summary>
        private bool craftQuantitySettingEnabled;
        /// <summary>
        /// The batch size the player chose, kept between 1 and 9999 by every writer.
        /// </summary>
        private int craftQuantity = 1;
        /// <summary>
        /// Batch recorded just before the native craft handler runs; 0 means none is pending.
        /// pendingCraftRecipe ties it to one recipe so a different recipe never picks it up.
        /// </summary>
        private int pendingCraftBatch;
        private Recipe pendingCraftRecipe;
        /// <summary>
        /// Native multi-craft values recorded when the controls are built; DisableCraftQuantityNow
        /// and OnDestroy write them back only when this flag is set.
        /// </summary>
        private bool nativeCraftStateCaptured;
        private bool originalMultiCrafting;
        private int originalMultiCraftAmount = 1;
        /// <summary>
        /// True while the GUI's multi-craft duration holds a value set by SyncCraftDuration;
        /// originalMultiCraftDuration keeps the value to restore.
        /// </summary>
        private bool customCraftDuration;
        private float originalMultiCraftDuration;
        /// <summary>
        /// Nesting depth of the native crafting routine as reported by Enter/ExitNativeDoCrafting;
        /// RefreshCraftControls does nothing while it is above zero.
        /// </summary>
        private int nativeDoCraftingDepth;
        /// <summary>
        /// Category sprites are built on first use and shared by every button with that key;
        /// OnDestroy destroys them together with their textures.
        /// </summary>
        private Sprite weaponCategorySprite;
        private Sprite armorCategorySprite;
        private Sprite consumableCategorySprite;
        private Sprite hammerCategorySprite;
        /// <summary>
        /// Asks LateUpdate to scroll the recipe list to the top once the craft UI is visible; set
        /// on show and on tab switches.
        /// </summary>
        private bool recipeScrollResetPending = true;
        /// <summary>
        /// True while the ScrollRect's top edge is lowered for the search bar; RestoreStationLayout
        /// resets it only when it was applied.
        /// </summary>
        private bool stationLayoutApplied;
        /// <summary>
        /// Forces SetCraftLayout on the next visible frame, for example after a language change
        /// alters sizes.
        /// </summary>
        private bool craftSearchLayoutDirty = true;
        private RectTransform chestGridRect;
        private RectTransform chestScrollbarRect;
        /// <summary>
        /// Grid and scrollbar anchored position and size captured on the first placement after a
        /// container opens; RestoreChestGridPosition writes these back.
        /// </summary>
        private Vector2 chestGridBasePosition;
        private Vector2 chestGridBaseSize;
        private Vector2 chestScrollbarBasePosition;
        private Vector2 chestScrollbarBaseSize;
        /// <summary>
        /// World-space top-left and bottom-left corners of the grid before it was shrunk; the
        /// bottom stays fixed and the top is the upper limit for the new top.
        /// </summary>
        private Vector3 chestGridBaseTop;
        private Vector3 chestGridBaseBottom;
        /// <summary>
        /// Cleared when a container opens, so the base values are captured fresh for each
        /// container.
        /// </summary>
        private bool chestGridPositionCaptured;
        private bool chestScrollbarPositionCaptured;
        /// <summary>
        /// Previous frame's container state, used by UpdateLayout to detect the open and close
        /// transitions.
        /// </summary>
        private bool lastContainerOpen;
        private bool chestLayoutDirty = true;
        /// <summary>
        /// Reused corner buffer that avoids an allocation per call; SharedCorners serves the static
        /// helpers, and both are overwritten by each GetWorldCorners call.
        /// </summary>
        private readonly Vector3[] scratchCorners = new Vector3[4];
        private static readonly Vector3[] SharedCorners = new Vector3[4];
        private bool craftDirty;
        private bool chestDirty;
        private bool hadPlayer;
        /// <summary>
        /// Null means the chest filter has not been applied or must be reapplied; otherwise it
        /// holds the text last passed to ChestFilter.Apply, and UpdateLayout calls Restore only
        /// when it is non-null.
        /// </summary>
        private string lastChestQuery;
        private bool lastInventoryVisible;
        private bool lastChestSearchVisible;
        /// <summary>
        /// Tracks the native craft modifier buttons while quantity crafting is off, so the game's
        /// recipe panel is redrawn once per press or release rather than every frame.
        /// </summary>
        private bool nativeCraftModifierKnown;
        private bool lastNativeCraftModifierDown;
        private bool nativeCraftModifierRefreshPending;
        /// <summary>
        /// Last craft-tab state seen while the UI was visible; a change schedules a recipe scroll
        /// reset.
        /// </summary>
        private bool craftTabKnown;
        private bool lastCraftTab;
        /// <summary>
        /// Exclusion setting as last applied; SyncRecipeTypeFilterConfiguration rebuilds the
        /// filters only when the live value differs.
        /// </summary>
        private string lastExcludedRecipeCategories;
        /// <summary>
        /// One-entry parse cache: the text and its parsed form, compared ordinally in
        /// GetParsedCraftQuery.
        /// </summary>
        private string parsedCraftQueryText;
        private SearchQuery parsedCraftQuery;
        /// <summary>
        /// A Ctrl+Backspace seen in Update is recorded here with the field's text, caret and
        /// selection anchor, then applied in LateUpdate.
        /// </summary>
        private TMP_InputField pendingCtrlBackspaceField;
        private string pendingCtrlBackspaceText;
        private int pendingCtrlBackspaceCaret;
        private int pendingCtrlBackspaceAnchor;

        /// <summary>
        /// Falls back to the stored plugin text while the field does not exist, which covers the
        /// time before Initialize and after the field is destroyed.
        /// </summary>
        public string CraftQuery => this.input ? this.input.text : Plugin.CraftSearchText;
        public string ChestQuery => this.chestInput ? this.chestInput.text : Plugin.ChestSearchText;
        public string Query => this.CraftQuery;

        /// <summary>
        /// Parses a query at most once per distinct text. Repeated calls with the same string, such
        /// as one per recipe while the list is filtered, return the cached object; null is treated
        /// as the empty string, so null and "" share one parse.
        /// </summary>
        internal SearchQuery GetParsedCraftQuery(string query) {
            query = query ?? string.Empty;
            if (this.parsedCraftQuery == null || !string.Equals(this.parsedCraftQueryText, query, StringComparison.Ordinal)) {
                this.parsedCraftQueryText = query;
                this.parsedCraftQuery = SearchText.Parse(query);
            }

            return this.parsedCraftQuery;
        }

        /// <summary>
        /// True only when the craft UI is visible, one of the three fields is active in the
        /// hierarchy and focused, and neither Tab nor Escape is held. While either key is held the
        /// bar reports that it is not typing.
        /// </summary>
        public bool Typing =>
            this.IsCraftUiVisible() && ((this.input && this.input.gameObject.activeInHierarchy &&
                                        this.input.isFocused) ||
                                       (this.chestInput && this.chestInput.gameObject.activeInHierarchy &&
                                        this.chestInput.isFocused) ||
                                       (this.quantityInput && this.quantityInput.gameObject.activeInHierarchy &&
                                        this.quantityInput.isFocused)) &&
           !IsGlobalShortcutPressed();

        /// <summary>
        /// Uses GetKey, so the test holds for every frame the key is down, not only the frame it
        /// was pressed.
        /// </summary>
        private static bool IsGlobalShortcutPressed() {
            return Input.GetKey(KeyCode.Tab) || Input.GetKey(KeyCode.Escape);
        }

        /// <summary>
        /// The inventory being visible is enough; otherwise the bar still counts as visible while
        /// the GUI's crafting panel object is active in the hierarchy.
        /// </summary>
        private bool IsCraftUiVisible() {
            if (InventoryGui.IsVisible()) {
                return true;
            }

            // If the field is missing or holds another type the cast yields null, and Unity's bool
            // conversion turns that into false.
            RectTransform panel = CraftingField?.GetValue(this.gui) as RectTransform;
            return panel && panel.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Resolves the craft tab in order: the GUI's InCraftTab method, else the negated
        /// upgrade-tab method, else the tab objects' active states. With both states known and
        /// different the craft tab's state wins; with only one known it decides (the upgrade state
        /// negated); with neither known the result is true.
        /// </summary>
        private bool IsCraftTab() {
            if (!this.gui) {
                return false;
            }

            try {
                if (InCraftTabMethod != null) {
                    return (bool)InCraftTabMethod.Invoke(this.gui, null);
                }

                if (InUpgradeTabMethod != null) {
                    return !(bool)InUpgradeTabMethod.Invoke(this.gui, null);
                }
            } catch (Exception error) {
                Plugin.Instance.Report(error);
            }

            // Example: craft tab active and upgrade tab inactive gives true; both active falls
            // through to the next test and also gives true because craftActive is known.
            bool? craftActive = ActiveState(CraftTabField?.GetValue(this.gui));
            bool? upgradeActive = ActiveState(UpgradeTabField?.GetValue(this.gui));
            if (craftActive.HasValue && upgradeActive.HasValue && craftActive.Value != upgradeActive.Value) {
                return craftActive.Value;
            }

            if (craftActive.HasValue) {
                return craftActive.Value;
            }

            return upgradeActive.HasValue ? !upgradeActive.Value : true;
        }

        /// <summary>
        /// True while the quantity setting is on and the custom controls are active, meaning the
        /// native craft modifier should not change the amount.
        /// </summary>
        internal bool IgnoreCraftModifier =>
            Plugin.CraftQuantityEnabled && this.craftControls && this.craftControls.activeSelf;
        /// <summary>
        /// Unlike the property below, this does not consult the setting, so it stays true during a
        /// pending switch-off while the controls remain shown.
        /// </summary>
        internal bool IsCustomProductionActive =>
            this.craftControls && this.craftControls.activeSelf && this.IsCraftTab();

        internal bool IsCustomProductionPage =>
            Plugin.CraftQuantityEnabled && this.gui && this.IsCraftUiVisible() && this.IsCraftTab() &&
            this.CurrentRecipe() != null;

        /// <summary>
        /// Reports the batch size to use for the requirement display, at least 1. It fails for any
        /// other InventoryGui, off the craft tab or with no recipe selected; reading the amount
        /// also stores the parsed field value in craftQuantity.
        /// </summary>
        internal bool TryGetCustomCraftRequirementAmount(InventoryGui instance, out int amount) {
            amount = 1;
            if (!Plugin.CraftQuantityEnabled || !this.gui || instance != this.gui || !this.IsCraftUiVisible() ||
                !this.IsCraftTab() || this.CurrentRecipe() == null) {
                return false;
            }

            amount = Mathf.Max(1, this.RequirementDisplayQuantity());
            return true;
        }

        /// <summary>
        /// Returns null for anything that is not a Unity GameObject or Component, so callers can
        /// tell an unknown state from an inactive one.
        /// </summary>
        private static bool? ActiveState(object value) {
            if (value is GameObject gameObject) {
                return gameObject.activeInHierarchy;
            }

            return value is Component component ? (bool?)component.gameObject.activeInHierarchy : null;
        }

        /// <summary>
        /// Must run once before Update and LateUpdate can do useful work. It throws when the recipe
        /// list has no parent ScrollRect. CreateCraftControls runs before CreateChestSortButton and
        /// CreateRecipeTypeFilters because those take their button style from nativeCraftButton,
        /// which it sets.
        /// </summary>
        public void Initialize(InventoryGui owner) {
            this.gui = owner;
            this.craftQuantitySettingEnabled = Plugin.CraftQuantityEnabled;
            // Read without a null check, so a missing m_recipeListRoot field stops initialisation
            // here with an exception.
            this.recipeList = (RectTransform)AccessTools.Field(typeof(InventoryGui), "m_recipeListRoot").GetValue(this.gui);
            ScrollRect scrollRect = this.recipeList.GetComponentInParent<ScrollRect>();
            if (!scrollRect) {
                throw new InvalidOperationException("Recipe ScrollRect not found.");
            }
            this.scroll = (RectTransform)scrollRect.transform;
            // The search bar's parent is the ScrollRect's parent, else the crafting panel, else
            // the GUI itself.
            this.craftParent = this.scroll.parent
                ? this.scroll.parent
                : CraftingField?.GetValue(this.gui) as RectTransform ?? this.gui.transform;
            // Captured before SetCraftLayout lowers the list, so it holds the game's own offset.
            this.originalMax = this.scroll.offsetMax;
            // The container member is accepted as a RectTransform, a GameObject or any Component;
            // each form is reduced to a RectTransform, and if none applies containerRoot stays
            // null and the chest search and sort button are not built.
            object containerValue = ContainerField?.GetValue(this.gui);
            this.containerRoot = containerValue as RectTransform;
            if (!this.containerRoot && containerValue is GameObject containerObject) {
                this.containerRoot = containerObject.GetComponent<RectTransform>();
            }
            if (!this.containerRoot && containerValue is Component containerComponent) {
                this.containerRoot = containerComponent.GetComponent<RectTransform>();
            }
            this.chestGridRect = this.gui.ContainerGrid
                ? this.gui.ContainerGrid.GetComponent<RectTransform>()
                : null;
            this.chestScrollbarRect = this.gui.ContainerGrid
                ? (GridScrollbarField?.GetValue(this.gui.ContainerGrid) as Scrollbar)?.transform as RectTransform
                : null;
            // The Image on root is the bar's background and also the input field's target graphic.
            this.root = new GameObject("SearchBarPlus", typeof(RectTransform), typeof(Image));
            this.root.transform.SetParent(this.craftParent, false);
            this.SetCraftLayout();

            // Labels copy this text's font; when the first text found has none, FindTextSample
            // looks for one that does.
            TMP_Text sample = this.gui.GetComponentInChildren<TMP_Text>(true);
            if (!sample || !sample.font) {
                sample = this.FindTextSample();
            }

            // The RectMask2D clips long queries. The insets leave 10 units on the left and 38 on
            // the right, which clears the 32-wide clear button.
            GameObject textArea = new GameObject("TextArea", typeof(RectTransform), typeof(RectMask2D));
            textArea.transform.SetParent(this.root.transform, false);
            RectTransform textRect = (RectTransform)textArea.transform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(10f, 0f);
            textRect.offsetMax = new Vector2(-38f, 0f);

            TextMeshProUGUI text = Label("Text", textArea.transform, sample);
            this.placeholder = Label("Placeholder", textArea.transform, sample);
            text.fontSize = 17f;
            this.placeholder.fontSize = 17f;

            this.input = this.root.AddComponent<TMP_InputField>();
            this.input.textViewport = textRect;
            this.input.textComponent = text;
            this.input.placeholder = this.placeholder;
            this.input.targetGraphic = this.root.GetComponent<Image>();
            this.input.lineType = TMP_InputField.LineType.SingleLine;
            // Single line, 100 characters, no rich text, so tags typed into the query appear
            // literally.
            this.input.characterLimit = 100;
            this.input.richText = false;
            // SetTextWithoutNotify below does not fire this listener, so loading the saved text
            // does not mark the list dirty.
            this.input.onValueChanged.AddListener(this.OnQueryChanged);
            this.input.onSubmit.AddListener(delegate { this.Blur(); });
            this.input.SetTextWithoutNotify(Plugin.CraftSearchText);

            GameObject clear = new GameObject("Clear", typeof(RectTransform), typeof(Image), typeof(Button));
            clear.transform.SetParent(this.root.transform, false);
            RectTransform clearRect = (RectTransform)clear.transform;
            // Anchored to the right edge at full height, 32 units wide.
            clearRect.anchorMin = new Vector2(1f, 0f);
            clearRect.anchorMax = Vector2.one;
            clearRect.pivot = new Vector2(1f, 0.5f);
            clearRect.sizeDelta = new Vector2(32f, 0f);
            clearRect.anchoredPosition = Vector2.zero;
            clear.GetComponent<Image>().color = new Color(0.25f, 0.22f, 0.16f);
            TextMeshProUGUI cross = Label("Label", clear.transform, sample);
            cross.text = "×";
            cross.fontSize = 17f;
            cross.alignment = TextAlignmentOptions.Center;
            clear.GetComponent<Button>().onClick.AddListener(this.ClearSearch);
            this.CreateChestSearch(sample);
            // Built only if the setting is on at start; when it is turned on later,
            // OnCraftQuantitySettingChanged builds the controls.
            if (Plugin.EnableCraftQuantity.Value) {
                this.CreateCraftControls(sample);
            }
            this.CreateChestSortButton(sample);
            this.CreateRecipeTypeFilters(sample);
            // Runs after every element exists so placeholders, sort label and filter tooltips are
            // all set in one pass.
            this.RefreshLanguage();

            if (this.placeholder) {
                this.placeholder.color = new Color(0.75f, 0.71f, 0.63f);
            }
        }

        /// <summary>
        /// Returns the first text under the GUI, inactive ones included, that has a font; null when
        /// there is none, and Label then falls back to the TMP default font.
        /// </summary>
        private TMP_Text FindTextSample() {
            TMP_Text[] texts = this.gui ? this.gui.GetComponentsInChildren<TMP_Text>(true) : null;
            if (texts == null) {
                return null;
            }

            for (int index = 0; index < texts.Length; index++) {
                if (texts[index] && texts[index].font) {
                    return texts[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Builds nothing without a container root, which leaves chestInput null so ChestQuery
        /// reads the stored plugin text. The anchors set here are only a starting point;
        /// PositionChestSearch sets the final position and width.
        /// </summary>
        private void CreateChestSearch(TMP_Text sample) {
            if (!this.containerRoot) {
                return;
            }

            this.chestRoot = new GameObject("ChestSearch", typeof(RectTransform), typeof(Image));
            this.chestRoot.transform.SetParent(this.containerRoot, false);
            this.chestRoot.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.06f, 0.96f);
            RectTransform chestRectTransform = (RectTransform)this.chestRoot.transform;
            chestRectTransform.anchorMin = new Vector2(0f, 1f);
            chestRectTransform.anchorMax = new Vector2(1f, 1f);
            chestRectTransform.pivot = new Vector2(0.5f, 1f);
            // Stretched across the container minus 24 units, 26 tall, hanging 42 below the top
            // edge.
            chestRectTransform.sizeDelta = new Vector2(-24f, 26f);
            chestRectTransform.anchoredPosition = new Vector2(0f, -42f);

            GameObject chestTextArea = new GameObject("TextArea", typeof(RectTransform), typeof(RectMask2D));
            chestTextArea.transform.SetParent(this.chestRoot.transform, false);
            RectTransform chestTextRect = (RectTransform)chestTextArea.transform;
            chestTextRect.anchorMin = Vector2.zero;
            chestTextRect.anchorMax = Vector2.one;
            // Unlike the craft bar, the text area is inset 2 units at top and bottom.
            chestTextRect.offsetMin = new Vector2(10f, 2f);
            chestTextRect.offsetMax = new Vector2(-38f, -2f);

            TextMeshProUGUI chestText = Label("Text", chestTextArea.transform, sample);
            this.chestPlaceholder = Label("Placeholder", chestTextArea.transform, sample);

            this.chestInput = this.chestRoot.AddComponent<TMP_InputField>();
            this.chestInput.textViewport = chestTextRect;
            this.chestInput.textComponent = chestText;
            this.chestInput.placeholder = this.chestPlaceholder;
            this.chestInput.targetGraphic = this.chestRoot.GetComponent<Image>();
            this.chestInput.lineType = TMP_InputField.LineType.SingleLine;
            this.chestInput.characterLimit = 100;
            this.chestInput.richText = false;
            // Same wiring as the craft field: changes mark the chest filter dirty and submit drops
            // focus.
            this.chestInput.onValueChanged.AddListener(this.OnChestQueryChanged);
            this.chestInput.onSubmit.AddListener(delegate { this.BlurChest(); });
            this.chestInput.SetTextWithoutNotify(Plugin.ChestSearchText);

            GameObject chestClear = new GameObject("Clear", typeof(RectTransform), typeof(Image), typeof(Button));
            chestClear.transform.SetParent(this.chestRoot.transform, false);
            RectTransform chestClearRect = (RectTransform)chestClear.transform;
            chestClearRect.anchorMin = new Vector2(1f, 0f);
            chestClearRect.anchorMax = Vector2.one;
            chestClearRect.pivot = new Vector2(1f, 0.5f);
            chestClearRect.sizeDelta = new Vector2(32f, 0f);
            chestClearRect.anchoredPosition = Vector2.zero;
            chestClear.GetComponent<Image>().color = new Color(0.25f, 0.22f, 0.16f);
            TextMeshProUGUI chestCross = Label("Label", chestClear.transform, sample);
            chestCross.text = "×";
            chestCross.alignment = TextAlignmentOptions.Center;
            chestClear.GetComponent<Button>().onClick.AddListener(this.ClearChestSearch);
        }

        /// <summary>
        /// Needs the container root and a style source; the clone keeps the native button's look,
        /// its caption becomes an arrow, and it stays hidden until UpdateLayout shows it.
        /// </summary>
        private void CreateChestSortButton(TMP_Text sample) {
            if (!this.containerRoot) {
                return;
            }

            Button source = this.nativeCraftButton ?? CraftButtonField?.GetValue(this.gui) as Button;
            this.chestSortButton = CloneCraftButton(this.containerRoot, source, sample);
            if (!this.chestSortButton) {
                return;
            }

            this.chestSortButton.name = "SearchBarPlusChestSort";
            this.chestSortButton.onClick.AddListener(this.SortContainerByName);
            this.chestSortButton.gameObject.SetActive(false);
            this.SetChestSortLabel();
        }

        /// <summary>
        /// The column is parented next to the repair button when there is one, so
        /// PositionRecipeTypeFilters can measure from that button. It starts hidden with zero
        /// width; the current exclusion text is cached so only later changes trigger a rebuild.
        /// </summary>
        private void CreateRecipeTypeFilters(TMP_Text sample) {
            this.recipeTypeSample = sample;
            this.repairButton = RepairButtonField?.GetValue(this.gui) as Button;
            Transform filterParent = this.repairButton && this.repairButton.transform.parent
                ? this.repairButton.transform.parent
                : this.craftParent;
            if (!filterParent) {
                return;
            }

            GameObject filterRootObject = new GameObject("SearchBarPlusRecipeTypeFilters", typeof(RectTransform));
            this.recipeTypeFilterRoot = filterRootObject.GetComponent<RectTransform>();
            this.recipeTypeFilterRoot.SetParent(filterParent, false);
            this.recipeTypeFilterRoot.pivot = new Vector2(0.5f, 0.5f);
            this.recipeTypeFilterRoot.anchorMin = new Vector2(0.5f, 0.5f);
            this.recipeTypeFilterRoot.anchorMax = new Vector2(0.5f, 0.5f);
            this.recipeTypeFilterRoot.sizeDelta = new Vector2(0f, RecipeTypeFilterSize);
            this.recipeTypeFilterRoot.gameObject.SetActive(false);
            // Keeps any earlier selection; only an unset key becomes All.
            if (string.IsNullOrEmpty(this.selectedRecipeFilterKey)) {
                this.selectedRecipeFilterKey = AllFilterKey;
            }
            this.lastExcludedRecipeCategories = Plugin.ExcludedRecipeCategories?.Value ?? string.Empty;
            this.EnsureBuiltInRecipeTypeFilters();
            this.recipeTypeFiltersDirty = true;
        }

        /// <summary>
        /// Creates the six built-in filters unless excluded; All can never be excluded. Repeated
        /// calls return the existing filters and only re-sort.
        /// </summary>
        private void EnsureBuiltInRecipeTypeFilters() {
            this.EnsureRecipeTypeFilter(AllFilterKey, "All");
            this.EnsureRecipeTypeFilter(WeaponsFilterKey, "Weapons");
            this.EnsureRecipeTypeFilter(ArmorFilterKey, "Armor");
            this.EnsureRecipeTypeFilter(ConsumablesFilterKey, "Consumables");
            this.EnsureRecipeTypeFilter(ConstructionFilterKey, "Construction");
            this.EnsureRecipeTypeFilter(OtherFilterKey, "Other");
            this.SortRecipeTypeFilters();
        }

        /// <summary>
        /// Registers the category and mod filters for one recipe. The item type's enum name is
        /// tested against every category test and each that matches is ensured; Other only when
        /// none do. The built-ins already exist from startup, so the count normally changes only
        /// when a new mod filter is added.
        /// </summary>
        internal void RegisterRecipeType(Recipe recipe) {
            if (!recipe || !recipe.m_item || recipe.m_item.m_itemData == null ||
                recipe.m_item.m_itemData.m_shared == null || !this.recipeTypeFilterRoot) {
                return;
            }

            int previousCount = this.recipeTypeFilters.Count;
            string itemType = recipe.m_item.m_itemData.m_shared.m_itemType.ToString();
            if (string.IsNullOrEmpty(itemType)) {
                return;
            }

            bool matchedCategory = false;
            if (IsWeaponType(itemType)) {
                this.EnsureRecipeTypeFilter(WeaponsFilterKey, "Weapons");
                matchedCategory = true;
            }
            if (IsArmorType(itemType)) {
                this.EnsureRecipeTypeFilter(ArmorFilterKey, "Armor");
                matchedCategory = true;
            }
            if (IsConsumableType(itemType)) {
                this.EnsureRecipeTypeFilter(ConsumablesFilterKey, "Consumables");
                matchedCategory = true;
            }
            if (IsConstructionType(itemType)) {
                this.EnsureRecipeTypeFilter(ConstructionFilterKey, "Construction");
                matchedCategory = true;
            }
            if (!matchedCategory) {
                this.EnsureRecipeTypeFilter(OtherFilterKey, "Other");
            }

            // A blank or null mod name adds no mod filter.
            string modName = ModSourceResolver.GetModNameFast(recipe.m_item);
            if (!string.IsNullOrWhiteSpace(modName)) {
                this.RegisterRecipeModSource(modName);
            }

            if (this.recipeTypeFilters.Count != previousCount) {
                this.recipeTypeFiltersDirty = true;
            }
        }

        /// <summary>
        /// Builds the key "mod:" plus the name, so a mod named Foo gets key "mod:Foo" and tooltip
        /// "Foo". Exclusions are checked inside EnsureRecipeTypeFilter, which returns null for an
        /// excluded mod.
        /// </summary>
        internal void RegisterRecipeModSource(string modName) {
            if (string.IsNullOrWhiteSpace(modName) || !this.recipeTypeFilterRoot) {
                return;
            }

            string key = "mod:" + modName;
            if (this.FindRecipeTypeFilter(key) != null) {
                return;
            }

            if (this.EnsureRecipeTypeFilter(key, modName) != null) {
                this.recipeTypeFiltersDirty = true;
            }
        }

        /// <summary>
        /// Returns null when there is no filter root, the key is empty or the exclusion setting
        /// covers it; otherwise the existing filter, or a new one added and sorted. Keys are
        /// matched case-insensitively, so "mod:foo" and "mod:Foo" share one filter.
        /// </summary>
        private RecipeTypeFilter EnsureRecipeTypeFilter(string key, string tooltip) {
            if (!this.recipeTypeFilterRoot || string.IsNullOrEmpty(key)) {
                return null;
            }

            if (IsRecipeTypeFilterExcluded(key, tooltip)) {
                return null;
            }

            RecipeTypeFilter existing = this.FindRecipeTypeFilter(key);
            if (existing != null) {
                return existing;
            }

            RecipeTypeFilter filter = new RecipeTypeFilter { Key = key, Tooltip = tooltip };
            // The button is created before the filter joins the list; if cloning fails the filter
            // still joins with a null Button, and positioning skips it.
            this.CreateRecipeTypeFilter(filter);
            this.recipeTypeFilters.Add(filter);
            this.SortRecipeTypeFilters();
            return filter;
        }

        /// <summary>
        /// Built-ins sort by their fixed order; every mod filter ranks 100, so mods follow Other
        /// alphabetically by tooltip, ignoring case. Null entries go last.
        /// </summary>
        private void SortRecipeTypeFilters() {
            this.recipeTypeFilters.Sort(delegate(RecipeTypeFilter left, RecipeTypeFilter right) {
                if (ReferenceEquals(left, right)) {
                    return 0;
                }

                if (left == null) {
                    return 1;
                }

                if (right == null) {
                    return -1;
                }

                int leftOrder = BaseRecipeTypeOrder(left.Key);
                int rightOrder = BaseRecipeTypeOrder(right.Key);
                if (leftOrder != rightOrder) {
                    return leftOrder.CompareTo(rightOrder);
                }

                return string.Compare(left.Tooltip, right.Tooltip, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// All 0, Weapons 1, Armor 2, Consumables 3, Construction 4, Other 5, anything else 100.
        /// </summary>
        private static int BaseRecipeTypeOrder(string key) {
            if (string.Equals(key, AllFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return 0;
            }

            if (string.Equals(key, WeaponsFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return 1;
            }

            if (string.Equals(key, ArmorFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return 2;
            }

            if (string.Equals(key, ConsumablesFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return 3;
            }

            if (string.Equals(key, ConstructionFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return 4;
            }

            return string.Equals(key, OtherFilterKey, StringComparison.OrdinalIgnoreCase) ? 5 : 100;
        }

        /// <summary>
        /// Any type name containing "Weapon" in any case counts, plus the exact names Bow, Ammo and
        /// Torch.
        /// </summary>
        private static bool IsWeaponType(string typeName) {
            return typeName.IndexOf("Weapon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   string.Equals(typeName, "Bow", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(typeName, "Ammo", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(typeName, "Torch", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exact, case-insensitive names only; a type is armor only if it is one of these six.
        /// </summary>
        private static bool IsArmorType(string typeName) {
            return string.Equals(typeName, "Shield", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(typeName, "Helmet", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(typeName, "Chest", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(typeName, "Legs", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(typeName, "Shoulder", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(typeName, "Hands", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsConsumableType(string typeName) {
            return string.Equals(typeName, "Consumable", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any type name containing "Build" counts as construction.
        /// </summary>
        private static bool IsConstructionType(string typeName) {
            return typeName.IndexOf("Build", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   string.Equals(typeName, "BuildPiece", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Linear, case-insensitive search; returns null when no filter has the key.
        /// </summary>
        private RecipeTypeFilter FindRecipeTypeFilter(string key) {
            for (int index = 0; index < this.recipeTypeFilters.Count; index++) {
                if (string.Equals(this.recipeTypeFilters[index].Key, key, StringComparison.OrdinalIgnoreCase)) {
                    return this.recipeTypeFilters[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Splits the exclusion setting on commas, semicolons, bars and line breaks, trimming
        /// spaces and quotes from each entry. For a mod filter, "mods" excludes every mod, and an
        /// entry is matched against the mod name with any "mod:" prefix removed. For a category
        /// filter, the entry is matched against the label and the key without "category:", so
        /// "weapons" excludes Weapons through the key.
        /// </summary>
        private static bool IsRecipeTypeFilterExcluded(string key, string label) {
            if (string.Equals(key, AllFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            string excluded = Plugin.ExcludedRecipeCategories != null ? Plugin.ExcludedRecipeCategories.Value : string.Empty;
            if (string.IsNullOrWhiteSpace(excluded)) {
                return false;
            }

            string[] entries = excluded.Split(new[] { ',', ';', '|', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawEntry in entries) {
                string entry = rawEntry.Trim().Trim('"', '\'');
                if (entry.Length == 0) {
                    continue;
                }

                // An entry that becomes empty once "mod:" is removed matches nothing and moves on
                // to the next entry.
                if (IsModFilter(key)) {
                    if (string.Equals(entry, "mods", StringComparison.OrdinalIgnoreCase)) {
                        return true;
                    }

                    if (entry.StartsWith("mod:", StringComparison.OrdinalIgnoreCase)) {
                        entry = entry.Substring(4).Trim();
                    }

                    if (entry.Length > 0 && SearchText.Matches(label, null, entry)) {
                        return true;
                    }
                    continue;
                }

                string categoryName = key.StartsWith("category:", StringComparison.OrdinalIgnoreCase)
                    ? key.Substring("category:".Length)
                    : key;
                if (SearchText.Matches(label, null, entry) || SearchText.Matches(categoryName, null, entry)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The style source is tried in order: sort button, repair button, native craft button,
        /// then the GUI's craft button field. The cloned caption is hidden and replaced by a
        /// centred glyph, itself hidden when a generated icon exists. The tooltip copies its prefab
        /// and gamepad focus from the repair or craft button so it looks like the game's own.
        /// </summary>
        private void CreateRecipeTypeFilter(RecipeTypeFilter filter) {
            Button source = this.chestSortButton ?? this.repairButton ?? this.nativeCraftButton ??
                            CraftButtonField?.GetValue(this.gui) as Button;
            Button button = CloneCraftButton(this.recipeTypeFilterRoot, source, this.recipeTypeSample);
            if (!button) {
                return;
            }

            button.name = "SearchBarPlusRecipeType_" + filter.Key;
            filter.Button = button;
            filter.Background = button.GetComponent<Image>();
            filter.NormalColor = filter.Background ? filter.Background.color : Color.white;
            filter.Label = button.GetComponentInChildren<TMP_Text>(true);
            if (filter.Label) {
                filter.Label.gameObject.SetActive(false);
            }

            filter.Glyph = Label("Glyph", button.transform, this.recipeTypeSample);
            filter.Glyph.alignment = TextAlignmentOptions.Center;
            // Example: a sample font size of 20 gives a glyph of 22; a sample of 16 gives 18
            // because of the 18 minimum.
            filter.Glyph.fontSize = this.recipeTypeSample ? Mathf.Max(18f, this.recipeTypeSample.fontSize * 1.1f) : 20f;
            if (string.Equals(filter.Key, AllFilterKey, StringComparison.OrdinalIgnoreCase)) {
                // "All" is three letters inside a 28-unit square, so it gets the smaller size:
                // min(12, 0.65 × sample), 12 for a sample of 20 and 10.4 for a sample of 16.
                filter.Glyph.fontSize = this.recipeTypeSample ? Mathf.Min(12f, this.recipeTypeSample.fontSize * 0.65f) : 11f;
            }
            filter.Glyph.raycastTarget = false;
            filter.Glyph.text = RecipeTypeGlyph(filter.Key, filter.Tooltip, filter.Glyph);
            filter.Icon = this.CreateGeneratedCategoryIcon(filter.Key, button.transform);
            if (filter.Icon) {
                filter.Glyph.gameObject.SetActive(false);
            }

            UITooltip tooltip = button.GetComponent<UITooltip>();
            if (!tooltip) {
                tooltip = button.gameObject.AddComponent<UITooltip>();
            }

            tooltip.m_text = LocalizedRecipeTypeTooltip(filter);
            Button tooltipSource = this.repairButton ?? this.nativeCraftButton ?? source;
            UITooltip sourceTooltip = tooltipSource ? tooltipSource.GetComponent<UITooltip>() : null;
            if (sourceTooltip) {
                tooltip.m_tooltipPrefab = sourceTooltip.m_tooltipPrefab;
                tooltip.m_gamepadFocusObject = sourceTooltip.m_gamepadFocusObject;
            }

            // The delayed tooltip component is configured with the tooltip and 1f; click handling
            // is separate from it.
            button.gameObject.AddComponent<DelayedRecipeTooltip>().Configure(tooltip, 1f);

            // The lambda captures the filter object, so the click always passes this filter's key.
            button.onClick.AddListener(() => this.ToggleRecipeType(filter.Key));
            this.ApplyRecipeTypeVisual(filter);
        }

        /// <summary>
        /// Only Weapons, Armor, Consumables and Construction have generated sprites; every other
        /// key returns null and keeps its text glyph. The icon is inset 12% on each side, keeps its
        /// aspect ratio and ignores raycasts so clicks reach the button.
        /// </summary>
        private Image CreateGeneratedCategoryIcon(string key, Transform parent) {
            Sprite sprite = null;
            if (string.Equals(key, WeaponsFilterKey, StringComparison.OrdinalIgnoreCase)) {
                sprite = this.weaponCategorySprite ?? (this.weaponCategorySprite = CreateWeaponsSprite());
            }
            else if (string.Equals(key, ArmorFilterKey, StringComparison.OrdinalIgnoreCase)) {
                sprite = this.armorCategorySprite ?? (this.armorCategorySprite = CreateArmorSprite());
            }
            else if (string.Equals(key, ConsumablesFilterKey, StringComparison.OrdinalIgnoreCase)) {
                sprite = this.consumableCategorySprite ?? (this.consumableCategorySprite = CreateConsumableSprite());
            }
            else if (string.Equals(key, ConstructionFilterKey, StringComparison.OrdinalIgnoreCase)) {
                sprite = this.hammerCategorySprite ?? (this.hammerCategorySprite = CreateHammerSprite());
            }

            if (!sprite || !parent) {
                return null;
            }

            GameObject iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconObject.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)iconObject.transform;
            rect.anchorMin = new Vector2(0.12f, 0.12f);
            rect.anchorMax = new Vector2(0.88f, 0.88f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            Image image = iconObject.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Paints onto a transparent 48×48 texture; later calls paint over earlier ones, so the
        /// call order sets which shape shows on top. Coordinates are pixels from the bottom-left
        /// corner, as Texture2D.SetPixel uses.
        /// </summary>
        private static Sprite CreateArmorSprite() {
            Texture2D texture = NewCategoryTexture("SearchBarPlusArmorIcon", 48);
            Color32 panel = new Color32(0x2b, 0x31, 0x3a, 0xff);
            Color32 steel = new Color32(0x36, 0x7e, 0xb9, 0xff);
            Color32 steelLight = new Color32(0x82, 0xd3, 0xef, 0xff);
            Color32 blue = new Color32(0x1b, 0x43, 0x74, 0xff);
            Color32 orange = new Color32(0xef, 0xb1, 0x2f, 0xff);

            DrawRect(texture, 15, 11, 33, 35, panel);
            DrawRect(texture, 18, 14, 30, 33, steel);
            DrawRect(texture, 10, 28, 19, 39, panel);
            DrawRect(texture, 29, 28, 38, 39, panel);
            DrawRect(texture, 12, 30, 18, 37, steel);
            DrawRect(texture, 30, 30, 36, 37, steel);
            DrawLine(texture, 16, 36, 32, 36, panel, 4);
            DrawLine(texture, 18, 14, 14, 9, panel, 4);
            DrawLine(texture, 30, 14, 34, 9, panel, 4);

            DrawRect(texture, 21, 11, 27, 17, panel);
            DrawRect(texture, 23, 13, 25, 16, blue);
            DrawLine(texture, 24, 18, 24, 31, steelLight, 2);
            DrawLine(texture, 19, 16, 19, 30, blue, 1);
            DrawLine(texture, 24, 18, 24, 31, orange, 1);

            // Apply uploads the pixels without generating mipmaps and keeps the texture readable.
            texture.Apply(false, false);
            // The rect and pixels-per-unit reuse RecipeTypeFilterOffset, 48, which equals the
            // texture size, so the sprite covers the whole texture at one unit per sprite.
            return Sprite.Create(texture, new Rect(0f, 0f, RecipeTypeFilterOffset, RecipeTypeFilterOffset), new Vector2(0.5f, 0.5f), RecipeTypeFilterOffset);
        }

        /// <summary>
        /// Same drawing method as the armor sprite: thick outline lines first, then narrower lines
        /// in other colours on top.
        /// </summary>
        private static Sprite CreateWeaponsSprite() {
            Texture2D texture = NewCategoryTexture("SearchBarPlusWeaponsIcon", 48);
            Color32 outline = new Color32(0x2a, 0x26, 0x23, 0xff);
            Color32 steel = new Color32(0xac, 0xbe, 0xcf, 0xff);
            Color32 bright = new Color32(0xef, 0xf6, 0xfa, 0xff);
            Color32 leather = new Color32(0x8f, 0x4f, 0x23, 0xff);
            Color32 gold = new Color32(0xef, 0xb1, 0x2f, 0xff);

            DrawLine(texture, 11, 10, 37, 36, outline, 7);
            DrawLine(texture, 37, 10, 11, 36, outline, 7);
            DrawLine(texture, 14, 13, 35, 34, steel, 4);
            DrawLine(texture, 34, 13, 13, 34, steel, 4);
            DrawLine(texture, 16, 15, 33, 32, bright, 1);
            DrawLine(texture, 32, 15, 15, 32, bright, 1);
            DrawLine(texture, 8, 8, 16, 16, leather, 4);
            DrawLine(texture, 40, 8, 32, 16, leather, 4);
            DrawLine(texture, 8, 16, 19, 16, gold, 3);
            DrawLine(texture, 29, 16, 40, 16, gold, 3);

            texture.Apply(false, false);
            return Sprite.Create(texture, new Rect(0f, 0f, RecipeTypeFilterOffset, RecipeTypeFilterOffset), new Vector2(0.5f, 0.5f), RecipeTypeFilterOffset);
        }

        /// <summary>
        /// Same drawing method; filled rectangles layered from the outermost shape inward.
        /// </summary>
        private static Sprite CreateConsumableSprite() {
            Texture2D texture = NewCategoryTexture("SearchBarPlusConsumablesIcon", 48);
            Color32 outline = new Color32(0x30, 0x25, 0x20, 0xff);
            Color32 glassLight = new Color32(0x6f, 0xcd, 0xdc, 0xff);
            Color32 red = new Color32(0xe2, 0x48, 0x40, 0xff);
            Color32 wine = new Color32(0x9a, 0x20, 0x2f, 0xff);
            Color32 gold = new Color32(0xff, 0xe1, 0x7a, 0xff);
            Color32 cork = new Color32(0xb8, 0x74, 0x38, 0xff);

            DrawRect(texture, 20, 35, 28, 43, outline);
            DrawRect(texture, 21, 36, 27, 42, cork);
            DrawRect(texture, 14, 12, 34, 36, outline);
            DrawRect(texture, 17, 15, 31, 33, glassLight);
            DrawRect(texture, 16, 22, 32, 34, wine);
            DrawRect(texture, 17, 18, 31, 29, red);
            DrawLine(texture, 18, 30, 30, 30, gold, 2);
            DrawRect(texture, 20, 22, 24, 29, gold);
            DrawLine(texture, 15, 14, 19, 10, outline, 4);
            DrawLine(texture, 33, 14, 29, 10, outline, 4);

            texture.Apply(false, false);
            return Sprite.Create(texture, new Rect(0f, 0f, RecipeTypeFilterOffset, RecipeTypeFilterOffset), new Vector2(0.5f, 0.5f), RecipeTypeFilterOffset);
        }

        /// <summary>
        /// Same drawing method; the handle lines are drawn before the head rectangles, which
        /// overlap and cover their upper end.
        /// </summary>
        private static Sprite CreateHammerSprite() {
            Texture2D texture = NewCategoryTexture("SearchBarPlusHammerIcon", 48);
            Color32 outline = new Color32(0x2a, 0x26, 0x23, 0xff);
            Color32 wood = new Color32(0x8f, 0x4f, 0x23, 0xff);
            Color32 woodLight = new Color32(0xde, 0x93, 0x48, 0xff);
            Color32 metal = new Color32(0x91, 0x99, 0xa2, 0xff);
            Color32 metalLight = new Color32(0xe1, 0xe7, 0xec, 0xff);

            DrawLine(texture, 17, 5, 24, 31, outline, 9);
            DrawLine(texture, 17, 6, 24, 31, wood, 6);
            DrawLine(texture, 16, 7, 23, 30, woodLight, 1);
            DrawRect(texture, 20, 26, 28, 33, outline);
            DrawRect(texture, 7, 27, 40, 39, outline);
            DrawRect(texture, 10, 29, 37, 37, metal);
            DrawRect(texture, 10, 34, 37, 37, metalLight);
            DrawRect(texture, 4, 30, 11, 37, outline);
            DrawRect(texture, 6, 31, 11, 36, metal);
            DrawRect(texture, 36, 28, 42, 38, outline);
            DrawRect(texture, 37, 30, 40, 36, metal);

            texture.Apply(false, false);
            return Sprite.Create(texture, new Rect(0f, 0f, RecipeTypeFilterOffset, RecipeTypeFilterOffset), new Vector2(0.5f, 0.5f), RecipeTypeFilterOffset);
        }

        /// <summary>
        /// RGBA32 without mipmaps; point filtering keeps hard pixel edges when the icon is scaled.
        /// Every pixel is first set to transparent so the parts no shape covers stay clear.
        /// </summary>
        private static Texture2D NewCategoryTexture(string name, int size) {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.filterMode = FilterMode.Point;
            Color32 clear = new Color32(0, 0, 0, 0);
            Color32[] pixels = new Color32[size * size];
            for (int index = 0; index < pixels.Length; index++) {
                pixels[index] = clear;
            }

            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// Fills the half-open area from left to right-1 and bottom to top-1. For example (15, 11,
        /// 33, 35) fills x 15–32 and y 11–34, 18 by 24 pixels. The bounds are clamped so writes
        /// stay inside the texture.
        /// </summary>
        private static void DrawRect(Texture2D texture, int left, int bottom, int right, int top, Color32 color) {
            if (!texture) {
                return;
            }

            left = Mathf.Clamp(left, 0, texture.width - 1);
            right = Mathf.Clamp(right, 0, texture.width);
            bottom = Mathf.Clamp(bottom, 0, texture.height - 1);
            top = Mathf.Clamp(top, 0, texture.height);
            for (int y = bottom; y < top; y++) {
                for (int x = left; x < right; x++) {
                    texture.SetPixel(x, y, color);
                }
            }
        }

        /// <summary>
        /// Walks the larger of the x and y distances in equal steps and stamps a square of side
        /// thickness at each rounded point. Thickness 4 covers x-2 to x+1, thickness 7 covers x-3
        /// to x+3, thickness 1 a single pixel; a zero-length line stamps once.
        /// </summary>
        private static void DrawLine(Texture2D texture, int x0, int y0, int x1, int y1, Color32 color, int thickness) {
            int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
            for (int step = 0; step <= steps; step++) {
                float t = steps == 0 ? 0f : (float)step / steps;
                int x = Mathf.RoundToInt(Mathf.Lerp(x0, x1, t));
                int y = Mathf.RoundToInt(Mathf.Lerp(y0, y1, t));
                DrawRect(texture, x - thickness / 2, y - thickness / 2, x + (thickness + 1) / 2, y + (thickness + 1) / 2, color);
            }
        }

        /// <summary>
        /// Text fallback for a filter button. The armor and construction symbols are checked
        /// against the font and fall back to a letter; the weapon, consumable and other symbols are
        /// returned unchecked. A mod filter shows the uppercased first letter of its name, or M.
        /// Any other key uses the tooltip's first letter, so the tooltip must not be null there.
        /// </summary>
        private static string RecipeTypeGlyph(string key, string tooltip, TMP_Text target) {
            if (string.Equals(key, AllFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return "All";
            }

            if (string.Equals(key, WeaponsFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return "⚔";
            }

            if (string.Equals(key, ArmorFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return SupportedGlyph(target, "⛨", "A");
            }

            if (string.Equals(key, ConsumablesFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return "✚";
            }

            if (string.Equals(key, ConstructionFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return SupportedGlyph(target, "⚒", "H");
            }

            if (string.Equals(key, OtherFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return "⋯";
            }

            if (key.StartsWith("mod:", StringComparison.OrdinalIgnoreCase)) {
                string modName = key.Substring(4).Trim();
                return modName.Length > 0 ? SupportedGlyph(target, modName.Substring(0, 1).ToUpperInvariant(), "M") : "M";
            }

            return tooltip.Length > 0 ? SupportedGlyph(target, tooltip.Substring(0, 1).ToUpperInvariant(), "?") : "?";
        }

        /// <summary>
        /// Returns the preferred text only if the font, searching its fallback assets without
        /// adding characters, has every character in it; otherwise the fallback.
        /// </summary>
        private static string SupportedGlyph(TMP_Text target, string preferred, string fallback) {
            TMP_FontAsset font = target ? target.font : null;
            if (font == null || string.IsNullOrEmpty(preferred)) {
                return fallback;
            }

            for (int index = 0; index < preferred.Length; index++) {
                if (!font.HasCharacter(preferred[index], true, false)) {
                    return fallback;
                }
            }

            return preferred;
        }

        private static string LocalizedRecipeTypeTooltip(RecipeTypeFilter filter) {
            // Uses "English" when there is no Localization instance yet.
            return Translations.RecipeFilter(Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English", filter.Key, filter.Tooltip);
        }

        /// <summary>
        /// Clicking All, or the filter already selected, returns to All; any other click selects
        /// that filter. For example, clicking Weapons twice leaves All selected. Every button is
        /// repainted, and craftDirty makes the next LateUpdate rebuild the recipe list.
        /// </summary>
        private void ToggleRecipeType(string key) {
            if (string.Equals(key, AllFilterKey, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(this.selectedRecipeFilterKey, key, StringComparison.OrdinalIgnoreCase)) {
                this.selectedRecipeFilterKey = AllFilterKey;
            }
            else {
                this.selectedRecipeFilterKey = key;
            }
            for (int index = 0; index < this.recipeTypeFilters.Count; index++) {
                this.ApplyRecipeTypeVisual(this.recipeTypeFilters[index]);
            }
            this.craftDirty = true;
        }

        /// <summary>
        /// Does nothing when All is already selected, so no needless list rebuild is triggered.
        /// </summary>
        internal void ClearRecipeTypeFilters() {
            if (string.Equals(this.selectedRecipeFilterKey, AllFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return;
            }

            this.selectedRecipeFilterKey = AllFilterKey;
            for (int index = 0; index < this.recipeTypeFilters.Count; index++) {
                this.ApplyRecipeTypeVisual(this.recipeTypeFilters[index]);
            }

            this.craftDirty = true;
        }

        /// <summary>
        /// The selected filter keeps the button's original colour with white text and icon; the
        /// others are greyed.
        /// </summary>
        private void ApplyRecipeTypeVisual(RecipeTypeFilter filter) {
            if (filter == null) {
                return;
            }

            bool selected = string.Equals(this.selectedRecipeFilterKey, filter.Key, StringComparison.OrdinalIgnoreCase);
            if (filter.Background) {
                filter.Background.color = selected ? filter.NormalColor : new Color(0.42f, 0.42f, 0.42f, 0.82f);
            }

            if (filter.Glyph) {
                filter.Glyph.color = selected ? Color.white : new Color(0.50f, 0.50f, 0.50f, 1f);
            }

            if (filter.Icon) {
                filter.Icon.color = selected ? Color.white : new Color(0.50f, 0.50f, 0.50f, 1f);
            }
        }

        /// <summary>
        /// Runs every UpdateLayout but returns at once unless the exclusion text has changed
        /// (ordinal comparison). Newly excluded filters are destroyed walking backwards so RemoveAt
        /// does not shift entries not yet visited; built-ins no longer excluded are then
        /// re-created. A removed mod filter returns only when its mod is registered again.
        /// </summary>
        private void SyncRecipeTypeFilterConfiguration() {
            if (!this.recipeTypeFilterRoot || Plugin.ExcludedRecipeCategories == null) {
                return;
            }

            string current = Plugin.ExcludedRecipeCategories.Value ?? string.Empty;
            if (string.Equals(current, this.lastExcludedRecipeCategories, StringComparison.Ordinal)) {
                return;
            }

            this.lastExcludedRecipeCategories = current;
            for (int index = this.recipeTypeFilters.Count - 1; index >= 0; index--) {
                RecipeTypeFilter filter = this.recipeTypeFilters[index];
                if (filter == null || !IsRecipeTypeFilterExcluded(filter.Key, filter.Tooltip)) {
                    continue;
                }

                if (filter.Button) {
                    UnityEngine.Object.Destroy(filter.Button.gameObject);
                }

                this.recipeTypeFilters.RemoveAt(index);
            }

            this.EnsureBuiltInRecipeTypeFilters();
            // A selection that was just removed falls back to All.
            if (this.FindRecipeTypeFilter(this.selectedRecipeFilterKey) == null) {
                this.selectedRecipeFilterKey = AllFilterKey;
            }

            for (int index = 0; index < this.recipeTypeFilters.Count; index++) {
                this.ApplyRecipeTypeVisual(this.recipeTypeFilters[index]);
            }

            this.recipeTypeFiltersDirty = true;
            this.craftDirty = true;
        }

        /// <summary>
        /// With All or no selection every recipe passes, even one without item data; otherwise such
        /// a recipe fails. Other passes items matching none of the four category tests. A mod key
        /// compares the text after "mod:" with the recipe's cached mod name ignoring case, so
        /// "mod:Foo" matches "foo"; a key that is neither category nor mod lets everything through.
        /// </summary>
        internal bool MatchesRecipeType(Recipe recipe) {
            if (string.IsNullOrEmpty(this.selectedRecipeFilterKey) ||
                string.Equals(this.selectedRecipeFilterKey, AllFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            if (!recipe || !recipe.m_item || recipe.m_item.m_itemData == null ||
                recipe.m_item.m_itemData.m_shared == null) {
                return false;
            }

            string itemType = recipe.m_item.m_itemData.m_shared.m_itemType.ToString();
            if (string.Equals(this.selectedRecipeFilterKey, WeaponsFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return IsWeaponType(itemType);
            }
            if (string.Equals(this.selectedRecipeFilterKey, ArmorFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return IsArmorType(itemType);
            }
            if (string.Equals(this.selectedRecipeFilterKey, ConsumablesFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return IsConsumableType(itemType);
            }
            if (string.Equals(this.selectedRecipeFilterKey, ConstructionFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return IsConstructionType(itemType);
            }
            if (string.Equals(this.selectedRecipeFilterKey, OtherFilterKey, StringComparison.OrdinalIgnoreCase)) {
                return !IsWeaponType(itemType) && !IsArmorType(itemType) && !IsConsumableType(itemType) &&
                       !IsConstructionType(itemType);
            }

            return !this.selectedRecipeFilterKey.StartsWith("mod:", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(this.selectedRecipeFilterKey.Substring(4),
                       ModSourceResolver.GetModNameCached(recipe.m_item),
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Places mod filters in columns of up to 20 from the left and the built-ins in one column
        /// to the right of them. Example: 6 built-ins and 25 mods give 2 mod columns, 3 columns in
        /// all, 20 rows, height 20×28+19×3 = 617 and width 3×28+2×3 = 90. The first built-in then
        /// sits at x = -45+14+2×31 = 31 and y = 308.5-14 = 294.5.
        /// </summary>
        private void PositionRecipeTypeFilters() {
            if (!this.recipeTypeFilterRoot || this.recipeTypeFilters.Count == 0) {
                return;
            }

            int builtInCount = 0;
            int modCount = 0;
            for (int index = 0; index < this.recipeTypeFilters.Count; index++) {
                if (IsModFilter(this.recipeTypeFilters[index].Key)) {
                    modCount++;
                }
                else {
                    builtInCount++;
                }
            }

            // Ceiling division: 25 mods give (25+19)/20 = 2 columns, and 0 mods give 0.
            int modColumns = (modCount + RecipeTypeFilterModRows - 1) / RecipeTypeFilterModRows;
            int totalColumns = Mathf.Max(1, 1 + modColumns);
            int maxRows = Mathf.Max(builtInCount, modCount == 0 ? 0 : Mathf.Min(RecipeTypeFilterModRows, modCount));
            float height = maxRows * RecipeTypeFilterSize + Mathf.Max(0, maxRows - 1) * RecipeTypeFilterGap;
            float width = totalColumns * RecipeTypeFilterSize + Mathf.Max(0, totalColumns - 1) * RecipeTypeFilterGap;
            this.recipeTypeFilterRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            this.recipeTypeFilterRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

            int builtInRow = 0;
            int modIndex = 0;
            for (int index = 0; index < this.recipeTypeFilters.Count; index++) {
                RectTransform rect = this.recipeTypeFilters[index].Button
                    ? this.recipeTypeFilters[index].Button.transform as RectTransform
                    : null;
                if (!rect) {
                    continue;
                }

                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(RecipeTypeFilterSize, RecipeTypeFilterSize);

                int column;
                int row;
                if (IsModFilter(this.recipeTypeFilters[index].Key)) {
                    // Mods fill down a column first: mod index 21 lands in column 1, row 1.
                    column = modIndex / RecipeTypeFilterModRows;
                    row = modIndex % RecipeTypeFilterModRows;
                    modIndex++;
                }
                else {
                    column = modColumns;
                    row = builtInRow++;
                }

                float x = -width * 0.5f + RecipeTypeFilterSize * 0.5f + column * (RecipeTypeFilterSize + RecipeTypeFilterGap);
                float y = height * 0.5f - RecipeTypeFilterSize * 0.5f - row * (RecipeTypeFilterSize + RecipeTypeFilterGap);
                rect.anchoredPosition = new Vector2(x, y);
            }

            if (this.repairButton) {
                RectTransform repairRect = this.repairButton.transform as RectTransform;
                if (repairRect) {
                    // Corners 0 and 3 are the bottom-left and bottom-right, so center is the
                    // middle of the repair button's bottom edge; the root's centre is placed half
                    // its height plus RecipeTypeFilterOffset below it.
                    repairRect.GetWorldCorners(SharedCorners);
                    Vector3 center = (SharedCorners[0] + SharedCorners[3]) * 0.5f;
                    this.recipeTypeFilterRoot.position = center + Vector3.down * (height * 0.5f + RecipeTypeFilterOffset);
                }
            }

            // Cleared even when there is no repair button to measure from, so the next pass
            // happens only when something marks the filters dirty again.
            this.recipeTypeFiltersDirty = false;
        }

        private static bool IsModFilter(string key) {
            return key != null && key.StartsWith("mod:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns without building when the native craft button or its parent is missing, leaving
        /// craftControls null so every quantity path that tests it stays idle. The row is split
        /// across its width: minus 0–14%, field 15–36%, plus 37–51%, Create 53–100%; the progress
        /// panel later covers 2–49%, the area of the quantity widgets that are hidden during a
        /// craft.
        /// </summary>
        private void CreateCraftControls(TMP_Text sample) {
            this.nativeCraftButton = CraftButtonField?.GetValue(this.gui) as Button;
            if (!this.nativeCraftButton) {
                return;
            }
            this.nativeCraftCancelButton = CraftCancelButtonField?.GetValue(this.gui) as Button;
            this.nativeCraftProgressPanel = CraftProgressPanelField?.GetValue(this.gui) as Transform;

            RectTransform craftButtonRect = this.nativeCraftButton.transform as RectTransform;
            Transform craftAnchorParent = craftButtonRect ? craftButtonRect.parent : null;
            if (!craftAnchorParent) {
                return;
            }

            // Set before reading, so the restore paths treat the native values as captured even
            // when a reflective field is missing and the defaults were used.
            this.nativeCraftStateCaptured = true;
            // A missing field counts as multi-crafting off and an amount of 1.
            this.originalMultiCrafting = MultiCraftingField != null &&
                                         (bool)MultiCraftingField.GetValue(this.gui);
            this.originalMultiCraftAmount = MultiCraftAmountField != null
                ? (int)MultiCraftAmountField.GetValue(this.gui)
                : 1;

            this.craftControls = new GameObject("SearchBarPlusCraftControls", typeof(RectTransform));
            this.craftControls.transform.SetParent(craftAnchorParent, false);
            RectTransform controlsRect = (RectTransform)this.craftControls.transform;
            // Parented to the craft button's parent and given its rect values, so the controls
            // occupy its place; they are 30% taller, and ignoreLayout keeps a layout group on the
            // parent from moving them.
            CopyRect(craftButtonRect, controlsRect);
            controlsRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, craftButtonRect.rect.height * 1.30f);
            this.craftControls.AddComponent<LayoutElement>().ignoreLayout = true;

            GameObject quantityRow = new GameObject("QuantityRow", typeof(RectTransform));
            quantityRow.transform.SetParent(this.craftControls.transform, false);
            RectTransform rowRect = (RectTransform)quantityRow.transform;
            rowRect.anchorMin = new Vector2(0f, 0.15f);
            rowRect.anchorMax = new Vector2(1f, 0.85f);
            rowRect.offsetMin = new Vector2(6f, 2f);
            rowRect.offsetMax = new Vector2(-6f, -2f);

            this.quantityDownButton = SmallButton("Minus", quantityRow.transform, sample, "-");
            this.quantityUpButton = SmallButton("Plus", quantityRow.transform, sample, "+");
            this.quantityInput = CreateQuantityInput(quantityRow.transform, sample);
            this.quantityInput.onValueChanged.AddListener(this.OnCraftQuantityChanged);
            this.quantityInput.onSubmit.AddListener(delegate { this.BlurQuantity(); });
            // Only end-edit commits and clamps the value; onValueChanged ignores partial input.
            this.quantityInput.onEndEdit.AddListener(delegate { this.CommitCraftQuantity(); });
            this.createButton = CloneCraftButton(quantityRow.transform, this.nativeCraftButton, sample);
            // Hides the native button right after the Create clone has taken its look.
            this.RemoveNativeCraftVisualOnce();
            this.quantityDownButton.onClick.AddListener(() => this.SetCraftQuantity(this.craftQuantity - 1));
            this.quantityUpButton.onClick.AddListener(() => this.SetCraftQuantity(this.craftQuantity + 1));
            this.createButton.onClick.AddListener(this.HandleCreateClick);

            RectTransform minus = (RectTransform)this.quantityDownButton.transform;
            minus.anchorMin = new Vector2(0f, 0f);
            minus.anchorMax = new Vector2(0.14f, 1f);
            minus.offsetMin = Vector2.zero;
            minus.offsetMax = Vector2.zero;

            RectTransform quantityInputRect = (RectTransform)this.quantityInput.transform;
            quantityInputRect.anchorMin = new Vector2(0.15f, 0f);
            quantityInputRect.anchorMax = new Vector2(0.36f, 1f);
            quantityInputRect.offsetMin = new Vector2(2f, 0f);
            quantityInputRect.offsetMax = new Vector2(-2f, 0f);

            RectTransform plus = (RectTransform)this.quantityUpButton.transform;
            plus.anchorMin = new Vector2(0.37f, 0f);
            plus.anchorMax = new Vector2(0.51f, 1f);
            plus.offsetMin = Vector2.zero;
            plus.offsetMax = Vector2.zero;

            RectTransform create = (RectTransform)this.createButton.transform;
            create.anchorMin = new Vector2(0.53f, 0f);
            create.anchorMax = new Vector2(1f, 1f);
            create.offsetMin = new Vector2(2f, 0f);
            create.offsetMax = Vector2.zero;
            this.RemoveNativeCraftCancelVisualOnce();
            this.ConfigureProgressPanel();
            // Drawn above its siblings and hidden until RefreshCraftControls finds a recipe to
            // show.
            this.craftControls.transform.SetAsLastSibling();
            this.craftControls.SetActive(false);
        }

        /// <summary>
        /// Hides the native button through a CanvasGroup instead of deactivating it, so its object
        /// stays active and Button.interactable remains readable by HasCraftRequirements and
        /// RefreshCustomCraftInteractability. The group's prior values are saved first for the
        /// restore paths.
        /// </summary>
        private void RemoveNativeCraftVisualOnce() {
            if (!this.nativeCraftButton) {
                return;
            }

            this.nativeCraftCanvasGroup = this.nativeCraftButton.GetComponent<CanvasGroup>();
            if (!this.nativeCraftCanvasGroup) {
                this.nativeCraftCanvasGroup = this.nativeCraftButton.gameObject.AddComponent<CanvasGroup>();
                this.nativeCraftCanvasGroupCreated = true;
            }

            this.nativeCraftCanvasAlpha = this.nativeCraftCanvasGroup.alpha;
            this.nativeCraftCanvasInteractable = this.nativeCraftCanvasGroup.interactable;
            this.nativeCraftCanvasBlocksRaycasts = this.nativeCraftCanvasGroup.blocksRaycasts;
            this.SetNativeCraftVisualHidden(true);
        }

        /// <summary>
        /// Writes only when the requested state differs from the recorded one; un-hiding restores
        /// the saved values rather than fixed defaults.
        /// </summary>
        private void SetNativeCraftVisualHidden(bool hidden) {
            if (!this.nativeCraftCanvasGroup || this.nativeCraftCanvasVisualHidden == hidden) {
                return;
            }
            this.nativeCraftCanvasVisualHidden = hidden;
            if (hidden) {
                this.nativeCraftCanvasGroup.alpha = 0f;
                this.nativeCraftCanvasGroup.interactable = false;
                this.nativeCraftCanvasGroup.blocksRaycasts = false;
            } else {
                this.nativeCraftCanvasGroup.alpha = this.nativeCraftCanvasAlpha;
                this.nativeCraftCanvasGroup.interactable = this.nativeCraftCanvasInteractable;
                this.nativeCraftCanvasGroup.blocksRaycasts = this.nativeCraftCanvasBlocksRaycasts;
            }
        }

        /// <summary>
        /// Hides the native cancel button for the controls' whole lifetime; CancelCraft invokes the
        /// cancel method or this button's onClick instead, and only OnDestroy brings it back.
        /// </summary>
        private void RemoveNativeCraftCancelVisualOnce() {
            if (!this.nativeCraftCancelButton) {
                return;
            }

            this.nativeCraftCancelCanvasGroup = this.nativeCraftCancelButton.GetComponent<CanvasGroup>();
            if (!this.nativeCraftCancelCanvasGroup) {
                this.nativeCraftCancelCanvasGroup =
                    this.nativeCraftCancelButton.gameObject.AddComponent<CanvasGroup>();
                this.nativeCraftCancelCanvasGroupCreated = true;
            }

            this.nativeCraftCancelCanvasAlpha = this.nativeCraftCancelCanvasGroup.alpha;
            this.nativeCraftCancelCanvasInteractable = this.nativeCraftCancelCanvasGroup.interactable;
            this.nativeCraftCancelCanvasBlocksRaycasts = this.nativeCraftCancelCanvasGroup.blocksRaycasts;
            this.nativeCraftCancelCanvasGroup.alpha = 0f;
            this.nativeCraftCancelCanvasGroup.interactable = false;
            this.nativeCraftCancelCanvasGroup.blocksRaycasts = false;
        }

        /// <summary>
        /// Records the native layout only the first time, so a later call made after reparenting
        /// cannot overwrite it with the custom layout. The bar rect width counts only when above 1,
        /// because a rect not yet laid out can report 0.
        /// </summary>
        private void ConfigureProgressPanel() {
            RectTransform progressRect = this.nativeCraftProgressPanel as RectTransform;
            if (!progressRect || !this.craftControls) {
                return;
            }

            if (!this.progressLayoutCaptured) {
                this.progressLayoutCaptured = true;
                this.progressOriginalParent = progressRect.parent;
                this.progressOriginalSiblingIndex = progressRect.GetSiblingIndex();
                this.progressOriginalAnchorMin = progressRect.anchorMin;
                this.progressOriginalAnchorMax = progressRect.anchorMax;
                this.progressOriginalPivot = progressRect.pivot;
                this.progressOriginalSizeDelta = progressRect.sizeDelta;
                this.progressOriginalAnchoredPosition = progressRect.anchoredPosition;
                this.progressOriginalLocalScale = progressRect.localScale;
                this.progressOriginalLocalRotation = progressRect.localRotation;
                GuiBar progressBar = CraftProgressBarField?.GetValue(this.gui) as GuiBar;
                if (progressBar && GuiBarWidthField != null) {
                    this.progressOriginalGuiBarWidth = Convert.ToSingle(GuiBarWidthField.GetValue(progressBar));
                    this.progressOriginalGuiBarWidthCaptured = true;
                }
                if (progressBar && progressBar.m_bar) {
                    this.progressOriginalBarRectWidth = Mathf.Max(progressBar.m_bar.rect.width,
                        progressBar.m_bar.sizeDelta.x);
                    this.progressOriginalBarRectWidthCaptured = this.progressOriginalBarRectWidth > 1f;
                }
            }

            this.ApplyProductionProgressLayout();
        }

        /// <summary>
        /// Moves the progress panel into the quantity row at 2–49% wide and 15–85% tall. It returns
        /// early when the layout is already applied and still parented there, so it is cheap to
        /// call every frame.
        /// </summary>
        private void ApplyProductionProgressLayout() {
            RectTransform progressRect = this.nativeCraftProgressPanel as RectTransform;
            if (!this.progressLayoutCaptured || !progressRect || !this.craftControls ||
                !this.progressOriginalParent) {
                return;
            }

            if (this.progressCustomLayoutApplied &&
                progressRect.parent == this.craftControls.transform) {
                return;
            }

            if (progressRect.parent != this.craftControls.transform) {
                progressRect.SetParent(this.craftControls.transform, false);
            }

            progressRect.anchorMin = new Vector2(0.02f, 0.15f);
            progressRect.anchorMax = new Vector2(0.49f, 0.85f);
            progressRect.pivot = new Vector2(0.5f, 0.5f);
            progressRect.offsetMin = Vector2.zero;
            progressRect.offsetMax = Vector2.zero;
            progressRect.localScale = Vector3.one;
            progressRect.localRotation = Quaternion.identity;

            GuiBar progressBar = CraftProgressBarField?.GetValue(this.gui) as GuiBar;
            if (progressBar) {
                // Example: controls 300 wide give a panel 141 wide. When the rect has not been
                // laid out yet, 47% of the parent's width is used, the same fraction the anchors
                // span (0.49 - 0.02).
                float barWidth = progressRect.rect.width;
                if (barWidth <= 1f && progressRect.parent is RectTransform parentRect) {
                    barWidth = parentRect.rect.width * 0.47f;
                }

                if (barWidth > 1f) {
                    progressBar.SetWidth(barWidth);
                }
            }

            // The mask clips the bar to the panel; progressMaskAdded makes sure the restore
            // removes only a mask added here.
            if (!progressRect.GetComponent<RectMask2D>()) {
                progressRect.gameObject.AddComponent<RectMask2D>();
                this.progressMaskAdded = true;
            }

            progressRect.SetAsLastSibling();
            this.progressCustomLayoutApplied = true;
            // The panel stays hidden until SetCraftingVisualState shows it for a running craft.
            if (!this.craftInProgress) {
                progressRect.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Returns the progress panel to its recorded parent, anchors, size, position, scale,
        /// rotation and sibling index. When the custom layout was never applied and the panel is
        /// already home, only the bar width is restored. The panel is hidden first if the custom
        /// layout was active.
        /// </summary>
        private void RestoreNativeProgressLayout() {
            RectTransform progressRect = this.nativeCraftProgressPanel as RectTransform;
            if (!this.progressLayoutCaptured || !progressRect || !this.progressOriginalParent) {
                return;
            }

            if (!this.progressCustomLayoutApplied &&
                progressRect.parent == this.progressOriginalParent) {
                this.RestoreNativeProgressBarWidth(progressRect);
                return;
            }

            if (this.progressCustomLayoutApplied) {
                progressRect.gameObject.SetActive(false);
            }
            progressRect.SetParent(this.progressOriginalParent, false);
            progressRect.anchorMin = this.progressOriginalAnchorMin;
            progressRect.anchorMax = this.progressOriginalAnchorMax;
            progressRect.pivot = this.progressOriginalPivot;
            progressRect.sizeDelta = this.progressOriginalSizeDelta;
            progressRect.anchoredPosition = this.progressOriginalAnchoredPosition;
            progressRect.localScale = this.progressOriginalLocalScale;
            progressRect.localRotation = this.progressOriginalLocalRotation;
            // The index is clamped to the parent's current child count, which may differ from when
            // it was recorded.
            progressRect.SetSiblingIndex(Mathf.Clamp(this.progressOriginalSiblingIndex, 0,
                this.progressOriginalParent.childCount - 1));
            this.RestoreNativeProgressBarWidth(progressRect);

            if (this.progressMaskAdded) {
                RectMask2D progressMask = progressRect.GetComponent<RectMask2D>();
                if (progressMask) {
                    UnityEngine.Object.Destroy(progressMask);
                }
                this.progressMaskAdded = false;
            }

            this.progressCustomLayoutApplied = false;
        }

        /// <summary>
        /// Uses the larger of the captured GuiBar and rect widths, falls back to the panel's
        /// current width, and writes nothing when the result is 1 or less.
        /// </summary>
        private void RestoreNativeProgressBarWidth(RectTransform progressRect) {
            GuiBar progressBar = CraftProgressBarField?.GetValue(this.gui) as GuiBar;
            if (!progressBar) {
                return;
            }

            float width = this.progressOriginalGuiBarWidthCaptured ? this.progressOriginalGuiBarWidth : 0f;
            if (this.progressOriginalBarRectWidthCaptured) {
                width = Mathf.Max(width, this.progressOriginalBarRectWidth);
            }
            if (width <= 1f && progressRect) {
                width = progressRect.rect.width;
            }
            if (width > 1f) {
                progressBar.SetWidth(width);
            }
        }

        /// <summary>
        /// Copies anchors, pivot, size, position, rotation and scale but not the parent; the caller
        /// parents the target first so the copied values mean the same thing there.
        /// </summary>
        private static void CopyRect(RectTransform source, RectTransform target) {
            target.anchorMin = source.anchorMin;
            target.anchorMax = source.anchorMax;
            target.pivot = source.pivot;
            target.sizeDelta = source.sizeDelta;
            target.anchoredPosition = source.anchoredPosition;
            target.localRotation = source.localRotation;
            target.localScale = source.localScale;
        }

        /// <summary>
        /// A plain dark button with a centred caption at the sample's size, 15 without a sample.
        /// </summary>
        private static Button SmallButton(string name, Transform parent, TMP_Text sample, string caption) {
            GameObject buttonObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            buttonObject.transform.SetParent(parent, false);
            buttonObject.GetComponent<Image>().color = new Color(0.16f, 0.15f, 0.12f, 0.96f);
            Button button = buttonObject.GetComponent<Button>();
            TextMeshProUGUI label = Label("Label", buttonObject.transform, sample);
            label.text = caption;
            label.alignment = TextAlignmentOptions.Center;
            label.fontSize = sample ? sample.fontSize : 15f;
            return button;
        }

        /// <summary>
        /// IntegerNumber with a 4-character limit allows up to 9999, matching the clamp used
        /// elsewhere. The text component doubles as the viewport, and its raycast target is off so
        /// clicks reach the field's background.
        /// </summary>
        private static TMP_InputField CreateQuantityInput(Transform parent, TMP_Text sample) {
            GameObject field = new GameObject("Quantity", typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            field.transform.SetParent(parent, false);
            Image background = field.GetComponent<Image>();
            background.color = new Color(0.10f, 0.095f, 0.08f, 0.96f);
            TextMeshProUGUI text = Label("Text", field.transform, sample);
            text.alignment = TextAlignmentOptions.Center;
            text.fontSize = sample ? sample.fontSize * 0.9f : 14f;
            text.raycastTarget = false;
            TMP_InputField quantity = field.GetComponent<TMP_InputField>();
            quantity.textViewport = text.rectTransform;
            quantity.textComponent = text;
            quantity.targetGraphic = background;
            quantity.contentType = TMP_InputField.ContentType.IntegerNumber;
            quantity.characterLimit = 4;
            quantity.lineType = TMP_InputField.LineType.SingleLine;
            quantity.SetTextWithoutNotify("1");
            return quantity;
        }

        /// <summary>
        /// Builds a new object rather than instantiating the source, so none of the source's
        /// listeners or extra components come along. Sprite, image type, colour, material,
        /// transitions, navigation and interactable are copied. The caption reads "Create" and
        /// takes its font size from the source label, else the sample, else 18; callers replace the
        /// text as needed.
        /// </summary>
        private static Button CloneCraftButton(Transform parent, Button source, TMP_Text sample) {
            GameObject buttonObject = new GameObject("Create", typeof(RectTransform), typeof(Image), typeof(Button));
            buttonObject.transform.SetParent(parent, false);
            Image image = buttonObject.GetComponent<Image>();
            Image sourceImage = source ? source.GetComponent<Image>() : null;
            if (sourceImage) {
                image.sprite = sourceImage.sprite;
                image.type = sourceImage.type;
                image.color = sourceImage.color;
                image.material = sourceImage.material;
            }

            Button button = buttonObject.GetComponent<Button>();
            if (source) {
                button.transition = source.transition;
                button.colors = source.colors;
                button.spriteState = source.spriteState;
                button.animationTriggers = source.animationTriggers;
                button.navigation = source.navigation;
                button.interactable = source.interactable;
            }

            TMP_Text sourceLabel = source ? source.GetComponentInChildren<TMP_Text>(true) : null;
            TextMeshProUGUI label = Label("Label", buttonObject.transform, sourceLabel ? sourceLabel : sample);
            label.text = "Create";
            label.alignment = TextAlignmentOptions.Center;
            label.fontSize = sourceLabel ? sourceLabel.fontSize : sample ? sample.fontSize : 18f;
            if (sourceLabel) {
                label.color = sourceLabel.color;
            }
            return button;
        }

        /// <summary>
        /// Stores the text for the next session only when the keep setting is on; otherwise the
        /// stored value is emptied so the next open starts blank.
        /// </summary>
        private void OnQueryChanged(string value) {
            Plugin.CraftSearchText = Plugin.KeepCraftSearchText.Value ? value : string.Empty;
            this.craftDirty = true;
        }

        private void OnChestQueryChanged(string value) {
            Plugin.ChestSearchText = Plugin.KeepChestSearchText.Value ? value : string.Empty;
            // Forces ChestFilter.Apply on the next frame even if the text returns to a value that
            // was applied before.
            this.lastChestQuery = null;
            this.chestDirty = true;
        }

        /// <summary>
        /// The caption is the same arrow in every language; RefreshLanguage calls this again
        /// because the clone's caption is set by CloneCraftButton.
        /// </summary>
        private void SetChestSortLabel() {
            if (!this.chestSortButton) {
                return;
            }

            TMP_Text label = this.chestSortButton.GetComponentInChildren<TMP_Text>(true);
            if (!label) {
                return;
            }

            label.text = "↕";
            label.fontSize = 18f;
            label.alignment = TextAlignmentOptions.Center;
        }

        /// <summary>
        /// Sorts a copy of the items and writes grid positions in row-major order: index i goes to
        /// (i % width, i / width), so with width 8 the tenth item lands at (1, 1). Null entries are
        /// skipped but still use an index, leaving that slot empty. At most width × height items
        /// are placed.
        /// </summary>
        private void SortContainerByName() {
            if (!this.gui || !this.gui.IsContainerOpen() || !this.gui.ContainerGrid) {
                return;
            }

            Inventory inventory = this.gui.ContainerGrid.GetInventory();
            if (inventory == null || ItemGridPositionField == null) {
                return;
            }

            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null || items.Count == 0) {
                return;
            }

            List<ItemDrop.ItemData> sorted = new List<ItemDrop.ItemData>(items);
            sorted.Sort(CompareContainerItemNames);

            int width = Mathf.Max(1, inventory.GetWidth());
            int height = Mathf.Max(1, inventory.GetHeight());
            int capacity = width * height;
            int assigned = 0;
            for (int index = 0; index < sorted.Count && index < capacity; index++) {
                ItemDrop.ItemData item = sorted[index];
                if (item == null) {
                    continue;
                }

                Vector2i pos = new Vector2i(index % width, index / width);
                ItemGridPositionField.SetValue(item, pos);
                assigned++;
            }

            if (assigned == 0) {
                return;
            }

            // Items were moved by writing the field directly, so the inventory's Changed and the
            // grid's UpdateGui are invoked by reflection, and the chest filter is queued to run
            // again on the new order.
            InventoryChangedMethod?.Invoke(inventory, new object[] { false, false });
            GridUpdateGuiMethod?.Invoke(this.gui.ContainerGrid, new object[] { Player.m_localPlayer, null });
            this.lastChestQuery = null;
            this.chestDirty = true;
        }

        /// <summary>
        /// Compares localized names with the current culture, ignoring case; equal display names
        /// are then ordered by their raw names ordinally so the order between them is fixed. An
        /// item without shared data compares as an empty name and sorts before named ones.
        /// </summary>
        private static int CompareContainerItemNames(ItemDrop.ItemData left, ItemDrop.ItemData right) {
            string leftName = left != null && left.m_shared != null ? left.m_shared.m_name : string.Empty;
            string rightName = right != null && right.m_shared != null ? right.m_shared.m_name : string.Empty;
            if (Localization.instance != null) {
                leftName = Localization.instance.Localize(leftName);
                rightName = Localization.instance.Localize(rightName);
            }

            int result = string.Compare(leftName, rightName, StringComparison.CurrentCultureIgnoreCase);
            return result != 0
                ? result
                : string.Compare(left != null && left.m_shared != null ? left.m_shared.m_name : string.Empty,
                    right != null && right.m_shared != null ? right.m_shared.m_name : string.Empty,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers a "Recipe" property of any visibility found on the runtime type of
        /// m_selectedRecipe; when that is missing or empty it reads m_craftRecipe, and returns null
        /// when neither holds a recipe.
        /// </summary>
        private Recipe CurrentRecipe() {
            object selected = SelectedRecipeField?.GetValue(this.gui);
            if (selected != null) {
                PropertyInfo property = selected.GetType().GetProperty("Recipe", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property?.GetValue(selected, null) is Recipe selectedRecipe && selectedRecipe) {
                    return selectedRecipe;
                }
            }

            return CraftRecipeField?.GetValue(this.gui) as Recipe;
        }

        /// <summary>
        /// Text that will not parse, such as "" or "-", keeps the last quantity; the result is
        /// clamped to 1–9999, so "0" gives 1 and "" with a stored 5 gives 5.
        /// </summary>
        private int ReadCraftQuantity() {
            if (!this.quantityInput) {
                return Mathf.Max(1, this.craftQuantity);
            }

            if (!int.TryParse(this.quantityInput.text, out int parsed)) {
                parsed = this.craftQuantity;
            }

            return Mathf.Clamp(parsed, 1, 9999);
        }

        /// <summary>
        /// Writing back without notify keeps OnCraftQuantityChanged from running again. Example:
        /// minus pressed at 1 asks for 0, which clamps to 1.
        /// </summary>
        private void SetCraftQuantity(int value) {
            this.craftQuantity = Mathf.Clamp(value, 1, 9999);
            if (this.quantityInput) {
                this.quantityInput.SetTextWithoutNotify(this.craftQuantity.ToString());
            }
            this.RefreshCraftControls(false);
        }

        /// <summary>
        /// Ignores text that is not a positive number, so a field cleared while typing is not
        /// overwritten mid-edit; CommitCraftQuantity settles the value when editing ends.
        /// </summary>
        private void OnCraftQuantityChanged(string value) {
            if (!int.TryParse(value, out int parsed) || parsed < 1) {
                return;
            }
            this.craftQuantity = Mathf.Clamp(parsed, 1, 9999);
            this.RefreshCraftControls(false);
        }

        private void CommitCraftQuantity() {
            this.SetCraftQuantity(this.ReadCraftQuantity());
        }

        /// <summary>
        /// Reads an "ItemData" property from the selected recipe entry and returns that item's
        /// m_quality plus one, at least 1. Any failure, including a reflection error, yields 1.
        /// </summary>
        private int RecipeQuality(Recipe recipe) {
            try {
                object selected = SelectedRecipeField?.GetValue(this.gui);
                if (selected != null) {
                    PropertyInfo property = selected.GetType().GetProperty("ItemData", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (property?.GetValue(selected, null) is ItemDrop.ItemData item && item != null) {
                        return Mathf.Max(1, item.m_quality + 1);
                    }
                }
            } catch {
            }
            return 1;
        }

        /// <summary>
        /// Removes a trailing "x&lt;number&gt;" so a repeated RefreshRecipeName does not stack
        /// suffixes. "Iron sword x3" and "Item x 12" lose their suffix; "Arrow 20" (no x) and
        /// "Bronze x" (no digits) are only trimmed; "x5" becomes empty. Blank input returns itself,
        /// or "" for null.
        /// </summary>
        private static string StripRecipeQuantitySuffix(string value) {
            if (string.IsNullOrWhiteSpace(value)) {
                return value ?? string.Empty;
            }

            int end = value.Length;
            while (end > 0 && char.IsWhiteSpace(value[end - 1])) {
                end--;
            }

            int numberEnd = end;
            while (end > 0 && char.IsDigit(value[end - 1])) {
                end--;
            }

            if (end == numberEnd) {
                return value.Trim();
            }

            int markIndex = end - 1;
            while (markIndex >= 0 && char.IsWhiteSpace(value[markIndex])) {
                markIndex--;
            }

            if (markIndex < 0 || (value[markIndex] != 'x' && value[markIndex] != 'X')) {
                return value.Trim();
            }

            int nameEnd = markIndex;
            while (nameEnd > 0 && char.IsWhiteSpace(value[nameEnd - 1])) {
                nameEnd--;
            }

            return value.Substring(0, nameEnd).TrimEnd();
        }

        /// <summary>
        /// Appends the total count when the recipe yields more than one item or the batch is above
        /// one. Example: a recipe of 20 with a batch of 3 shows "Name x60"; 1 and 1 shows the bare
        /// name. A blank current name falls back to the localized item name, and the text is
        /// written only when it differs.
        /// </summary>
        private void RefreshRecipeName(Recipe recipe, int craftCount) {
            if (!recipe || !recipe.m_item || recipe.m_item.m_itemData == null ||
                recipe.m_item.m_itemData.m_shared == null) {
                return;
            }

            TMP_Text recipeNameText = RecipeNameField?.GetValue(this.gui) as TMP_Text;
            if (!recipeNameText) {
                return;
            }

            string baseName = StripRecipeQuantitySuffix(recipeNameText.text);
            if (string.IsNullOrWhiteSpace(baseName) && Localization.instance != null) {
                baseName = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
            }

            if (string.IsNullOrWhiteSpace(baseName)) {
                return;
            }

            int recipeAmount = Mathf.Max(1, recipe.m_amount);
            int crafts = Mathf.Max(1, craftCount);
            int effectiveAmount = recipeAmount * crafts;
            string text = recipeAmount > 1 || crafts > 1 ? string.Format("{0} x{1}", baseName, effectiveAmount) : baseName;
            if (recipeNameText.text != text) {
                recipeNameText.text = text;
            }
        }

        /// <summary>
        /// One button does both jobs. A focused quantity field is committed first so a value typed
        /// without pressing Enter is used; while a craft runs, the click cancels instead.
        /// </summary>
        private void HandleCreateClick() {
            if (!this.craftInProgress && this.quantityInput && this.quantityInput.isFocused) {
                this.CommitCraftQuantity();
            }
            if (this.craftInProgress) {
                this.CancelCraft();
                return;
            }
            this.CraftQuantity();
        }

        /// <summary>
        /// Reads the field and stores the clamped value in craftQuantity as a side effect, so every
        /// caller sees the same batch afterwards.
        /// </summary>
        private int CurrentCraftBatch() {
            int batch = this.ReadCraftQuantity();
            this.craftQuantity = batch;
            return batch;
        }

        private int RequirementDisplayQuantity() {
            return this.CurrentCraftBatch();
        }

        /// <summary>
        /// Checks in order: no player fails; the no-cost cheat passes; an external provider, or a
        /// recipe needing only one ingredient, defers to the native button's interactable state;
        /// any requirement row shown red fails. Otherwise each requirement for the current mode is
        /// multiplied by the batch and compared with the inventory count; for example 4 per craft
        /// with a batch of 5 needs 20.
        /// </summary>
        private bool HasCraftRequirements(Recipe recipe, int crafts) {
            if (!recipe || Player.m_localPlayer == null) {
                return false;
            }

            if (Player.m_localPlayer.NoCostCheat()) {
                return true;
            }

            if (CraftRequirementCompatibility.HasExternalProvider) {
                return this.nativeCraftButton == null || this.nativeCraftButton.interactable;
            }

            if (this.HasInsufficientDisplayedRequirement()) {
                return false;
            }

            if (recipe.m_requireOnlyOneIngredient) {
                return this.nativeCraftButton == null || this.nativeCraftButton.interactable;
            }

            Inventory inventory = Player.m_localPlayer.GetInventory();
            if (inventory == null || recipe.m_resources == null) {
                return false;
            }

            CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
            // At an upgrader station only upgrade resources count, elsewhere only the others; the
            // upgrade item's quality plus one replaces the recipe quality.
            bool upgrading = station && station.m_upgrader;
            int quality = this.RecipeQuality(recipe);
            ItemDrop.ItemData upgradeItem =
                CraftUpgradeItemField?.GetValue(this.gui) as ItemDrop.ItemData;
            if (upgrading && upgradeItem != null) {
                quality = Mathf.Max(1, upgradeItem.m_quality + 1);
            }

            for (int index = 0; index < recipe.m_resources.Length; index++) {
                Piece.Requirement requirement = recipe.m_resources[index];
                if (requirement == null || !requirement.m_resItem ||
                    requirement.m_upgraderResource != upgrading) {
                    continue;
                }

                ItemDrop.ItemData itemData = requirement.m_resItem.m_itemData;
                // A requirement item without shared data fails the check instead of being skipped.
                if (itemData?.m_shared == null) {
                    return false;
                }
                int amount = requirement.GetAmount(quality) * Mathf.Max(1, crafts);
                if (amount <= 0) {
                    continue;
                }

                if (inventory.CountItems(itemData.m_shared.m_name, -1, true) < amount) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Treats an active "res_amount" text in strong red (red above 0.75, green and blue below
        /// 0.35) as a shortfall. Color.red, which RefreshNativeRequirementSlots sets when stock is
        /// short, passes this test, so the two methods agree.
        /// </summary>
        private bool HasInsufficientDisplayedRequirement() {
            GameObject[] rows = RecipeRequirementListField?.GetValue(this.gui) as GameObject[];
            if (rows == null) {
                return false;
            }

            for (int index = 0; index < rows.Length; index++) {
                GameObject row = rows[index];
                if (!row || !row.activeInHierarchy) {
                    continue;
                }

                TMP_Text amountText = row.transform.Find("res_amount")?.GetComponent<TMP_Text>();
                if (amountText && amountText.gameObject.activeInHierarchy) {
                    Color color = amountText.color;
                    if (color.r > 0.75f && color.g < 0.35f && color.b < 0.35f) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Skipped while a craft runs so the button, which then means Cancel, stays clickable.
        /// </summary>
        private void RefreshCustomCraftInteractability() {
            if (!this.createButton || this.craftInProgress || !this.IsCraftTab()) {
                return;
            }

            Recipe recipe = this.CurrentRecipe();
            if (recipe == null || !recipe.m_item) {
                return;
            }

            bool canCraft = (this.nativeCraftButton == null || this.nativeCraftButton.interactable) &&
                            this.HasCraftRequirements(recipe, this.CurrentCraftBatch());
            this.createButton.interactable = canCraft;
        }

        /// <summary>
        /// Clears the flag even when nothing can be written back, so a later SyncCraftDuration
        /// captures a fresh original.
        /// </summary>
        private void RestoreCraftDuration() {
            if (!this.customCraftDuration || MultiCraftDurationField == null || !this.gui) {
                this.customCraftDuration = false;
                return;
            }

            MultiCraftDurationField.SetValue(this.gui, this.originalMultiCraftDuration);
            this.customCraftDuration = false;
        }

        /// <summary>
        /// With a batch above one, the multi-craft duration becomes the single duration times the
        /// batch, the single value being at least 0.01: 2 seconds with a batch of 5 gives 10. The
        /// original is captured only when no custom value is in place, so repeated calls never
        /// capture their own value.
        /// </summary>
        private void SyncCraftDuration(int batch) {
            if (!Plugin.CraftQuantityEnabled) {
                return;
            }

            if (batch <= 1 || CraftDurationField == null || MultiCraftDurationField == null ||
                !this.gui) {
                this.RestoreCraftDuration();
                return;
            }

            if (!this.customCraftDuration) {
                this.originalMultiCraftDuration =
                    Convert.ToSingle(MultiCraftDurationField.GetValue(this.gui));
                this.customCraftDuration = true;
            }

            float singleDuration =
                Mathf.Max(0.01f, Convert.ToSingle(CraftDurationField.GetValue(this.gui)));
            MultiCraftDurationField.SetValue(this.gui, singleDuration * Mathf.Max(1, batch));
        }

        /// <summary>
        /// Re-checks requirements, records the pending batch and recipe, resets the multi-craft
        /// fields and touch flag, sets the duration, then invokes the native craft handler. A timer
        /// of 0 or more afterwards means the craft started, and the batch is written into the
        /// multi-craft fields; otherwise the pending batch is dropped. A missing timer field counts
        /// as -1.
        /// </summary>
        private void CraftQuantity() {
            if (!Plugin.CraftQuantityEnabled || !this.createButton || CraftPressedMethod == null) {
                return;
            }
            this.RefreshCustomCraftInteractability();
            if (!this.createButton.interactable) {
                return;
            }

            int batch = this.CurrentCraftBatch();
            try {
                this.pendingCraftBatch = batch;
                this.pendingCraftRecipe = this.CurrentRecipe();
                Plugin.CraftDebug("click-before-native " + this.CraftDebugState(this.gui));
                // The native handler is entered with multi-craft off and an amount of 1; the real
                // batch is applied only after the handler has started the craft.
                MultiCraftingField?.SetValue(this.gui, false);
                MultiCraftAmountField?.SetValue(this.gui, 1);
                this.SyncCraftDuration(batch);
                TouchMultiCraftingField?.SetValue(this.gui, false);
                CraftPressedMethod.Invoke(this.gui, null);
                Plugin.CraftDebug("after-OnCraftPressed " + this.CraftDebugState(this.gui));

                float timer = CraftTimerField != null ? Convert.ToSingle(CraftTimerField.GetValue(this.gui)) : -1f;
                if (timer >= 0f) {
                    this.ApplyPendingCraftBatch(this.gui);
                }
                else {
                    this.ClearPendingCraftBatch();
                }
                Plugin.CraftDebug("after-pending-apply timer=" + timer.ToString("0.###") + " " + this.CraftDebugState(this.gui));
                this.RefreshCraftActionState();
                if ((CraftTimerField != null ? Convert.ToSingle(CraftTimerField.GetValue(this.gui)) : -1f) < 0f) {
                    this.RestoreCraftDuration();
                }
            }
            catch (Exception error) {
                Plugin.Instance.Report(error);
            } finally {
                TouchMultiCraftingField?.SetValue(this.gui, false);
                if (CraftTimerField == null ||
                    Convert.ToSingle(CraftTimerField.GetValue(this.gui)) < 0f) {
                    this.RestoreCraftDuration();
                }
            }
        }

        /// <summary>
        /// Works while the setting is on or a switch-off is pending, so a batch started before
        /// disabling can still be cancelled. The cancel method is preferred, then the hidden cancel
        /// button's onClick; pending state, duration and visuals are reset even when that call
        /// throws.
        /// </summary>
        private void CancelCraft() {
            if (!Plugin.CraftQuantityEnabled && !this.quantityDisablePending) {
                return;
            }
            try {
                if (CraftCancelMethod != null) {
                    CraftCancelMethod.Invoke(this.gui, null);
                }
                else if (this.nativeCraftCancelButton) {
                    this.nativeCraftCancelButton.onClick.Invoke();
                }
            } catch (Exception error) {
                Plugin.Instance.Report(error);
            }

            this.ClearPendingCraftBatch();
            this.RestoreCraftDuration();
            this.SetCraftingVisualState(false);
        }

        /// <summary>
        /// Writes the pending batch into the GUI's multi-craft fields, but only for this GUI and
        /// only while its craft recipe is still the pending one (or none was recorded). A batch of
        /// 1 sets multi-craft off with an amount of 1.
        /// </summary>
        internal void ApplyPendingCraftBatch(InventoryGui instance) {
            if (!Plugin.CraftQuantityEnabled || !instance || instance != this.gui || this.pendingCraftBatch < 1) {
                return;
            }

            Recipe currentRecipe = CraftRecipeField?.GetValue(instance) as Recipe;
            if (this.pendingCraftRecipe && currentRecipe != this.pendingCraftRecipe) {
                return;
            }

            MultiCraftingField?.SetValue(instance, this.pendingCraftBatch > 1);
            MultiCraftAmountField?.SetValue(instance, this.pendingCraftBatch);
            TouchMultiCraftingField?.SetValue(instance, false);
        }

        /// <summary>
        /// Same guards as ApplyPendingCraftBatch; on failure batch is 0.
        /// </summary>
        internal bool TryGetPendingCraftBatch(InventoryGui instance, out int batch) {
            batch = 0;
            if (!Plugin.CraftQuantityEnabled || !instance || instance != this.gui || this.pendingCraftBatch < 1) {
                return false;
            }

            Recipe currentRecipe = CraftRecipeField?.GetValue(instance) as Recipe;
            if (this.pendingCraftRecipe && currentRecipe != this.pendingCraftRecipe) {
                return false;
            }

            batch = this.pendingCraftBatch;
            return true;
        }

        /// <summary>
        /// Enter and Exit must come in pairs around the native crafting routine; Exit never lets
        /// the depth go below zero, and a depth above one means a nested call.
        /// </summary>
        internal bool IsNativeDoCrafting => this.nativeDoCraftingDepth > 0;
        internal bool IsNestedNativeDoCrafting => this.nativeDoCraftingDepth > 1;
        internal void EnterNativeDoCrafting() => this.nativeDoCraftingDepth++;
        internal void ExitNativeDoCrafting() {
            if (this.nativeDoCraftingDepth > 0) {
                this.nativeDoCraftingDepth--;
            }
        }

        /// <summary>
        /// Diagnostic text for the craft debug log. Any reflection failure yields "state-error="
        /// and the exception type instead of throwing, so a log call cannot interrupt a craft.
        /// </summary>
        internal string CraftDebugState(InventoryGui instance) {
            try {
                string pendingName = this.pendingCraftRecipe && this.pendingCraftRecipe.m_item &&
                                     this.pendingCraftRecipe.m_item.m_itemData != null &&
                                     this.pendingCraftRecipe.m_item.m_itemData.m_shared != null
                    ? this.pendingCraftRecipe.m_item.m_itemData.m_shared.m_name
                    : "null";
                Recipe current = CraftRecipeField?.GetValue(instance) as Recipe;
                string currentName = current && current.m_item && current.m_item.m_itemData != null &&
                                     current.m_item.m_itemData.m_shared != null
                    ? current.m_item.m_itemData.m_shared.m_name
                    : "null";
                bool multi = MultiCraftingField != null && instance
                    ? (bool)MultiCraftingField.GetValue(instance)
                    : false;
                int amount = MultiCraftAmountField != null && instance
                    ? (int)MultiCraftAmountField.GetValue(instance)
                    : 0;
                float timer = CraftTimerField != null && instance
                    ? Convert.ToSingle(CraftTimerField.GetValue(instance))
                    : -1f;
                float duration = MultiCraftDurationField != null && instance
                    ? Convert.ToSingle(MultiCraftDurationField.GetValue(instance))
                    : -1f;
                string text = this.quantityInput ? this.quantityInput.text : "null";
                return "input=" + text + ", craftQuantity=" + this.craftQuantity +
                       ", pending=" + this.pendingCraftBatch + ", " +
                       "pendingRecipe=" + pendingName + ", nativeRecipe=" + currentName + ", multi=" + multi + ", " +
                       "amount=" + amount + ", timer=" + timer.ToString("0.###") +
                       ", multiDuration=" + duration.ToString("0.###");
            } catch (Exception error) {
                return "state-error=" + error.GetType().Name;
            }
        }

        /// <summary>
        /// With the setting off this returns the GUI's own flag. With it on, a pending batch for
        /// this GUI decides (true for more than one craft); otherwise the field is read again. A
        /// missing field gives false.
        /// </summary>
        internal static bool GetDoCraftingMultiFlag(InventoryGui instance) {
            if (!Plugin.CraftQuantityEnabled) {
                return MultiCraftingField != null && (bool)MultiCraftingField.GetValue(instance);
            }

            SearchBar bar = Plugin.Bar;
            if (bar != null && bar.TryGetPendingCraftBatch(instance, out int batch)) {
                return batch > 1;
            }

            return MultiCraftingField != null && (bool)MultiCraftingField.GetValue(instance);
        }

        /// <summary>
        /// Same rules as the multi flag: with the setting on a pending batch wins, and otherwise
        /// the field value is raised to at least 1; with the setting off the raw field value is
        /// returned.
        /// </summary>
        internal static int GetDoCraftingAmount(InventoryGui instance) {
            if (!Plugin.CraftQuantityEnabled) {
                return MultiCraftAmountField == null ? 1 : (int)MultiCraftAmountField.GetValue(instance);
            }

            SearchBar bar = Plugin.Bar;
            if (bar != null && bar.TryGetPendingCraftBatch(instance, out int batch)) {
                return batch;
            }

            return MultiCraftAmountField == null
                ? 1
                : Mathf.Max(1, (int)MultiCraftAmountField.GetValue(instance));
        }

        /// <summary>
        /// Clears the pending batch once the batch has finished, and only for this GUI while a
        /// batch is pending.
        /// </summary>
        internal void CompletePendingCraftBatch(InventoryGui instance) {
            if (!Plugin.CraftQuantityEnabled || !instance || instance != this.gui || this.pendingCraftBatch < 1) {
                return;
            }
            this.ClearPendingCraftBatch();
        }

        /// <summary>
        /// The pending values are always cleared; the GUI's multi-craft fields are reset only while
        /// the setting is on, so with it off the fields keep whatever the game or
        /// DisableCraftQuantityNow set.
        /// </summary>
        private void ClearPendingCraftBatch() {
            this.pendingCraftBatch = 0;
            this.pendingCraftRecipe = null;
            if (!Plugin.CraftQuantityEnabled) {
                return;
            }
            MultiCraftingField?.SetValue(this.gui, false);
            MultiCraftAmountField?.SetValue(this.gui, 1);
            TouchMultiCraftingField?.SetValue(this.gui, false);
        }

        /// <summary>
        /// A craft counts as running when the timer is 0 or more or the progress panel is active;
        /// the visuals change only when that differs from craftInProgress.
        /// </summary>
        internal void RefreshCraftActionState() {
            if (!this.craftControls || !this.createButton || !this.IsCraftTab() ||
                !this.craftControls.activeSelf) {
                return;
            }

            float timer = CraftTimerField != null ? Convert.ToSingle(CraftTimerField.GetValue(this.gui)) : -1f;
            bool nativeProgressActive = this.nativeCraftProgressPanel && this.nativeCraftProgressPanel.gameObject.activeSelf;
            bool active = timer >= 0f || nativeProgressActive;
            if (active != this.craftInProgress) {
                this.SetCraftingVisualState(active);
            }
        }

        /// <summary>
        /// Pushes the current batch into the GUI's multi-craft fields and duration. It does nothing
        /// while a craft runs, so a running batch is never changed.
        /// </summary>
        internal void SyncNativeQuantityFields() {
            if (!Plugin.CraftQuantityEnabled || !this.craftControls || this.craftInProgress || !this.IsCraftTab()) {
                return;
            }
            if (this.CurrentRecipe() == null) {
                return;
            }
            int batch = this.CurrentCraftBatch();
            MultiCraftingField?.SetValue(this.gui, batch > 1);
            MultiCraftAmountField?.SetValue(this.gui, batch);
            this.SyncCraftDuration(batch);
            TouchMultiCraftingField?.SetValue(this.gui, false);
        }

        /// <summary>
        /// With the setting off and no switch-off pending it only clears the flag. When the
        /// controls are hidden or another tab shows, only the move to idle is recorded. Otherwise a
        /// running craft hides the quantity widgets, shows the progress panel in their place and
        /// relabels Create; it stays clickable because it now cancels.
        /// </summary>
        private void SetCraftingVisualState(bool active) {
            if (!Plugin.CraftQuantityEnabled && !this.quantityDisablePending) {
                this.craftInProgress = false;
                return;
            }

            if (!this.craftControls || !this.craftControls.activeSelf || !this.IsCraftTab()) {
                if (!active) {
                    this.RestoreCraftDuration();
                    this.craftInProgress = false;
                }
                return;
            }
            if (!active) {
                this.RestoreCraftDuration();
            }
            this.craftInProgress = active;

            if (this.quantityDownButton) {
                this.quantityDownButton.gameObject.SetActive(!active);
            }
            if (this.quantityInput) {
                this.quantityInput.gameObject.SetActive(!active);
            }
            if (this.quantityUpButton) {
                this.quantityUpButton.gameObject.SetActive(!active);
            }
            if (this.createButton) {
                this.createButton.interactable = active ||
                                                 this.nativeCraftButton == null ||
                                                 this.nativeCraftButton.interactable;
                TMP_Text label = this.createButton.GetComponentInChildren<TMP_Text>(true);
                if (label) {
                    label.text = Translations.CraftAction(Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English", active);
                }
            }
            if (this.nativeCraftProgressPanel) {
                this.nativeCraftProgressPanel.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Skipped inside the native crafting routine. Off the craft tab it hides the controls and
        /// gives back the native button and progress layout. With a recipe it normalizes the
        /// quantity, writes the multi-craft fields, has the game's UpdateRecipe rebuild the panel,
        /// then overwrites the requirement rows and the name with batch totals.
        /// </summary>
        internal void RefreshCraftControls(bool resetQuantity) {
            if (!Plugin.CraftQuantityEnabled || !this.craftControls || !this.nativeCraftButton) {
                return;
            }
            if (this.nativeDoCraftingDepth > 0) {
                return;
            }

            if (!this.IsCraftTab()) {
                this.craftControls.SetActive(false);
                this.RestoreCraftDuration();
                this.RestoreNativeProgressLayout();
                this.SetNativeCraftVisualHidden(false);
                this.craftControlsDirty = false;
                return;
            }
            this.ApplyProductionProgressLayout();

            if (resetQuantity) {
                this.craftQuantity = 1;
                if (this.quantityInput) {
                    this.quantityInput.SetTextWithoutNotify("1");
                }
            }

            Recipe recipe = this.CurrentRecipe();
            if (recipe == null || !recipe.m_item) {
                this.craftControls.SetActive(false);
                this.RestoreCraftDuration();
                return;
            }

            if (this.IsCraftUiVisible()) {
                this.craftControls.SetActive(true);
            }
            int quantity = this.ReadCraftQuantity();
            this.craftQuantity = quantity;
            if (this.quantityInput) {
                this.quantityInput.SetTextWithoutNotify(quantity.ToString());
            }
            int crafts = Mathf.Max(1, quantity);

            TMP_Text descriptionText = RecipeDescriptionField?.GetValue(this.gui) as TMP_Text;
            // The description text is saved before UpdateRecipe and written back in finally, so
            // the game's rebuild leaves it unchanged.
            string originalDescription = descriptionText ? descriptionText.text : null;
            try {
                MultiCraftingField?.SetValue(this.gui, crafts > 1);
                MultiCraftAmountField?.SetValue(this.gui, crafts);
                this.SyncCraftDuration(crafts);
                TouchMultiCraftingField?.SetValue(this.gui, false);
                if (UpdateRecipeMethod != null && Player.m_localPlayer != null) {
                    UpdateRecipeMethod.Invoke(this.gui, new object[] { Player.m_localPlayer, 0f });
                }
                int displayCrafts = this.RequirementDisplayQuantity();
                int requirementCrafts = Mathf.Max(1, displayCrafts);
                this.RefreshNativeRequirementSlots(recipe, requirementCrafts);
                this.RefreshRecipeName(recipe, displayCrafts);
            } catch (Exception error) {
                Plugin.Instance.Report(error);
            } finally {
                if (descriptionText && originalDescription != null) {
                    descriptionText.text = originalDescription;
                }
                // Runs again in finally so the batch suffix is present even if the rebuild threw
                // before the first call.
                this.RefreshRecipeName(recipe, this.RequirementDisplayQuantity());
            }
            // The label is reset to Create only when idle; during a craft SetCraftingVisualState
            // owns the text.
            if (this.createButton && !this.craftInProgress) {
                this.RefreshCustomCraftInteractability();
                TMP_Text label = this.createButton.GetComponentInChildren<TMP_Text>(true);
                if (label) {
                    label.text = Translations.Create(Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English");
                }
            }
            this.craftControlsDirty = false;
            this.RefreshCraftActionState();
        }

        /// <summary>
        /// Entry point used each frame by LateUpdate: does nothing without a recipe, with the craft
        /// UI hidden or off the craft tab.
        /// </summary>
        internal void RefreshNativeRequirementSlots() {
            Recipe recipe = this.CurrentRecipe();
            if (recipe == null || !recipe.m_item || !this.IsCraftUiVisible() || !this.IsCraftTab()) {
                return;
            }
            int displayCrafts = this.RequirementDisplayQuantity();
            int crafts = Mathf.Max(1, displayCrafts);
            this.RefreshNativeRequirementSlots(recipe, crafts);
            this.RefreshRecipeName(recipe, displayCrafts);
        }

        /// <summary>
        /// Leaves the rows alone when an external provider is present. Recipes needing only one
        /// ingredient go back to the game's SetupRequirementList with crafts as the fourth
        /// argument. Otherwise rows are filled in order from requirements of the current mode with
        /// a positive amount: icon, localized name, per-craft amount times crafts, white when
        /// stocked and red when short.
        /// </summary>
        private void RefreshNativeRequirementSlots(Recipe recipe, int crafts) {
            if (!recipe || Player.m_localPlayer == null) {
                return;
            }

            if (CraftRequirementCompatibility.HasExternalProvider) {
                return;
            }
            CraftingStation currentStation = Player.m_localPlayer.GetCurrentCraftingStation();
            bool upgrading = currentStation && currentStation.m_upgrader;
            int quality = this.RecipeQuality(recipe);
            ItemDrop.ItemData upgradeItem =
                CraftUpgradeItemField?.GetValue(this.gui) as ItemDrop.ItemData;
            if (upgrading && upgradeItem != null) {
                quality = Mathf.Max(1, upgradeItem.m_quality + 1);
            }
            GameObject[] rows = RecipeRequirementListField?.GetValue(this.gui) as GameObject[];
            if (rows == null || rows.Length == 0 || recipe.m_resources == null) {
                return;
            }

            if (recipe.m_requireOnlyOneIngredient && SetupRequirementListMethod != null) {
                SetupRequirementListMethod.Invoke(this.gui,
                    new object[] { quality, Player.m_localPlayer, upgrading, crafts });
                return;
            }

            int rowIndex = 0;
            for (int resourceIndex = 0;
                 resourceIndex < recipe.m_resources.Length && rowIndex < rows.Length;
                 resourceIndex++) {
                Piece.Requirement requirement = recipe.m_resources[resourceIndex];
                if (requirement == null || !requirement.m_resItem ||
                    requirement.m_upgraderResource != upgrading) {
                    continue;
                }

                int amount = requirement.GetAmount(quality);
                if (amount <= 0) {
                    continue;
                }

                GameObject rowObject = rows[rowIndex];
                if (!rowObject) {
                    continue;
                }
                Image iconImage = rowObject.transform.Find("res_icon")?.GetComponent<Image>();
                TMP_Text nameText = rowObject.transform.Find("res_name")?.GetComponent<TMP_Text>();
                TMP_Text amountText = rowObject.transform.Find("res_amount")?.GetComponent<TMP_Text>();
                UITooltip tooltip = rowObject.GetComponent<UITooltip>();
                ItemDrop.ItemData itemData = requirement.m_resItem.m_itemData;
                if (itemData == null || itemData.m_shared == null) {
                    continue;
                }
                // Example: 3 per craft with a batch of 4 shows 12, and a stock of 10 turns the
                // amount red.
                int required = amount * Mathf.Max(1, crafts);

                if (iconImage) {
                    iconImage.sprite = itemData.GetIcon();
                    iconImage.color = Color.white;
                    iconImage.gameObject.SetActive(true);
                }
                string itemName = Localization.instance != null
                    ? Localization.instance.Localize(itemData.m_shared.m_name)
                    : itemData.m_shared.m_name;
                if (nameText) {
                    nameText.text = itemName;
                    nameText.gameObject.SetActive(true);
                }
                if (amountText) {
                    amountText.text = required.ToString();
                    int has = Player.m_localPlayer.GetInventory().CountItems(itemData.m_shared.m_name, -1, true);
                    amountText.color = has >= required ? Color.white : Color.red;
                    amountText.gameObject.SetActive(true);
                }
                if (tooltip) {
                    tooltip.m_text = itemName;
                }
                rowObject.SetActive(true);
                rowIndex++;
            }

            // Rows left over keep their object active but have icon, name and amount hidden and an
            // empty tooltip.
            for (; rowIndex < rows.Length; rowIndex++) {
                GameObject rowObject = rows[rowIndex];
                if (!rowObject) {
                    continue;
                }
                rowObject.transform.Find("res_icon")?.gameObject.SetActive(false);
                rowObject.transform.Find("res_name")?.gameObject.SetActive(false);
                rowObject.transform.Find("res_amount")?.gameObject.SetActive(false);
                UITooltip tooltip = rowObject.GetComponent<UITooltip>();
                if (tooltip) {
                    tooltip.m_text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Reapplies every translated text and marks the list, chest filter and both layouts dirty,
        /// since new text can change widths.
        /// </summary>
        public void RefreshLanguage() {
            string language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
            if (this.placeholder) {
                this.placeholder.text = Translations.Placeholder(language);
            }
            if (this.chestPlaceholder) {
                this.chestPlaceholder.text = Translations.Placeholder(language);
            }
            this.SetChestSortLabel();
            for (int index = 0; index < this.recipeTypeFilters.Count; index++) {
                RecipeTypeFilter filter = this.recipeTypeFilters[index];
                if (filter == null) {
                    continue;
                }
                UITooltip tooltip = filter.Button ? filter.Button.GetComponent<UITooltip>() : null;
                if (tooltip) {
                    tooltip.m_text = LocalizedRecipeTypeTooltip(filter);
                }

                if (filter.Glyph) {
                    filter.Glyph.text = RecipeTypeGlyph(filter.Key, filter.Tooltip, filter.Glyph);
                }
            }
            if (this.craftControls && this.CurrentRecipe() != null) {
                this.RefreshCraftControls(false);
            }
            this.craftDirty = true;
            this.chestDirty = true;
            this.craftSearchLayoutDirty = true;
            this.chestLayoutDirty = true;
        }

        /// <summary>
        /// Copies the ScrollRect's placement, then collapses the bar to a 34-high strip hanging
        /// from the list's top edge. It is placed at the middle of that edge measured at the
        /// original offset, and the list top is then lowered 40, which leaves a 6 gap below the
        /// bar. Example: a list top at 500 puts the bar at 466–500 and the list top at 460, in the
        /// list's units.
        /// </summary>
        private void SetCraftLayout() {
            if (!this.root || !this.scroll || !this.craftParent) {
                return;
            }

            RectTransform rootRect = (RectTransform)this.root.transform;
            rootRect.anchorMin = this.scroll.anchorMin;
            rootRect.anchorMax = this.scroll.anchorMax;
            rootRect.pivot = this.scroll.pivot;
            rootRect.sizeDelta = this.scroll.sizeDelta;
            rootRect.anchoredPosition = this.scroll.anchoredPosition;
            // Setting anchorMin.y to anchorMax.y makes the height independent of the parent, so
            // SetSizeWithCurrentAnchors can fix it at 34.
            rootRect.anchorMin = new Vector2(rootRect.anchorMin.x, rootRect.anchorMax.y);
            rootRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 34f);
            rootRect.pivot = new Vector2(0.5f, 1f);
            // The edge is read at the game's own offset, so a repeated call places the bar where the
            // first did.
            this.scroll.offsetMax = this.originalMax;
            this.scroll.GetWorldCorners(this.scratchCorners);
            rootRect.position = (this.scratchCorners[1] + this.scratchCorners[2]) * 0.5f;
            this.scroll.offsetMax = this.originalMax - new Vector2(0f, 40f);
            this.root.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.06f, 0.96f);
            // Moved last so it draws over the list; UpdateLayout repeats this whenever it stops
            // being last.
            this.root.transform.SetAsLastSibling();
            this.root.SetActive(true);
            this.stationLayoutApplied = true;
        }

        /// <summary>
        /// Writes the original offset back only when the lowered layout was applied, then marks it
        /// as not applied.
        /// </summary>
        private void RestoreStationLayout() {
            if (this.scroll && this.stationLayoutApplied) {
                this.scroll.offsetMax = this.originalMax;
            }
            this.stationLayoutApplied = false;
        }

        /// <summary>
        /// Runs every LateUpdate. It detects container open and close, records tab changes for a
        /// scroll reset, computes which pieces should show, toggles them, places those that are
        /// dirty or newly visible, and removes the chest filter when chest search no longer
        /// applies.
        /// </summary>
        private void UpdateLayout() {
            this.SyncRecipeTypeFilterConfiguration();
            bool containerOpen = this.gui && this.gui.IsContainerOpen();
            bool chestVisible = Plugin.EnableChestSearch.Value && containerOpen;
            // A newly opened container gets its grid base captured fresh; closing puts the grid
            // back.
            if (containerOpen && !this.lastContainerOpen) {
                this.chestGridPositionCaptured = false;
            }
            if (!containerOpen && this.lastContainerOpen) {
                this.RestoreChestGridPosition();
            }
            this.lastContainerOpen = containerOpen;
            bool showCraftSearch = this.IsCraftUiVisible();
            bool craftTab = this.IsCraftTab();
            if (!showCraftSearch) {
                this.craftTabKnown = false;
            } else if (!this.craftTabKnown || this.lastCraftTab != craftTab) {
                this.craftTabKnown = true;
                this.lastCraftTab = craftTab;
                this.recipeScrollResetPending = true;
            }
            bool showChestSearch = showCraftSearch && chestVisible;
            bool showRecipeSearch = showCraftSearch && Plugin.EnableCraftSearch.Value;
            bool showChestSort = showChestSearch && Plugin.EnableChestSort.Value;
            bool showRecipeTypeFilters = showRecipeSearch && Plugin.EnableRecipeTypeFilters.Value &&
                                         this.recipeTypeFilters.Count > 0;
            // Controls also stay up during a pending switch-off so a running batch can still be
            // shown and cancelled.
            bool showCraftControls = showCraftSearch && craftTab &&
                                     (Plugin.CraftQuantityEnabled || this.quantityDisablePending);
            this.SetNativeCraftVisualHidden(showCraftControls);
            if (showCraftControls) {
                this.ApplyProductionProgressLayout();
            }
            else {
                this.RestoreNativeProgressLayout();
            }
            if (!showRecipeSearch && this.stationLayoutApplied) {
                this.RestoreStationLayout();
            }
            // Shown or hidden, the recipe list is rebuilt with or without the search and filters.
            if (this.root && this.root.activeSelf != showRecipeSearch) {
                this.root.SetActive(showRecipeSearch);
                this.craftDirty = true;
            }
            // While the controls are dirty RefreshCraftControls decides their visibility, so this
            // only corrects it between refreshes and only when a recipe is selected.
            if (this.craftControls && !this.craftControlsDirty &&
                this.craftControls.activeSelf != showCraftControls && this.CurrentRecipe() != null) {
                this.craftControls.SetActive(showCraftControls);
            }
            if (this.chestRoot && this.chestRoot.activeSelf != showChestSearch) {
                this.chestRoot.SetActive(showChestSearch);
            }
            if (this.chestSortButton && this.chestSortButton.gameObject.activeSelf != showChestSort) {
                this.chestSortButton.gameObject.SetActive(showChestSort);
                this.chestLayoutDirty = true;
            }
            if (this.recipeTypeFilterRoot && this.recipeTypeFilterRoot.gameObject.activeSelf != showRecipeTypeFilters) {
                this.recipeTypeFilterRoot.gameObject.SetActive(showRecipeTypeFilters);
                this.recipeTypeFiltersDirty = true;
            }

            // Placed again when dirty or when the craft UI has just appeared, since the panel may
            // have moved while hidden.
            if (showRecipeSearch && (this.craftSearchLayoutDirty || !this.lastInventoryVisible)) {
                this.SetCraftLayout();
                this.craftSearchLayoutDirty = false;
            }

            // Moved back to last if the parent's children were reordered, so the bar keeps drawing
            // above the list.
            if (showRecipeSearch && this.root && this.root.transform.parent == this.craftParent &&
                this.root.transform.GetSiblingIndex() != this.craftParent.childCount - 1) {
                this.root.transform.SetAsLastSibling();
            }

            if (showChestSearch && (this.chestLayoutDirty || !this.lastChestSearchVisible)) {
                this.PositionChestSearch();
                if (showChestSort) {
                    this.PositionChestSortButton();
                }
                this.chestLayoutDirty = false;
            }

            if (showRecipeTypeFilters && this.recipeTypeFiltersDirty) {
                this.PositionRecipeTypeFilters();
            }

            this.lastInventoryVisible = showCraftSearch;
            this.lastChestSearchVisible = showChestSearch;
            // The filter is restored only if one was applied, as marked by a non-null
            // lastChestQuery.
            if (!chestVisible) {
                if (this.lastChestQuery != null) {
                    ChestFilter.Restore(this.gui);
                }

                this.lastChestQuery = null;
            }
        }

        /// <summary>
        /// StopMovement drops any scroll inertia and a normalized position of 1 is the top.
        /// </summary>
        private void ResetRecipeScroll() {
            if (!this.scroll) {
                return;
            }

            ScrollRect scrollRect = this.scroll.GetComponent<ScrollRect>();
            if (!scrollRect) {
                return;
            }

            scrollRect.StopMovement();
            scrollRect.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Places the chest bar with its top 2 above the bottom of the container name, width
        /// max(160, 80% of the container), so 400 gives 320 and 150 gives 160. The grid keeps its
        /// original bottom; its top drops to ChestSearchGap below the bar, never above its original
        /// top: base top 300 and bar bottom 280 give 274.
        /// </summary>
        private void PositionChestSearch() {
            if (!this.chestRoot || !this.containerRoot) {
                return;
            }

            TMP_Text name = ContainerNameField?.GetValue(this.gui) as TMP_Text;
            if (!name) {
                return;
            }

            RectTransform nameRect = name.rectTransform;
            Vector3 bottom = nameRect.TransformPoint(new Vector3(nameRect.rect.center.x, nameRect.rect.yMin, 0f));
            RectTransform rect = (RectTransform)this.chestRoot.transform;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 26f);
            // The pivot is the top edge; it sits 2 above the name's bottom edge, so the bar overlaps
            // the name by 2.
            rect.position = bottom + Vector3.up * 2f;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                Mathf.Max(160f, this.containerRoot.rect.width * 0.8f));

            // The grid and scrollbar are looked up again if they were not available at startup.
            if (!this.chestGridRect && this.gui.ContainerGrid) {
                this.chestGridRect = this.gui.ContainerGrid.GetComponent<RectTransform>();
            }
            if (!this.chestScrollbarRect && this.gui.ContainerGrid) {
                this.chestScrollbarRect = (GridScrollbarField?.GetValue(this.gui.ContainerGrid) as Scrollbar)?
                    .transform as RectTransform;
            }

            if (this.chestGridRect) {
                if (!this.chestGridPositionCaptured) {
                    this.chestGridBasePosition = this.chestGridRect.anchoredPosition;
                    this.chestGridBaseSize = this.chestGridRect.sizeDelta;
                    this.chestGridRect.GetWorldCorners(this.scratchCorners);
                    this.chestGridBaseBottom = this.scratchCorners[0];
                    this.chestGridBaseTop = this.scratchCorners[1];
                    this.chestGridPositionCaptured = true;
                }

                rect.GetWorldCorners(this.scratchCorners);
                // The lower of the two bottom corners is used, so the bar's bottom edge is found
                // even when the rect is rotated.
                float chestBottom = Mathf.Min(this.scratchCorners[0].y, this.scratchCorners[3].y);
                float gridTop = Mathf.Min(this.chestGridBaseTop.y, chestBottom - ChestSearchGap);
                SetVerticalBounds(this.chestGridRect, this.chestGridBaseBottom.y, gridTop);

                // A scrollbar inside the grid moves with it, so only a separate one gets the same
                // bounds.
                if (this.chestScrollbarRect && !this.chestScrollbarRect.IsChildOf(this.chestGridRect)) {
                    if (!this.chestScrollbarPositionCaptured) {
                        this.chestScrollbarBasePosition = this.chestScrollbarRect.anchoredPosition;
                        this.chestScrollbarBaseSize = this.chestScrollbarRect.sizeDelta;
                        this.chestScrollbarPositionCaptured = true;
                    }
                    SetVerticalBounds(this.chestScrollbarRect, this.chestGridBaseBottom.y, gridTop);
                }
            }
        }

        /// <summary>
        /// Returns at once when the bounds are inverted or already within 0.25 world units. The
        /// world top and bottom are converted into the parent's space at the rect's own x and z to
        /// get a local height; heights of 1 or less are skipped. After resizing, the rect is
        /// shifted so its bottom lands on bottomWorldY, which works whatever the pivot.
        /// </summary>
        private static void SetVerticalBounds(RectTransform rect, float bottomWorldY, float topWorldY) {
            if (!rect || topWorldY <= bottomWorldY) {
                return;
            }

            rect.GetWorldCorners(SharedCorners);
            if (Mathf.Abs(SharedCorners[0].y - bottomWorldY) < 0.25f &&
                Mathf.Abs(SharedCorners[1].y - topWorldY) < 0.25f) {
                return;
            }

            RectTransform parent = rect.parent as RectTransform;
            if (!parent) {
                return;
            }

            Vector3 localTop = parent.InverseTransformPoint(new Vector3(rect.position.x, topWorldY, rect.position.z));
            Vector3 localBottom = parent.InverseTransformPoint(new Vector3(rect.position.x, bottomWorldY, rect.position.z));
            float height = localTop.y - localBottom.y;
            if (height <= 1f) {
                return;
            }

            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            rect.GetWorldCorners(SharedCorners);
            rect.position += Vector3.up * (bottomWorldY - SharedCorners[0].y);
        }

        /// <summary>
        /// Writes back the values captured on open and clears both capture flags, so the next
        /// container is measured fresh.
        /// </summary>
        private void RestoreChestGridPosition() {
            if (this.chestGridRect && this.chestGridPositionCaptured) {
                this.chestGridRect.anchoredPosition = this.chestGridBasePosition;
                this.chestGridRect.sizeDelta = this.chestGridBaseSize;
            }

            if (this.chestScrollbarRect && this.chestScrollbarPositionCaptured) {
                this.chestScrollbarRect.anchoredPosition = this.chestScrollbarBasePosition;
                this.chestScrollbarRect.sizeDelta = this.chestScrollbarBaseSize;
            }
            this.chestGridPositionCaptured = false;
            this.chestScrollbarPositionCaptured = false;
        }

        /// <summary>
        /// Reacts only to a real change. Text fields lose focus first. Turning it on cancels a
        /// pending switch-off, clears the multi-craft and touch flags, builds the controls if they
        /// were never built and marks them dirty. Turning it off during a running craft only sets
        /// the pending flag; otherwise it switches off at once.
        /// </summary>
        internal void OnCraftQuantitySettingChanged(bool enabled) {
            if (this.craftQuantitySettingEnabled == enabled) {
                return;
            }

            this.craftQuantitySettingEnabled = enabled;
            if (this.gui) {
                this.BlurTextInputsForCraft(this.gui);
            }
            this.nativeCraftModifierKnown = false;
            this.nativeCraftModifierRefreshPending = false;
            if (enabled) {
                this.quantityDisablePending = false;
                if (this.gui) {
                    MultiCraftingField?.SetValue(this.gui, false);
                    TouchMultiCraftingField?.SetValue(this.gui, false);
                }
                if (!this.craftControls && this.gui) {
                    this.CreateCraftControls(this.FindTextSample());
                }
                this.craftControlsDirty = true;
                Plugin.LogInfo("Quantity Crafting enabled; custom quantity controls are active.");
                return;
            }

            this.BlurQuantity();
            if (this.IsCraftTimerActive()) {
                this.quantityDisablePending = true;
                Plugin.LogInfo("Quantity Crafting disabled; the current batch will finish before vanilla crafting is restored.");
            }
            else {
                this.DisableCraftQuantityNow();
            }
        }

        /// <summary>
        /// A timer of 0 or more counts as a running craft, the same test used elsewhere; a missing
        /// field or reflection error counts as none.
        /// </summary>
        private bool IsCraftTimerActive() {
            if (!this.gui || CraftTimerField == null) {
                return false;
            }

            try {
                return Convert.ToSingle(CraftTimerField.GetValue(this.gui)) >= 0f;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Drops the pending batch, resets the quantity to 1 and restores the native multi-craft
        /// amount captured at build time. It then hides the controls, shows the native button and
        /// progress layout, and leaves a modifier refresh pending so the game's panel is redrawn
        /// once on the next check.
        /// </summary>
        private void DisableCraftQuantityNow() {
            this.quantityDisablePending = false;
            this.pendingCraftBatch = 0;
            this.pendingCraftRecipe = null;
            this.craftQuantity = 1;
            if (this.quantityInput) {
                this.quantityInput.SetTextWithoutNotify("1");
            }
            if (this.gui && this.nativeCraftStateCaptured) {
                MultiCraftingField?.SetValue(this.gui, false);
                MultiCraftAmountField?.SetValue(this.gui, this.originalMultiCraftAmount);
                TouchMultiCraftingField?.SetValue(this.gui, false);
            }
            this.RestoreCraftDuration();
            this.craftInProgress = false;
            this.craftControlsDirty = false;
            if (this.craftControls) {
                this.craftControls.SetActive(false);
            }
            this.SetNativeCraftVisualHidden(false);
            this.RestoreNativeProgressLayout();
            this.nativeCraftModifierKnown = false;
            this.nativeCraftModifierRefreshPending = true;
            Plugin.LogInfo("Quantity Crafting disabled; native Shift/AltPlace input is restored and the vanilla multi-craft amount is " +
                           (this.nativeCraftStateCaptured
                               ? this.originalMultiCraftAmount.ToString()
                               : "unchanged") +
                           ".");
        }

        /// <summary>
        /// Called when the inventory opens: reloads or clears both queries per the keep settings,
        /// resets the quantity to 1, drops any pending batch, and marks every list, layout and
        /// scroll state dirty.
        /// </summary>
        public void OnInventoryShown() {
            if (!Plugin.KeepCraftSearchText.Value) {
                Plugin.CraftSearchText = string.Empty;
            }

            if (!Plugin.KeepChestSearchText.Value) {
                Plugin.ChestSearchText = string.Empty;
            }

            this.input?.SetTextWithoutNotify(Plugin.CraftSearchText);
            this.chestInput?.SetTextWithoutNotify(Plugin.ChestSearchText);
            this.craftQuantity = 1;
            this.ClearPendingCraftBatch();
            this.quantityInput?.SetTextWithoutNotify("1");
            this.craftDirty = true;
            this.chestDirty = true;
            this.craftControlsDirty = true;
            this.nativeCraftModifierKnown = false;
            this.nativeCraftModifierRefreshPending = false;
            this.craftTabKnown = false;
            this.recipeScrollResetPending = true;
            this.craftSearchLayoutDirty = true;
            this.chestLayoutDirty = true;
        }

        /// <summary>
        /// Called when the inventory closes. Pending crafts are dropped, focus is released and
        /// visuals go idle before the layouts are restored. Filter selection and texts are cleared
        /// unless their keep settings say otherwise, and the container filter is always removed.
        /// </summary>
        public void OnInventoryHidden() {
            this.ClearPendingCraftBatch();
            this.Blur();
            this.BlurChest();
            this.BlurQuantity();
            this.SetCraftingVisualState(false);
            if (Plugin.KeepRecipeTypeFilters == null || !Plugin.KeepRecipeTypeFilters.Value) {
                this.ClearRecipeTypeFilters();
            }
            this.RestoreStationLayout();
            this.RestoreChestGridPosition();

            if (!Plugin.KeepCraftSearchText.Value) {
                this.ClearLocalText();
            }

            if (!Plugin.KeepChestSearchText.Value) {
                this.ClearChestText();
            }
            this.lastChestQuery = null;
            ChestFilter.Restore(this.gui);
            this.nativeCraftModifierKnown = false;
            this.nativeCraftModifierRefreshPending = false;
            if (this.craftControls) {
                this.craftControls.SetActive(false);
            }
        }

        /// <summary>
        /// Empties the query both in the plugin store and in the field, without notify, and queues
        /// a list rebuild.
        /// </summary>
        public void ClearLocalText() {
            Plugin.CraftSearchText = string.Empty;
            if (this.input) {
                this.input.SetTextWithoutNotify(string.Empty);
            }

            this.craftDirty = true;
        }

        /// <summary>
        /// Also removes the applied chest filter at once rather than waiting for the next frame.
        /// </summary>
        public void ClearChestText() {
            Plugin.ChestSearchText = string.Empty;
            if (this.chestInput) {
                this.chestInput.SetTextWithoutNotify(string.Empty);
            }

            this.lastChestQuery = null;
            this.chestDirty = true;
            ChestFilter.Restore(this.gui);
        }

        public void ClearAllTexts() {
            this.ClearLocalText();
            this.ClearChestText();
        }

        private void ClearSearch() {
            this.ClearLocalText();
            this.Blur();
        }

        private void ClearChestSearch() {
            this.ClearChestText();
            this.BlurChest();
        }

        /// <summary>
        /// Forces the container filter to be applied again on the next visible frame.
        /// </summary>
        internal void RefreshContainerFilter() {
            this.lastChestQuery = null;
            this.chestDirty = true;
        }

        /// <summary>
        /// After the grid is redrawn the filter is reapplied only for a non-blank query; a blank
        /// query has nothing to reapply.
        /// </summary>
        internal void NotifyContainerGridUpdated() {
            if (!string.IsNullOrWhiteSpace(this.ChestQuery)) {
                this.chestDirty = true;
            }
        }

        /// <summary>
        /// Leaves edit mode without clearing the text selection, and clears the event system's
        /// selection only when it still points at this field, so another selected control keeps its
        /// focus.
        /// </summary>
        private void Blur() {
            if (!this.input) {
                return;
            }

            this.input.DeactivateInputField(false);
            if (EventSystem.current && EventSystem.current.currentSelectedGameObject == this.input.gameObject) {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        private void BlurChest() {
            if (!this.chestInput) {
                return;
            }

            this.chestInput.DeactivateInputField(false);
            if (EventSystem.current && EventSystem.current.currentSelectedGameObject == this.chestInput.gameObject) {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        private void BlurQuantity() {
            if (!this.quantityInput) {
                return;
            }
            this.quantityInput.DeactivateInputField(false);
            if (EventSystem.current &&
                EventSystem.current.currentSelectedGameObject == this.quantityInput.gameObject) {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// Releases all three fields, but only for this bar's own GUI.
        /// </summary>
        internal void BlurTextInputsForCraft(InventoryGui instance) {
            if (!this.gui || instance != this.gui) {
                return;
            }
            this.Blur();
            this.BlurChest();
            this.BlurQuantity();
        }

        /// <summary>
        /// Works only with quantity crafting off and the craft tab showing. It watches the AltPlace
        /// and JoyLStick buttons and, on a change or when first seen pressed, runs the game's
        /// UpdateRecipe once so the panel shows the modifier's effect. The refresh waits while a
        /// craft runs or until a recipe, player and visible UI exist.
        /// </summary>
        private void RefreshVanillaCraftModifierPreview() {
            if (Plugin.CraftQuantityEnabled) {
                this.nativeCraftModifierKnown = false;
                this.nativeCraftModifierRefreshPending = false;
                return;
            }
            if (!this.gui || !this.IsCraftTab()) {
                this.nativeCraftModifierKnown = false;
                this.nativeCraftModifierRefreshPending = false;
                return;
            }
            bool modifierDown = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyLStick");
            if (!this.nativeCraftModifierKnown) {
                this.nativeCraftModifierKnown = true;
                this.lastNativeCraftModifierDown = modifierDown;
                if (modifierDown) {
                    this.nativeCraftModifierRefreshPending = true;
                }
            } else if (modifierDown != this.lastNativeCraftModifierDown) {
                this.lastNativeCraftModifierDown = modifierDown;
                this.nativeCraftModifierRefreshPending = true;
            }
            if (!this.nativeCraftModifierRefreshPending || this.IsCraftTimerActive() ||
                !this.IsCraftUiVisible() || this.CurrentRecipe() == null ||
                !Player.m_localPlayer || UpdateRecipeMethod == null) {
                return;
            }
            this.nativeCraftModifierRefreshPending = false;
            try {
                UpdateRecipeMethod.Invoke(this.gui, new object[] { Player.m_localPlayer, 0f });
            } catch (Exception error) {
                Plugin.Instance.Report(error);
            }
        }

        /// <summary>
        /// Ctrl+Backspace is captured here and applied in LateUpdate from the recorded text, so
        /// whatever the field did with the key in between is replaced. While Tab or Escape is held,
        /// any focused field loses focus.
        /// </summary>
        private void Update() {
            this.CaptureCtrlBackspace(this.input);
            this.CaptureCtrlBackspace(this.chestInput);
            this.CaptureCtrlBackspace(this.quantityInput);
            if (!this.IsCraftUiVisible() || !IsGlobalShortcutPressed()) {
                return;
            }

            if (this.input && this.input.isFocused) {
                this.Blur();
            }

            if (this.chestInput && this.chestInput.isFocused) {
                this.BlurChest();
            }
            if (this.quantityInput && this.quantityInput.isFocused) {
                this.BlurQuantity();
            }
        }

        /// <summary>
        /// The Ctrl+Backspace result is applied first so the dirty flags it sets are handled later
        /// in the same frame. A pending switch-off finishes once no craft runs. Losing the local
        /// player calls Plugin.ClearSession once per loss. Layout comes before content refreshes.
        /// </summary>
        private void LateUpdate() {
            this.ApplyCtrlBackspace();
            if (this.quantityDisablePending && !this.IsCraftTimerActive()) {
                this.DisableCraftQuantityNow();
            }
            if (Player.m_localPlayer) {
                this.hadPlayer = true;
            } else if (this.hadPlayer) {
                this.hadPlayer = false;
                Plugin.ClearSession();
            }

            this.UpdateLayout();
            if (this.recipeScrollResetPending && this.IsCraftUiVisible()) {
                this.ResetRecipeScroll();
                this.recipeScrollResetPending = false;
            }
            if (!Player.m_localPlayer || !this.IsCraftUiVisible()) {
                return;
            }

            if (this.craftDirty) {
                // Rebuilds the recipe list through the game's UpdateCraftingPanel, jumps to the
                // top and marks the controls dirty, since the selected recipe may have changed.
                this.craftDirty = false;
                if (Refresh != null) {
                    Refresh.Invoke(this.gui, new object[] { false });
                }
                this.ResetRecipeScroll();
                this.recipeScrollResetPending = false;
                this.craftControlsDirty = true;
            }

            if (this.craftControlsDirty) {
                this.RefreshCraftControls(false);
            }

            // Re-checked every idle frame while the setting is on, so requirement totals and the
            // Create state follow inventory changes.
            if (Plugin.CraftQuantityEnabled && this.craftControls && !this.craftInProgress && this.IsCraftTab()) {
                this.RefreshNativeRequirementSlots();
                this.RefreshCustomCraftInteractability();
            }

            // Applied only while chest search is on and a container is open. Otherwise chestDirty
            // stays set until both hold.
            if (this.chestDirty && Plugin.EnableChestSearch.Value && this.gui.IsContainerOpen()) {
                this.chestDirty = false;
                ChestFilter.Apply(this.gui, this.ChestQuery);
                this.lastChestQuery = this.ChestQuery ?? string.Empty;
            }

            this.RefreshVanillaCraftModifierPreview();
        }

        /// <summary>
        /// Records only one field per frame; the first focused field that saw Ctrl+Backspace wins
        /// until ApplyCtrlBackspace clears the record.
        /// </summary>
        private void CaptureCtrlBackspace(TMP_InputField field) {
            if (this.pendingCtrlBackspaceField || !field || !field.isFocused ||
                !Input.GetKeyDown(KeyCode.Backspace) ||
                (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))) {
                return;
            }

            this.pendingCtrlBackspaceField = field;
            this.pendingCtrlBackspaceText = field.text ?? string.Empty;
            this.pendingCtrlBackspaceCaret = field.stringPosition;
            this.pendingCtrlBackspaceAnchor = field.selectionStringAnchorPosition;
        }

        /// <summary>
        /// Deletes the selection when there is one; otherwise deletes back to the start of the
        /// previous word, including whitespace after it. Example: "iron sword  " with the caret at
        /// 12 skips the two spaces, walks back over "sword" to 5 and leaves "iron " with the caret
        /// at 5. A caret at 0 with no selection deletes nothing.
        /// </summary>
        private void ApplyCtrlBackspace() {
            TMP_InputField field = this.pendingCtrlBackspaceField;
            if (!field) {
                this.pendingCtrlBackspaceText = null;
                return;
            }

            string text = this.pendingCtrlBackspaceText ?? string.Empty;
            int caret = Mathf.Clamp(this.pendingCtrlBackspaceCaret, 0, text.Length);
            int anchor = Mathf.Clamp(this.pendingCtrlBackspaceAnchor, 0, text.Length);
            int start = Mathf.Min(caret, anchor);
            int end = Mathf.Max(caret, anchor);
            if (start == end) {
                start = end;
                while (start > 0) {
                    start--;
                    if (!char.IsWhiteSpace(text[start])) {
                        break;
                    }
                }
                while (start > 0 && !char.IsWhiteSpace(text[start - 1])) {
                    start--;
                }
            }

            if (start != end) {
                string corrected = text.Remove(start, end - start);
                field.SetTextWithoutNotify(corrected);
                field.stringPosition = start;
                field.selectionStringAnchorPosition = start;
                // The text was set without notify, so the matching change handler is called
                // directly to update the stored query or quantity.
                if (field == this.input) {
                    this.OnQueryChanged(corrected);
                }
                else if (field == this.chestInput) {
                    this.OnChestQueryChanged(corrected);
                }
                else if (field == this.quantityInput) {
                    this.OnCraftQuantityChanged(corrected);
                }
            }

            this.pendingCtrlBackspaceField = null;
            this.pendingCtrlBackspaceText = null;
        }

        /// <summary>
        /// Stretches the label over its parent, takes the sample's font or the TMP default, and
        /// disables rich text and raycasts so clicks reach the parent control.
        /// </summary>
        private static TextMeshProUGUI Label(string name, Transform parent, TMP_Text sample) {
            GameObject labelObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            labelObject.transform.SetParent(parent, false);
            RectTransform labelRect = (RectTransform)labelObject.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            TextMeshProUGUI label = labelObject.GetComponent<TextMeshProUGUI>();
            if (sample && sample.font) {
                label.font = sample.font;
            } else if (TMP_Settings.defaultFontAsset) {
                label.font = TMP_Settings.defaultFontAsset;
            }
            label.fontSize = 15f;
            label.alignment = TextAlignmentOptions.TopLeft;
            label.richText = false;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// Puts the native GUI back: visuals idle, progress layout restored, CanvasGroups removed
        /// if added here or reset otherwise, native button active, and the original multi-craft
        /// values written back when captured with the setting on. It then destroys every object and
        /// sprite this class created.
        /// </summary>
        private void OnDestroy() {
            this.SetCraftingVisualState(false);
            this.RestoreNativeProgressLayout();
            if (this.nativeCraftCancelCanvasGroup) {
                if (this.nativeCraftCancelCanvasGroupCreated) {
                    UnityEngine.Object.Destroy(this.nativeCraftCancelCanvasGroup);
                }
                else {
                    this.nativeCraftCancelCanvasGroup.alpha = this.nativeCraftCancelCanvasAlpha;
                    this.nativeCraftCancelCanvasGroup.interactable = this.nativeCraftCancelCanvasInteractable;
                    this.nativeCraftCancelCanvasGroup.blocksRaycasts = this.nativeCraftCancelCanvasBlocksRaycasts;
                }
            }
            if (this.nativeCraftCanvasGroup) {
                if (this.nativeCraftCanvasGroupCreated) {
                    UnityEngine.Object.Destroy(this.nativeCraftCanvasGroup);
                }
                else {
                    this.nativeCraftCanvasGroup.alpha = this.nativeCraftCanvasAlpha;
                    this.nativeCraftCanvasGroup.interactable = this.nativeCraftCanvasInteractable;
                    this.nativeCraftCanvasGroup.blocksRaycasts = this.nativeCraftCanvasBlocksRaycasts;
                }
            }
            if (this.nativeCraftButton) {
                this.nativeCraftButton.gameObject.SetActive(true);
                if (Plugin.CraftQuantityEnabled && this.nativeCraftStateCaptured && this.gui) {
                    MultiCraftingField?.SetValue(this.gui, this.originalMultiCrafting);
                    MultiCraftAmountField?.SetValue(this.gui, this.originalMultiCraftAmount);
                }
            }
            this.RestoreStationLayout();
            if (this.scroll) {
                this.scroll.offsetMax = this.originalMax;
            }
            if (this.root) {
                UnityEngine.Object.Destroy(this.root);
            }
            if (this.chestRoot) {
                UnityEngine.Object.Destroy(this.chestRoot);
            }
            if (this.chestSortButton) {
                UnityEngine.Object.Destroy(this.chestSortButton.gameObject);
            }
            if (this.recipeTypeFilterRoot) {
                UnityEngine.Object.Destroy(this.recipeTypeFilterRoot.gameObject);
            }
            if (this.craftControls) {
                UnityEngine.Object.Destroy(this.craftControls);
            }
            DestroyCategorySprite(ref this.weaponCategorySprite);
            DestroyCategorySprite(ref this.armorCategorySprite);
            DestroyCategorySprite(ref this.consumableCategorySprite);
            DestroyCategorySprite(ref this.hammerCategorySprite);
            if (Plugin.Bar == this) {
                Plugin.Bar = null;
            }
        }

        /// <summary>
        /// The sprite does not own its texture, so both are destroyed; the ref parameter also
        /// clears the caller's field.
        /// </summary>
        private static void DestroyCategorySprite(ref Sprite sprite) {
            if (!sprite) {
                return;
            }

            Texture2D texture = sprite.texture;
            UnityEngine.Object.Destroy(sprite);
            if (texture) {
                UnityEngine.Object.Destroy(texture);
            }
            sprite = null;
        }

        /// <summary>
        /// Sizes the button 34×30 and places its top 4 below the weight text, both lengths
        /// converted to world space through the container's TransformVector. Without a weight text
        /// it sits 28% of the container width to the right of the name's centre. It is reparented
        /// to the container each time.
        /// </summary>
        private void PositionChestSortButton() {
            if (!this.chestSortButton || !this.containerRoot) {
                return;
            }

            RectTransform buttonRect = this.chestSortButton.transform as RectTransform;
            if (!buttonRect) {
                return;
            }

            buttonRect.SetParent(this.containerRoot, false);
            buttonRect.anchorMin = new Vector2(0.5f, 0.5f);
            buttonRect.anchorMax = new Vector2(0.5f, 0.5f);
            buttonRect.pivot = new Vector2(0.5f, 0.5f);
            buttonRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 34f);
            buttonRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 30f);

            TMP_Text weight = ContainerWeightField?.GetValue(this.gui) as TMP_Text;
            if (weight) {
                RectTransform weightRect = weight.rectTransform;
                Vector3 weightBottom = weightRect.TransformPoint(new Vector3(weightRect.rect.center.x, weightRect.rect.yMin, 0f));
                float gap = this.containerRoot.TransformVector(new Vector3(0f, 4f, 0f)).magnitude;
                float halfHeight = this.containerRoot.TransformVector(new Vector3(0f, buttonRect.rect.height * 0.5f, 0f)).magnitude;
                buttonRect.position = weightBottom + Vector3.down * (halfHeight + gap);
            } else {
                TMP_Text name = ContainerNameField?.GetValue(this.gui) as TMP_Text;
                if (!name) {
                    return;
                }
                Vector3 nameCenter = name.rectTransform.TransformPoint(name.rectTransform.rect.center);
                Vector3 offset = this.containerRoot.TransformVector(new Vector3(this.containerRoot.rect.width * 0.28f, 0f, 0f));
                buttonRect.position = nameCenter + offset;
            }

            buttonRect.SetAsLastSibling();
        }

        /// <summary>
        /// One filter button's state; Button is null when cloning failed, Label is the hidden
        /// cloned caption, Glyph the text fallback and Icon the generated sprite image or null.
        /// NormalColor keeps the cloned colour that the selected state shows.
        /// </summary>
        private sealed class RecipeTypeFilter {
            internal string Key;
            internal Button Button;
            internal Image Background;
            internal TMP_Text Label;
            internal TMP_Text Glyph;
            internal Image Icon;
            internal string Tooltip;
            internal Color NormalColor;
        }
    }
}
