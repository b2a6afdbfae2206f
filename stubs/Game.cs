// Stand-in for the game's own classes (global namespace): a plain replacement written from the
// plug-in's callers, so its jobs run outside the game. It keeps only what the plug-in reads by name
// and the behaviour its jobs rest on: the inventory screen with its crafting panel and chest, the
// recipe list, crafting with a timer, items, inventories, the item database and the language.
// A method that a patch targets carries NoInlining, so the JIT can't inline it past the patch.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public struct Vector2i {
    public int x;
    public int y;

    public Vector2i(int x, int y) {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => "(" + this.x + ", " + this.y + ")";
}

/// <summary>The selected language and the shown text of each "$token".</summary>
public class Localization {
    public static Localization instance;
    private readonly Dictionary<string, string> words = new Dictionary<string, string>();
    private string language;

    public Localization(string language) {
        this.language = string.IsNullOrEmpty(language) ? "English" : language;
    }

    public string GetSelectedLanguage() => this.language;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLanguage(string language) {
        this.language = language;
    }

    public void AddWord(string key, string value) {
        this.words[key] = value;
    }

    /// <summary>Replaces each "$token" with its word; unknown tokens stay as written.</summary>
    public string Localize(string text) {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) {
            return text ?? string.Empty;
        }

        StringBuilder result = new StringBuilder();
        int index = 0;
        while (index < text.Length) {
            int end = index + 1;
            while (text[index] == '$' && end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) {
                end++;
            }

            if (end > index + 1 && this.words.TryGetValue(text.Substring(index + 1, end - index - 1), out string word)) {
                result.Append(word);
            } else {
                result.Append(text, index, end - index);
            }
            index = end;
        }

        return result.ToString();
    }
}

/// <summary>Buttons read through Input, by the game's button names.</summary>
public static class ZInput {
    /// <summary>
    /// Each button name here maps to fixed keys, and any other name maps to no key, so that button
    /// never reads as pressed. The game's ZInput reads its buttons from its own bindings.
    /// </summary>
    private static KeyCode[] Keys(string name) {
        switch (name) {
            case "AltPlace": return new[] { KeyCode.LeftShift, KeyCode.RightShift };
            case "JoyLStick": return new[] { KeyCode.JoystickButton8 };
            case "Inventory": return new[] { KeyCode.Tab };
            case "Use": return new[] { KeyCode.E };
            case "Menu": return new[] { KeyCode.Escape };
            default: return new KeyCode[0];
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Array.Exists(Keys(name), Input.GetKey);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Array.Exists(Keys(name), Input.GetKeyDown);
}

public class ItemDrop : MonoBehaviour {
    public ItemData m_itemData = new ItemData();

    public class ItemData {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public Sprite GetIcon() => this.m_shared.m_icons != null && this.m_shared.m_icons.Length > 0 ? this.m_shared.m_icons[0] : null;

        public ItemData Clone() {
            ItemData copy = (ItemData)this.MemberwiseClone();
            return copy;
        }

        public enum ItemType {
            Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Bow, Ammo, Torch, Shield, Helmet, Chest, Legs,
            Shoulder, Hands, BuildPiece
        }

        public class SharedData {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

/// <summary>The game's item database: item prefabs by name, and the recipes.</summary>
public class ObjectDB : MonoBehaviour {
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<string, GameObject> itemByName = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() {
        instance = this;
        this.UpdateRegisters();
    }

    private void OnDestroy() {
        if (instance == this) {
            instance = null;
        }
    }

    /// <summary>Indexes every item of m_items by its prefab name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters() {
        this.itemByName.Clear();
        foreach (GameObject item in this.m_items) {
            if (item) {
                this.itemByName[item.name] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name) => this.itemByName.TryGetValue(name, out GameObject item) ? item : null;
}

public class Recipe : ScriptableObject {
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour {
    public class Requirement {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        /// <summary>Quality 1 (a new item) needs m_amount; each higher quality needs m_amountPerLevel per level.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? this.m_amount : (qualityLevel - 1) * this.m_amountPerLevel;
    }
}

public class CraftingStation : MonoBehaviour {
    public string m_name = string.Empty;
    public bool m_upgrader;
}

/// <summary>A grid of items; each item has its own grid position.</summary>
public class Inventory {
    public string m_name;
    public Action m_onChanged;
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    private readonly int width;
    private readonly int height;

    public Inventory(string name, int width, int height) {
        this.m_name = name;
        this.width = width;
        this.height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => this.items;
    public int GetWidth() => this.width;
    public int GetHeight() => this.height;

    public ItemDrop.ItemData GetItemAt(int x, int y) => this.items.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) {
        int count = 0;
        foreach (ItemDrop.ItemData item in this.items) {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) {
                count += item.m_stack;
            }
        }

        return count;
    }

    public float GetTotalWeight() {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in this.items) {
            weight += item.m_shared.m_weight * item.m_stack;
        }

        return weight;
    }

    /// <summary>Fills existing stacks first, then free slots in row order. False when some did not fit.</summary>
    public bool AddItem(GameObject prefab, int amount) {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop || amount <= 0) {
            return false;
        }

        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        foreach (ItemDrop.ItemData item in this.items) {
            if (amount > 0 && item.m_shared == shared && item.m_stack < shared.m_maxStackSize) {
                int added = Math.Min(amount, shared.m_maxStackSize - item.m_stack);
                item.m_stack += added;
                amount -= added;
            }
        }

        for (int slot = 0; amount > 0 && slot < this.width * this.height; slot++) {
            if (this.GetItemAt(slot % this.width, slot / this.width) != null) {
                continue;
            }

            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(amount, Math.Max(1, shared.m_maxStackSize));
            item.m_gridPos = new Vector2i(slot % this.width, slot / this.width);
            amount -= item.m_stack;
            this.items.Add(item);
        }

        this.Changed(true, true);
        return amount == 0;
    }

    public void RemoveItem(string name, int amount) {
        for (int index = this.items.Count - 1; index >= 0 && amount > 0; index--) {
            ItemDrop.ItemData item = this.items[index];
            if (item.m_shared.m_name != name) {
                continue;
            }

            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) {
                this.items.RemoveAt(index);
            }
        }

        this.Changed(true, true);
    }

    /// <summary>Tells the owner that items moved or changed; notify false keeps it quiet.</summary>
    public void Changed(bool updateWeight, bool notify) {
        if (notify) {
            this.m_onChanged?.Invoke();
        }
    }
}

public class Player : MonoBehaviour {
    public static Player m_localPlayer;
    public CraftingStation m_currentStation;
    public bool m_noCostCheat;
    private readonly Inventory inventory = new Inventory("Inventory", 8, 4);

    private void Awake() {
        m_localPlayer = this;
    }

    private void OnDestroy() {
        if (m_localPlayer == this) {
            m_localPlayer = null;
        }
    }

    public Inventory GetInventory() => this.inventory;
    public CraftingStation GetCurrentCraftingStation() => this.m_currentStation;
    public bool NoCostCheat() => this.m_noCostCheat;

    /// <summary>The enabled recipes of the item database, in its order.</summary>
    public void GetAvailableRecipes(ref List<Recipe> available) {
        // This fills the list with every enabled recipe that has an item, whatever the crafting
        // station. The game's Player also requires the recipe to be known and its crafting station
        // to be at hand, unless the no-cost cheat is on.
        available.Clear();
        if (ObjectDB.instance) {
            available.AddRange(ObjectDB.instance.m_recipes.FindAll(recipe => recipe && recipe.m_enabled && recipe.m_item));
        }
    }

    public bool HaveRequirements(Recipe recipe, int quality, int amount) {
        if (this.m_noCostCheat) {
            return true;
        }

        foreach (Piece.Requirement requirement in recipe.m_resources) {
            int need = requirement.GetAmount(quality) * amount;
            if (requirement.m_resItem && need > 0 &&
                this.inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < need) {
                return false;
            }
        }

        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int quality, int amount) {
        if (this.m_noCostCheat) {
            return;
        }

        foreach (Piece.Requirement requirement in requirements) {
            if (requirement.m_resItem) {
                this.inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(quality) * amount);
            }
        }
    }
}

public class Container : MonoBehaviour {
    public string m_name = "Chest";
    public Inventory m_inventory = new Inventory("Chest", 5, 2);

    public Inventory GetInventory() => this.m_inventory;
}

/// <summary>A bar whose fill is m_bar, m_width wide at value 1.</summary>
public class GuiBar : MonoBehaviour {
    public RectTransform m_bar;
    private float m_width;
    private float value;

    private void Awake() {
        if (this.m_bar) {
            this.m_width = this.m_bar.rect.width;
        }
    }

    public void SetWidth(float width) {
        this.m_width = width;
        this.SetValue(this.value);
    }

    public void SetValue(float value) {
        this.value = Mathf.Clamp01(value);
        if (this.m_bar) {
            this.m_bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, this.m_width * this.value);
        }
    }
}

/// <summary>Shows its text in a "Tooltip" object under the screen's root while the pointer rests on it.</summary>
public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    public string m_text = string.Empty;
    public GameObject m_tooltipPrefab;
    public GameObject m_gamepadFocusObject;
    private GameObject shown;

    public void OnPointerEnter(PointerEventData eventData) {
        this.Hide();
        if (string.IsNullOrEmpty(this.m_text)) {
            return;
        }

        this.shown = new GameObject("Tooltip", typeof(RectTransform), typeof(TextMeshProUGUI));
        this.shown.transform.SetParent(this.transform.root, false);
        this.shown.GetComponent<TextMeshProUGUI>().text = Localization.instance != null ? Localization.instance.Localize(this.m_text) : this.m_text;
    }

    public void OnPointerExit(PointerEventData eventData) => this.Hide();

    private void OnDisable() => this.Hide();

    private void Hide() {
        if (this.shown) {
            UnityEngine.Object.Destroy(this.shown);
        }
        this.shown = null;
    }
}

/// <summary>Draws one element per item of its inventory, at the item's grid position.</summary>
public class InventoryGrid : MonoBehaviour {
    public Scrollbar m_scrollbar;
    public float m_elementSpace = 70f;
    public List<Element> m_elements = new List<Element>();
    private Inventory m_inventory;

    public class Element {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_name;
        public TMP_Text m_amount;
    }

    public Inventory GetInventory() => this.m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData selected) {
        this.m_inventory = inventory;
        this.UpdateGui(player, selected);
    }

    /// <summary>Redraws every element, in row order of the items' grid positions.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem) {
        List<ItemDrop.ItemData> items = this.m_inventory != null ? new List<ItemDrop.ItemData>(this.m_inventory.GetAllItems()) : new List<ItemDrop.ItemData>();
        items.Sort((left, right) => left.m_gridPos.y != right.m_gridPos.y
            ? left.m_gridPos.y.CompareTo(right.m_gridPos.y)
            : left.m_gridPos.x.CompareTo(right.m_gridPos.x));
        while (this.m_elements.Count > items.Count) {
            UnityEngine.Object.Destroy(this.m_elements[this.m_elements.Count - 1].m_go);
            this.m_elements.RemoveAt(this.m_elements.Count - 1);
        }

        while (this.m_elements.Count < items.Count) {
            Element element = new Element { m_go = new GameObject("Item", typeof(RectTransform), typeof(Image)) };
            element.m_go.transform.SetParent(this.transform, false);
            element.m_icon = element.m_go.GetComponent<Image>();
            element.m_name = InventoryGui.Text("Name", element.m_go.transform, string.Empty);
            element.m_amount = InventoryGui.Text("Amount", element.m_go.transform, string.Empty);
            this.m_elements.Add(element);
        }

        for (int index = 0; index < items.Count; index++) {
            ItemDrop.ItemData item = items[index];
            Element element = this.m_elements[index];
            element.m_pos = item.m_gridPos;
            ((RectTransform)element.m_go.transform).anchoredPosition =
                new Vector2(item.m_gridPos.x * this.m_elementSpace, -item.m_gridPos.y * this.m_elementSpace);
            element.m_go.transform.SetSiblingIndex(index);
            element.m_icon.sprite = item.GetIcon();
            element.m_icon.color = Color.white;
            element.m_name.text = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            element.m_name.color = Color.white;
            element.m_amount.text = item.m_stack > 1 ? item.m_stack.ToString() : string.Empty;
            element.m_amount.color = Color.white;
        }
    }
}

/// <summary>
/// The inventory screen: the player's grid, an optional container, and the crafting panel with
/// the recipe list, the selected recipe's name, description and requirement rows, and crafting.
/// </summary>
public class InventoryGui : MonoBehaviour {
    public static InventoryGui instance;
    public struct RecipeDataPair {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, GameObject element) {
            this.Recipe = recipe;
            this.ItemData = item;
            this.InterfaceElement = element;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
    }

    private GameObject m_inventoryRoot;
    private RectTransform m_recipeListRoot;
    private RectTransform m_crafting;
    private RectTransform m_container;
    private TMP_Text m_containerName;
    private TMP_Text m_containerWeight;
    private Button m_tabCraft;
    private Button m_tabUpgrade;
    private Button m_repairButton;
    private Button m_craftButton;
    private Button m_craftCancelButton;
    private RectTransform m_craftProgressPanel;
    private GuiBar m_craftProgressBar;
    private TMP_Text m_recipeName;
    private TMP_Text m_recipeDecription;
    private GameObject[] m_recipeRequirementList;
    private InventoryGrid m_playerGrid;
    private InventoryGrid m_containerGrid;
    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private RecipeDataPair m_selectedRecipe;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private Container m_currentContainer;
    private float m_craftTimer = -1f;
    private float m_craftDuration = 1f;
    private float m_multiCraftDuration = 1f;
    private bool m_multiCrafting;
    private int m_multiCraftAmount = 1;
    private bool m_touchMultiCrafting;
    private float m_recipeListSpace = 30f;
    private bool visible;

    public InventoryGrid ContainerGrid => this.m_containerGrid;

    public static bool IsVisible() => instance && instance.visible;

    public bool IsContainerOpen() => this.m_currentContainer;

    internal static TextMeshProUGUI Text(string name, Transform parent, string text) {
        GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(parent, false);
        TextMeshProUGUI label = textObject.GetComponent<TextMeshProUGUI>();
        label.font = TMP_Settings.defaultFontAsset;
        label.fontSize = 16f;
        label.text = text;
        return label;
    }

    private static RectTransform Panel(string name, Transform parent, Vector2 position, Vector2 size, params Type[] components) {
        List<Type> types = new List<Type> { typeof(RectTransform) };
        types.AddRange(components);
        RectTransform rect = (RectTransform)new GameObject(name, types.ToArray()).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private static Button NewButton(string name, Transform parent, Vector2 position, Vector2 size, string label) {
        Button button = Panel(name, parent, position, size, typeof(Image), typeof(Button)).GetComponent<Button>();
        Text("Text", button.transform, label);
        return button;
    }

    /// <summary>Builds the whole screen, hidden until Show.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() {
        instance = this;
        RectTransform screen = this.GetComponent<RectTransform>();
        screen.sizeDelta = new Vector2(1920f, 1080f);
        this.m_inventoryRoot = Panel("Root", this.transform, Vector2.zero, screen.sizeDelta).gameObject;

        RectTransform player = Panel("Player", this.m_inventoryRoot.transform, new Vector2(100f, -600f), new Vector2(600f, 300f));
        this.m_playerGrid = Panel("PlayerGrid", player, Vector2.zero, new Vector2(560f, 280f), typeof(InventoryGrid)).GetComponent<InventoryGrid>();

        this.m_container = Panel("Container", this.m_inventoryRoot.transform, new Vector2(100f, -100f), new Vector2(600f, 400f));
        this.m_containerName = Text("Name", Panel("NameBar", this.m_container, new Vector2(20f, -10f), new Vector2(400f, 30f)), string.Empty);
        this.m_containerWeight = Text("Weight", Panel("WeightBar", this.m_container, new Vector2(480f, -10f), new Vector2(100f, 30f)), string.Empty);
        this.m_containerGrid = Panel("ContainerGrid", this.m_container, new Vector2(20f, -60f), new Vector2(520f, 320f), typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        this.m_containerGrid.m_scrollbar = Panel("Scrollbar", this.m_container, new Vector2(560f, -60f), new Vector2(20f, 320f), typeof(Image), typeof(Scrollbar)).GetComponent<Scrollbar>();
        this.m_container.gameObject.SetActive(false);

        this.m_crafting = Panel("Crafting", this.m_inventoryRoot.transform, new Vector2(800f, -100f), new Vector2(900f, 800f));
        this.m_tabCraft = NewButton("TabCraft", this.m_crafting, new Vector2(20f, -10f), new Vector2(120f, 40f), "Craft");
        this.m_tabUpgrade = NewButton("TabUpgrade", this.m_crafting, new Vector2(150f, -10f), new Vector2(120f, 40f), "Upgrade");
        this.m_tabCraft.onClick.AddListener(() => this.SetTab(true));
        this.m_tabUpgrade.onClick.AddListener(() => this.SetTab(false));
        this.m_repairButton = NewButton("RepairButton", this.m_crafting, new Vector2(290f, -10f), new Vector2(40f, 40f), "R");
        this.m_repairButton.gameObject.AddComponent<UITooltip>().m_text = "Repair";

        RectTransform scroll = Panel("RecipeList", this.m_crafting, new Vector2(20f, -60f), new Vector2(300f, 700f), typeof(ScrollRect));
        this.m_recipeListRoot = Panel("ListRoot", scroll, Vector2.zero, new Vector2(300f, 0f));
        scroll.GetComponent<ScrollRect>().content = this.m_recipeListRoot;

        RectTransform description = Panel("Description", this.m_crafting, new Vector2(340f, -60f), new Vector2(540f, 560f));
        this.m_recipeName = Text("RecipeName", description, string.Empty);
        this.m_recipeDecription = Text("RecipeDescription", description, string.Empty);
        this.m_recipeRequirementList = new GameObject[4];
        for (int index = 0; index < this.m_recipeRequirementList.Length; index++) {
            RectTransform row = Panel("Requirement" + (index + 1), description, new Vector2(index * 130f, -400f), new Vector2(120f, 120f), typeof(UITooltip));
            Panel("res_icon", row, Vector2.zero, new Vector2(64f, 64f), typeof(Image));
            Text("res_name", row, string.Empty);
            Text("res_amount", row, string.Empty);
            this.m_recipeRequirementList[index] = row.gameObject;
        }

        this.m_craftButton = NewButton("CraftButton", this.m_crafting, new Vector2(560f, -680f), new Vector2(300f, 60f), "Craft");
        this.m_craftButton.onClick.AddListener(this.OnCraftPressed);
        this.m_craftCancelButton = NewButton("CraftCancelButton", this.m_crafting, new Vector2(560f, -680f), new Vector2(300f, 60f), "Cancel");
        this.m_craftCancelButton.onClick.AddListener(this.OnCraftCancelPressed);
        this.m_craftProgressPanel = Panel("CraftProgress", this.m_crafting, new Vector2(340f, -680f), new Vector2(200f, 60f));
        this.m_craftProgressBar = this.m_craftProgressPanel.gameObject.AddComponent<GuiBar>();
        this.m_craftProgressBar.m_bar = Panel("Bar", this.m_craftProgressPanel, Vector2.zero, new Vector2(200f, 60f), typeof(Image));
        this.m_craftProgressBar.SetWidth(200f);
        this.m_craftProgressPanel.gameObject.SetActive(false);
        this.m_craftCancelButton.gameObject.SetActive(false);
        this.m_tabCraft.interactable = false;
        this.m_inventoryRoot.SetActive(false);
    }

    private void OnDestroy() {
        if (instance == this) {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container) {
        this.visible = true;
        this.m_inventoryRoot.SetActive(true);
        this.m_currentContainer = container;
        this.m_container.gameObject.SetActive(container);
        this.m_containerName.text = container ? container.m_name : string.Empty;
        this.SetTab(true);
        this.UpdateGrids();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() {
        this.visible = false;
        this.m_currentContainer = null;
        this.m_craftTimer = -1f;
        this.m_inventoryRoot.SetActive(false);
    }

    /// <summary>The selected tab is the one whose button can't be pressed.</summary>
    private bool InCraftTab() => !this.m_tabCraft.interactable;

    private bool InUpradeTab() => !this.m_tabUpgrade.interactable;

    private void SetTab(bool craft) {
        this.m_tabCraft.interactable = !craft;
        this.m_tabUpgrade.interactable = craft;
        this.UpdateCraftingPanel(true);
    }

    private void Update() {
        if (!this.visible) {
            return;
        }

        Player player = Player.m_localPlayer;
        if (!player || ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("Menu")) {
            this.Hide();
            return;
        }

        this.UpdateGrids();
        this.UpdateRecipe(player, Time.deltaTime);
    }

    private void UpdateGrids() {
        Player player = Player.m_localPlayer;
        this.m_playerGrid.UpdateInventory(player ? player.GetInventory() : null, player, null);
        if (this.m_currentContainer) {
            Inventory inventory = this.m_currentContainer.GetInventory();
            this.m_containerGrid.UpdateInventory(inventory, player, null);
            this.m_containerWeight.text = Mathf.RoundToInt(inventory.GetTotalWeight()).ToString();
        }
    }

    /// <summary>
    /// Lists the local player's recipes (craft tab) or the recipes of items the player holds
    /// (upgrade tab), one AddRecipeToList each, and keeps the selection when it is still listed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView = false) {
        Player player = Player.m_localPlayer;
        for (int index = this.m_recipeListRoot.childCount - 1; index >= 0; index--) {
            UnityEngine.Object.Destroy(this.m_recipeListRoot.GetChild(index).gameObject);
        }

        this.m_availableRecipes.Clear();
        if (!player) {
            return;
        }

        List<Recipe> recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        foreach (Recipe recipe in recipes) {
            if (this.InCraftTab()) {
                this.AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, 1, 1));
                continue;
            }

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()) {
                if (item.m_shared == recipe.m_item.m_itemData.m_shared) {
                    this.AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, item.m_quality + 1, 1));
                }
            }
        }

        this.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, this.m_availableRecipes.Count * this.m_recipeListSpace);
        int selected = this.m_availableRecipes.FindIndex(pair => pair.Recipe == this.m_selectedRecipe.Recipe && pair.ItemData == this.m_selectedRecipe.ItemData);
        this.SetRecipe(selected >= 0 ? selected : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft) {
        int index = this.m_availableRecipes.Count;
        RectTransform element = Panel("Recipe", this.m_recipeListRoot, new Vector2(0f, -index * this.m_recipeListSpace),
            new Vector2(300f, this.m_recipeListSpace), typeof(Image), typeof(Button));
        string name = Localization.instance != null ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) : recipe.m_item.m_itemData.m_shared.m_name;
        TextMeshProUGUI label = Text("name", element, item != null ? name + " " + (item.m_quality + 1) : name);
        label.color = canCraft ? Color.white : new Color(0.5f, 0.5f, 0.5f, 1f);
        element.GetComponent<Button>().onClick.AddListener(() => this.OnSelectedRecipe(element.gameObject));
        this.m_availableRecipes.Add(new RecipeDataPair(recipe, item, element.gameObject));
    }

    /// <summary>The player clicked a recipe of the list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedRecipe(GameObject button) {
        int index = this.m_availableRecipes.FindIndex(pair => pair.InterfaceElement == button);
        if (index >= 0 && this.m_craftTimer < 0f) {
            this.SetRecipe(index);
        }
    }

    private void SetRecipe(int index) {
        this.m_selectedRecipe = index < this.m_availableRecipes.Count ? this.m_availableRecipes[index] : default;
        foreach (RecipeDataPair pair in this.m_availableRecipes) {
            pair.InterfaceElement.GetComponent<Image>().color = pair.InterfaceElement == this.m_selectedRecipe.InterfaceElement
                ? new Color(1f, 0.8f, 0.4f, 1f)
                : Color.white;
        }
    }

    private int MaxCrafts(Player player, Recipe recipe, int quality) {
        int crafts = 1;
        while (crafts < 999 && player.HaveRequirements(recipe, quality, crafts + 1)) {
            crafts++;
        }

        return crafts;
    }

    /// <summary>
    /// Shows the selected recipe and runs the craft timer. While idle, the multi-craft modifier
    /// (AltPlace or JoyLStick) switches to multi-crafting as many as the player can afford.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt) {
        Recipe recipe = this.m_selectedRecipe.Recipe;
        bool crafting = this.m_craftTimer >= 0f;
        int quality = this.m_selectedRecipe.ItemData != null ? this.m_selectedRecipe.ItemData.m_quality + 1 : 1;
        if (recipe && !crafting) {
            this.m_multiCrafting = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyLStick") || this.m_touchMultiCrafting;
            if (this.m_multiCrafting) {
                this.m_multiCraftAmount = this.MaxCrafts(player, recipe, quality);
            }
        }

        int amount = this.m_multiCrafting ? this.m_multiCraftAmount : 1;
        this.m_recipeName.gameObject.SetActive(recipe);
        this.m_recipeDecription.gameObject.SetActive(recipe);
        if (recipe) {
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            int total = recipe.m_amount * amount;
            this.m_recipeName.text = Localization.instance.Localize(shared.m_name) + (total > 1 ? " x" + total : string.Empty);
            this.m_recipeDecription.text = Localization.instance.Localize(shared.m_description);
            this.SetupRequirementList(quality, player, true, amount);
        } else {
            foreach (GameObject row in this.m_recipeRequirementList) {
                row.SetActive(false);
            }
        }

        this.m_craftButton.interactable = recipe && !crafting && player.HaveRequirements(recipe, quality, amount);
        this.m_craftButton.gameObject.SetActive(!crafting);
        this.m_craftCancelButton.gameObject.SetActive(crafting);
        this.m_craftProgressPanel.gameObject.SetActive(crafting);
        if (!crafting) {
            return;
        }

        this.m_craftTimer += dt;
        float duration = this.m_multiCrafting ? this.m_multiCraftDuration : this.m_craftDuration;
        this.m_craftProgressBar.SetValue(this.m_craftTimer / duration);
        if (this.m_craftTimer >= duration) {
            this.DoCrafting(player);
            this.m_craftTimer = -1f;
        }
    }

    /// <summary>Fills one row per requirement of the selected recipe: num crafts' worth, red when short.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupRequirementList(int quality, Player player, bool allowedQuality, int num) {
        int row = 0;
        foreach (Piece.Requirement requirement in this.m_selectedRecipe.Recipe.m_resources) {
            int need = requirement.GetAmount(quality) * num;
            if (!requirement.m_resItem || need <= 0 || row >= this.m_recipeRequirementList.Length) {
                continue;
            }

            Transform rowTransform = this.m_recipeRequirementList[row++].transform;
            ItemDrop.ItemData.SharedData shared = requirement.m_resItem.m_itemData.m_shared;
            string name = Localization.instance.Localize(shared.m_name);
            rowTransform.gameObject.SetActive(true);
            rowTransform.GetComponent<UITooltip>().m_text = name;
            Image icon = rowTransform.Find("res_icon").GetComponent<Image>();
            icon.sprite = requirement.m_resItem.m_itemData.GetIcon();
            TMP_Text nameText = rowTransform.Find("res_name").GetComponent<TMP_Text>();
            nameText.text = name;
            TMP_Text amountText = rowTransform.Find("res_amount").GetComponent<TMP_Text>();
            amountText.text = need.ToString();
            amountText.color = player.NoCostCheat() || player.GetInventory().CountItems(shared.m_name) >= need ? Color.white : Color.red;
            for (int child = 0; child < rowTransform.childCount; child++) {
                rowTransform.GetChild(child).gameObject.SetActive(true);
            }
        }

        for (; row < this.m_recipeRequirementList.Length; row++) {
            this.m_recipeRequirementList[row].SetActive(false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftPressed() {
        Player player = Player.m_localPlayer;
        Recipe recipe = this.m_selectedRecipe.Recipe;
        int quality = this.m_selectedRecipe.ItemData != null ? this.m_selectedRecipe.ItemData.m_quality + 1 : 1;
        if (!player || !recipe || this.m_craftTimer >= 0f ||
            !player.HaveRequirements(recipe, quality, this.m_multiCrafting ? this.m_multiCraftAmount : 1)) {
            return;
        }

        this.m_craftRecipe = recipe;
        this.m_craftUpgradeItem = this.m_selectedRecipe.ItemData;
        this.m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftCancelPressed() {
        this.m_craftTimer = -1f;
        this.m_craftRecipe = null;
    }

    /// <summary>Takes the requirements of m_multiCraftAmount crafts (one without multi-crafting) and adds the product, or upgrades the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player) {
        Recipe recipe = this.m_craftRecipe;
        int amount = this.m_multiCrafting ? this.m_multiCraftAmount : 1;
        int quality = this.m_craftUpgradeItem != null ? this.m_craftUpgradeItem.m_quality + 1 : 1;
        if (!recipe || !player || !player.HaveRequirements(recipe, quality, amount)) {
            return;
        }

        player.ConsumeResources(recipe.m_resources, quality, amount);
        if (this.m_craftUpgradeItem != null) {
            this.m_craftUpgradeItem.m_quality = quality;
        } else {
            player.GetInventory().AddItem(recipe.m_item.gameObject, recipe.m_amount * amount);
        }

        this.m_craftRecipe = null;
        this.UpdateCraftingPanel(false);
    }
}
