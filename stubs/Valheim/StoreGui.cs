// Stand-in for Valheim's StoreGui (assembly_valheim): a trader's shop window. Each item is a UI button that selects it
// (the first one is selected when the list fills); the Buy button buys the selected item for coins.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    private static StoreGui m_instance;
    public static StoreGui instance => m_instance;

    public GameObject m_rootPanel;

    private void Awake()
    {
        m_instance = this;
        if (m_rootPanel != null)
            m_rootPanel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    private void Update()
    {
        if (IsVisible() && ZInput.GetKeyDown(KeyCode.Escape))
            Hide();
    }

    public void Hide()
    {
        if (m_rootPanel != null)
            m_rootPanel.SetActive(false);
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_rootPanel != null && m_instance.m_rootPanel.activeSelf;

    // The trader whose shop is open.
    private Trader m_trader;

    public void Show(Trader trader)
    {
        m_trader = trader;
        if (m_rootPanel != null)
            m_rootPanel.SetActive(true);
        CreateBuyButton();
        FillList();
    }

    // The shop's list as the game's FillList makes it: one element per item the trader offers now, its name (with the
    // stack when more than one) and its price.
    private readonly List<GameObject> m_itemList = new List<GameObject>();

    private void FillList()
    {
        foreach (GameObject go in m_itemList)
            Destroy(go);
        m_itemList.Clear();
        m_shown.Clear();
        if (m_trader == null || m_rootPanel == null)
            return;
        foreach (Trader.TradeItem item in m_trader.GetAvailableItems())
        {
            if (item.m_prefab == null)
                continue;
            GameObject elemento = new GameObject("ItemElement");
            elemento.transform.SetParent(m_rootPanel.transform, false);
            string nombre = Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name);
            Texto(elemento, "name", item.m_stack > 1 ? nombre + " x" + item.m_stack : nombre);
            Texto(elemento, "price", item.m_price.ToString());
            m_itemList.Add(elemento);
            Trader.TradeItem este = item;
            elemento.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(() => m_selectedItem = este);
            m_shown.Add(item);
        }
        SelectFirst();
    }

    private static void Texto(GameObject padre, string nombre, string texto)
    {
        GameObject go = new GameObject(nombre);
        go.transform.SetParent(padre.transform, false);
        go.AddComponent<TextMeshProUGUI>().text = texto;
    }

    // ---- Buying: the selected item, the Buy button, the coins ----

    public EffectList m_buyEffects = new EffectList();
    public ItemDrop m_coinPrefab;
    private Trader.TradeItem m_selectedItem;
    private readonly List<Trader.TradeItem> m_shown = new List<Trader.TradeItem>();
    private GameObject m_buyButton;

    // As the game after filling the list: the item selected before stays selected (same item), else the first one.
    private void SelectFirst()
    {
        Trader.TradeItem mismo = m_selectedItem == null ? null : m_shown.Find(t => t.m_prefab == m_selectedItem.m_prefab);
        m_selectedItem = mismo ?? (m_shown.Count > 0 ? m_shown[0] : null);
    }

    private void CreateBuyButton()
    {
        if (m_buyButton != null || m_rootPanel == null)
            return;
        m_buyButton = new GameObject("BuyButton");
        m_buyButton.transform.SetParent(m_rootPanel.transform, false);
        Texto(m_buyButton, "Text", Localization.instance.Localize("$store_buy"));
        m_buyButton.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(OnBuyItem);
    }

    public void OnBuyItem()
    {
        BuyItem();
    }

    private void BuyItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_selectedItem == null || m_selectedItem.m_prefab == null || !CanAfford(m_selectedItem))
            return;
        ItemDrop.ItemData datos = m_selectedItem.m_prefab.m_itemData;
        int stack = Mathf.Min(m_selectedItem.m_stack, datos.m_shared.m_maxStackSize);
        if (player.GetInventory().AddItem(m_selectedItem.m_prefab.name, stack, datos.m_quality, datos.m_variant, 0L, "") == null)
            return;
        player.GetInventory().RemoveItem(CoinName(), m_selectedItem.m_price);
        m_trader.OnBought(m_selectedItem);
        m_buyEffects.Create(transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + datos.m_shared.m_name, stack, datos.GetIcon());
        FillList();
    }

    private bool CanAfford(Trader.TradeItem item) => item.m_price <= GetPlayerCoins();

    private int GetPlayerCoins() => Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory().CountItems(CoinName()) : 0;

    private string CoinName()
    {
        if (m_coinPrefab == null && ObjectDB.instance != null)
            m_coinPrefab = ObjectDB.instance.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
        return m_coinPrefab != null ? m_coinPrefab.m_itemData.m_shared.m_name : "$item_coins";
    }
}
