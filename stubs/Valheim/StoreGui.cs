// Stand-in for Valheim's StoreGui (assembly_valheim): a trader's shop window.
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
        }
    }

    private static void Texto(GameObject padre, string nombre, string texto)
    {
        GameObject go = new GameObject(nombre);
        go.transform.SetParent(padre.transform, false);
        go.AddComponent<TextMeshProUGUI>().text = texto;
    }
}
