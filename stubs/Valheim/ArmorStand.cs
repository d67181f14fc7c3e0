// Stand-in for Valheim's ArmorStand (assembly_valheim): the armour stand piece, its slots and the mannequin's VisEquipment.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ArmorStand : MonoBehaviour, Interactable, Hoverable
{
    [Serializable]
    public class ArmorStandSlot
    {
        [NonSerialized] public string m_visualName = "";
        [NonSerialized] public int m_visualHash;
        public VisEquipment.VisSlot m_slot;
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
        [NonSerialized] public int m_visualVariant;
        [NonSerialized] public ItemDrop.ItemData m_item;
    }

    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    public VisEquipment m_visEquipment;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_visEquipment == null) m_visEquipment = GetComponentInChildren<VisEquipment>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<int, string, int>("RPC_SetVisualItem", RPC_SetVisualItem);
        InvokeRepeating("UpdateVisual", 1f, 4f);
    }

    private ZNetView m_nview;

    // An item used on the stand goes on the first free slot that takes its kind; the slot is kept in the ZDO and shown to everybody.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || m_nview == null || !m_nview.IsValid()) return false;
        int index = -1;
        bool cabe = false;
        for (int i = 0; i < m_slots.Count && index < 0; i++)
        {
            if (!m_slots[i].m_supportedTypes.Contains(item.m_shared.m_itemType)) continue;
            cabe = true;
            if (!HaveAttachment(i)) index = i;
        }
        if (!cabe)
        {
            user.Message(MessageHud.MessageType.Center, "$piece_armorstand_cantattach");
            return true;
        }
        if (index < 0) return false;
        user.UnequipItem(item);
        m_nview.GetZDO().Set(index + "_item", item.m_dropPrefab.name);
        m_nview.GetZDO().Set(index + "_variant", item.m_variant);
        user.GetInventory().RemoveOneItem(item);
        ItemDrop.ItemData puesto = item.Clone();
        puesto.m_stack = 1;
        m_slots[index].m_item = puesto;
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, item.m_dropPrefab.name, item.m_variant);
        return true;
    }

    // Using the stand with empty hands drops the last item hung on it.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        for (int i = m_slots.Count - 1; i >= 0; i--)
        {
            if (!HaveAttachment(i)) continue;
            string nombre = m_nview.GetZDO().GetString(i + "_item");
            ItemDrop.ItemData item = m_slots[i].m_item;
            if (item == null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(nombre);
                item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : null;
            }
            m_nview.GetZDO().Set(i + "_item", "");
            m_nview.GetZDO().Set(i + "_variant", 0);
            m_slots[i].m_item = null;
            if (item != null) ItemDrop.DropItem(item, 1, transform.position + transform.forward * 0.5f + Vector3.up, Quaternion.identity);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", i, "", 0);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The hover text here is only the localized piece name, unlike Valheim's own stand, which also
    /// shows the key prompts for using it.
    /// </summary>
    public string GetHoverText() => Localization.instance.Localize(GetHoverName());

    public string GetHoverName()
    {
        Piece pieza = GetComponent<Piece>();
        return pieza != null ? pieza.m_name : "$piece_armorstand";
    }

    private bool HaveAttachment(int index) => m_nview.GetZDO().GetString(index + "_item") != "";

    private void RPC_SetVisualItem(long sender, int index, string itemName, int variant) => SetVisualItem(index, itemName, variant);

    private void UpdateVisual()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        for (int i = 0; i < m_slots.Count; i++)
            SetVisualItem(i, m_nview.GetZDO().GetString(i + "_item"), m_nview.GetZDO().GetInt(i + "_variant"));
    }

    // The slot's item on the mannequin: its VisEquipment wears it in the slot's place.
    private void SetVisualItem(int index, string itemName, int variant)
    {
        ArmorStandSlot slot = m_slots[index];
        if (slot.m_visualName == itemName && slot.m_visualVariant == variant) return;
        slot.m_visualName = itemName;
        slot.m_visualVariant = variant;
        slot.m_visualHash = string.IsNullOrEmpty(itemName) ? 0 : itemName.GetStableHashCode();
        if (m_visEquipment == null) return;
        int hash = slot.m_visualHash;
        switch (slot.m_slot)
        {
            case VisEquipment.VisSlot.HandLeft: m_visEquipment.SetLeftItem(hash, variant, 1); break;
            case VisEquipment.VisSlot.HandRight: m_visEquipment.SetRightItem(hash, 1); break;
            case VisEquipment.VisSlot.BackLeft: m_visEquipment.SetLeftBackItem(hash, variant, 1); break;
            case VisEquipment.VisSlot.BackRight: m_visEquipment.SetRightBackItem(hash, 1); break;
            case VisEquipment.VisSlot.Chest: m_visEquipment.SetChestItem(hash); break;
            case VisEquipment.VisSlot.Legs: m_visEquipment.SetLegItem(hash); break;
            case VisEquipment.VisSlot.Helmet: m_visEquipment.SetHelmetItem(hash); break;
            case VisEquipment.VisSlot.Shoulder: m_visEquipment.SetShoulderItem(hash, variant, 1); break;
            case VisEquipment.VisSlot.Utility: m_visEquipment.SetUtilityItem(hash); break;
        }
    }
}
