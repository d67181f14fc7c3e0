// Stand-in for Valheim's InventoryGui (assembly_valheim): the inventory/crafting window. The "Inventory" button
// (Tab) opens and closes it; a craft started with OnCraftPressed finishes after m_craftDuration with DoCrafting
// (on the Upgrade tab, SetUpgradeRecipe: the item picked gets one quality more in place).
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

    public static bool IsVisible() => m_instance != null && m_instance.m_inventoryRoot != null && m_instance.m_inventoryRoot.activeSelf;

    public void Show()
    {
        if (m_inventoryRoot == null)
            return;
        m_inventoryRoot.SetActive(true);
        Player player = Player.m_localPlayer;
        if (player != null)
            m_openInventoryEffects.Create(player.transform.position, Quaternion.identity);
    }

    public void Hide()
    {
        if (m_inventoryRoot == null || !m_inventoryRoot.activeSelf)
            return;
        m_inventoryRoot.SetActive(false);
        m_craftTimer = -1f;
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
}
