// Stand-in for Valheim's Pickable (assembly_valheim): something growing in the world that gives its item when picked.
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // Picked once, it stays picked (the ZDO keeps it) until it grows back.
    public bool CanBePicked()
    {
        return m_nview == null || !m_nview.IsValid() || !m_nview.GetZDO().GetBool("picked");
    }

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : "";
    }

    public string GetHoverText() => CanBePicked() ? Localization.instance.Localize(GetHoverName()) : "";
}
