// Stand-in for Valheim's InventoryGui (assembly_valheim): the inventory/crafting window. The "Inventory" button
// (Tab) opens and closes it; a craft started with OnCraftPressed finishes after m_craftDuration with DoCrafting
// (on the Upgrade tab, SetUpgradeRecipe: the item picked gets one quality more in place). Opened on a chest, it shows what
// the chest holds (one text per item) and its Take all button.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    private static InventoryGui m_instance;
    public static InventoryGui instance => m_instance;

    public GameObject m_inventoryRoot;

    public EffectList m_openInventoryEffects = new EffectList();
    public EffectList m_closeInventoryEffects = new EffectList();

    public float m_craftDuration = 2f;

    private Recipe m_craftRecipe;
    private float m_craftTimer = -1f;
    private int m_fotogramaCierre = -1;

    private void Awake()
    {
        m_instance = this;
        if (m_inventoryRoot != null)
            m_inventoryRoot.SetActive(false);
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!IsVisible())
        {
            if (player != null && !player.IsDead() && ZInput.GetButtonDown("Inventory") && !Menu.IsVisible() && !Minimap.IsOpen() && !Console.IsVisible() && !TextInput.IsVisible())
                Show();
            return;
        }
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetKeyDown(KeyCode.Escape) || player == null || player.IsDead())
        {
            Hide();
            return;
        }
        UpdateContainer();
        if (m_craftTimer >= 0f)
        {
            m_craftTimer += Time.deltaTime;
            if (m_craftTimer >= m_craftDuration)
            {
                m_craftTimer = -1f;
                DoCrafting(player);
            }
        }
    }

    // In the frame that closes it (Escape), it still counts as visible, as in the game: that Escape opens no menu.
    public static bool IsVisible() => m_instance != null && m_instance.m_inventoryRoot != null && (m_instance.m_inventoryRoot.activeSelf || m_instance.m_fotogramaCierre == Time.frameCount);

    public void Show(Container container = null)
    {
        if (m_inventoryRoot == null)
            return;
        m_currentContainer = container;
        m_inventoryRoot.SetActive(true);
        UpdateContainer();
        Player player = Player.m_localPlayer;
        if (player != null)
            m_openInventoryEffects.Create(player.transform.position, Quaternion.identity);
    }

    public void Hide()
    {
        if (m_inventoryRoot == null || !m_inventoryRoot.activeSelf)
            return;
        m_inventoryRoot.SetActive(false);
        m_fotogramaCierre = Time.frameCount;
        m_craftTimer = -1f;
        m_currentContainer = null;
        Player player = Player.m_localPlayer;
        if (player != null)
            m_closeInventoryEffects.Create(player.transform.position, Quaternion.identity);
    }

    // The recipe picked in the crafting list.
    public void SetRecipe(Recipe recipe)
    {
        m_craftRecipe = recipe;
        m_craftUpgradeItem = null;
        m_craftTimer = -1f;
    }

    public void OnCraftPressed()
    {
        if (m_craftRecipe != null)
            m_craftTimer = 0f;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null)
            return;
        int calidad = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (calidad > m_craftRecipe.m_item.m_itemData.m_shared.m_maxQuality)
            return;
        // An upgrade-only recipe isn't on the Craft tab: it only raises the quality of an item the player has.
        if (m_craftUpgradeItem == null && m_craftRecipe.m_noCraftOnlyUpgrade)
            return;
        if (m_craftUpgradeItem != null && !player.GetInventory().ContainsItem(m_craftUpgradeItem))
            return;
        bool gratis = player.NoCostCheat();
        if (!gratis && !player.HaveRequirements(m_craftRecipe, false, calidad))
            return;
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = calidad;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
            if (!gratis)
                player.ConsumeResources(m_craftRecipe.m_resources, calidad);
            return;
        }
        ItemDrop.ItemData hecho = player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, calidad, 0, player.GetPlayerID(), player.GetPlayerName());
        if (hecho != null && !gratis)
            player.ConsumeResources(m_craftRecipe.m_resources, calidad);
    }

    // The Upgrade tab: the item of the recipe that the player has, picked to get one quality more.
    private ItemDrop.ItemData m_craftUpgradeItem;

    public void SetUpgradeRecipe(Recipe recipe, ItemDrop.ItemData item)
    {
        m_craftRecipe = recipe;
        m_craftUpgradeItem = item;
        m_craftTimer = -1f;
    }

    // ---- The open chest: its items and the Take all button ----

    public RectTransform m_container;
    private Container m_currentContainer;
    private readonly List<TMP_Text> m_containerItems = new List<TMP_Text>();

    // Each frame the window is open: the chest's panel shows while a chest is open, one text per item in it (its name, and
    // the stack when more than one), and the Take all button.
    private void UpdateContainer()
    {
        if (m_container == null)
        {
            m_container = new GameObject("Container", typeof(RectTransform)).GetComponent<RectTransform>();
            m_container.SetParent(m_inventoryRoot.transform, false);
            GameObject boton = new GameObject("TakeAll");
            boton.transform.SetParent(m_container, false);
            Texto(boton.transform, "Text").text = Localization.instance.Localize("$inventory_takeall");
            boton.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(OnTakeAll);
        }
        m_container.gameObject.SetActive(m_currentContainer != null);
        List<ItemDrop.ItemData> items = m_currentContainer != null ? m_currentContainer.GetInventory().GetAllItems() : new List<ItemDrop.ItemData>();
        while (m_containerItems.Count < items.Count)
            m_containerItems.Add(Texto(m_container, "item"));
        for (int i = 0; i < m_containerItems.Count; i++)
        {
            m_containerItems[i].gameObject.SetActive(i < items.Count);
            if (i >= items.Count) continue;
            string nombre = Localization.instance.Localize(items[i].m_shared.m_name);
            m_containerItems[i].text = items[i].m_stack > 1 ? nombre + " x" + items[i].m_stack : nombre;
        }
    }

    private static TMP_Text Texto(Transform padre, string nombre)
    {
        GameObject go = new GameObject(nombre);
        go.transform.SetParent(padre, false);
        return go.AddComponent<TextMeshProUGUI>();
    }

    // Take all: what the chest holds moves into the player's inventory, as much as fits; what doesn't fit stays in the chest.
    private void OnTakeAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        Inventory cofre = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in cofre.GetAllItems().ToArray())
            if (Player.m_localPlayer.GetInventory().AddItem(item)) cofre.RemoveItem(item);
    }
}
