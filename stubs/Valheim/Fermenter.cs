// Stand-in for Valheim's Fermenter (assembly_valheim): a mead base put in (E with one in the inventory, or used on it)
// ferments for m_fermentationDuration seconds of game time (ZNet time, so sleeping counts); then E taps it and the
// products of its conversion drop at the output point. The roof check (an exposed barrel stops) is left out.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public enum Status
    {
        Empty,
        Fermenting,
        Exposed,
        Ready
    }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "$piece_fermenter";
    public float m_fermentationDuration = 2400f;
    public float m_tapDelay = 1.5f;
    public Transform m_outputPoint;
    public EffectList m_addedEffects = new EffectList();
    public EffectList m_tapEffects = new EffectList();
    public EffectList m_spawnEffects = new EffectList();
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;
    private string m_delayedTapItem = "";

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_outputPoint == null)
            m_outputPoint = transform;
    }

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        string texto;
        switch (GetStatus())
        {
            case Status.Empty: texto = "$piece_container_empty\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_add"; break;
            case Status.Ready: texto = GetContentName() + ", $piece_fermenter_ready\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_tap"; break;
            default: texto = GetContentName() + ", $piece_fermenter_fermenting"; break;
        }
        return Localization.instance.Localize(m_name + " ( " + texto + " )");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (!PrivateArea.CheckAccess(transform.position)) return true;
        switch (GetStatus())
        {
            case Status.Empty:
            {
                ItemDrop.ItemData item = FindCookableItem(user.GetInventory());
                if (item == null)
                {
                    user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                    return true;
                }
                AddItem(user, item);
                break;
            }
            case Status.Ready:
                Tap();
                break;
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!PrivateArea.CheckAccess(transform.position)) return true;
        return AddItem(user, item);
    }

    private bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty || GetItemConversion(item.m_dropPrefab != null ? item.m_dropPrefab.name : "") == null) return false;
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        m_addedEffects.Create(transform.position, transform.rotation);
        // The stub writes the content and start time into the ZDO right away, while Valheim sends
        // the item name to the barrel's owner through an RPC and the owner sets them.
        m_nview.GetZDO().Set("Content", item.m_dropPrefab.name);
        m_nview.GetZDO().Set("StartTime", ZNet.instance.GetTime().Ticks);
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        return true;
    }

    private void Tap()
    {
        m_delayedTapItem = GetContent();
        Invoke(nameof(DelayedTap), m_tapDelay);
        m_tapEffects.Create(transform.position, transform.rotation);
        // Valheim also asks the owner by RPC to tap and clear the barrel; this stub clears the ZDO
        // itself at once, and the delayed spawn uses the name it saved.
        m_nview.GetZDO().Set("Content", "");
        m_nview.GetZDO().Set("StartTime", 0L);
    }

    private void DelayedTap()
    {
        m_spawnEffects.Create(m_outputPoint.position, Quaternion.identity);
        ItemConversion conversion = GetItemConversion(m_delayedTapItem);
        if (conversion == null || conversion.m_to == null) return;
        for (int i = 0; i < conversion.m_producedItems; i++)
            Instantiate(conversion.m_to.gameObject, m_outputPoint.position + Vector3.up * 0.3f, Quaternion.identity);
    }

    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion c in m_conversion)
        {
            if (c.m_from == null) continue;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item.m_shared.m_name == c.m_from.m_itemData.m_shared.m_name) return item;
        }
        return null;
    }

    private ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion c in m_conversion)
            if (c.m_from != null && c.m_from.gameObject.name == itemName) return c;
        return null;
    }

    private string GetContent() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString("Content") : "";

    private string GetContentName()
    {
        ItemConversion c = GetItemConversion(GetContent());
        return c != null && c.m_from != null ? c.m_from.m_itemData.m_shared.m_name : "";
    }

    private double GetFermentationTime()
    {
        long inicio = m_nview.GetZDO().GetLong("StartTime");
        if (inicio == 0L) return -1.0;
        return (ZNet.instance.GetTime() - new DateTime(inicio)).TotalSeconds;
    }

    public Status GetStatus()
    {
        if (string.IsNullOrEmpty(GetContent())) return Status.Empty;
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }
}
