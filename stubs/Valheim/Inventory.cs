// Stand-in for Valheim's Inventory (assembly_valheim): the members the project calls or patches.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;

    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private float m_totalWeight;

    /// <summary>
    /// The bkg sprite is ignored in this stub and not stored; the game's Inventory keeps it as the
    /// grid's background.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public float GetTotalWeight() => m_totalWeight;

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        List<ItemDrop.ItemData> equipados = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_equipped) equipados.Add(item);
        return equipados;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridX == x && item.m_gridY == y) return item;
        return null;
    }

    // Stackable items fill the stacks already there first; the rest takes the first free slot
    // (weapons, tools and shields from the top row, the hotbar; everything else from below it).
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        bool cabe = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            for (int i = 0; i < item.m_stack; i++)
            {
                ItemDrop.ItemData pila = FindFreeStackItem(item.m_shared.m_name, item.m_quality);
                if (pila != null)
                {
                    pila.m_stack++;
                    continue;
                }
                int resto = item.m_stack - i;
                if (FindEmptySlot(TopFirst(item), out int x, out int y))
                {
                    item.m_gridX = x;
                    item.m_gridY = y;
                    item.m_stack = resto;
                    m_inventory.Add(item);
                }
                else
                {
                    item.m_stack = resto;
                    cabe = false;
                }
                break;
            }
        }
        else if (FindEmptySlot(TopFirst(item), out int x, out int y))
        {
            item.m_gridX = x;
            item.m_gridY = y;
            m_inventory.Add(item);
        }
        else cabe = false;
        Changed();
        return cabe;
    }

    // New items of the prefab, in full stacks, each at its maximum durability.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        int pila = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        bool todo = true;
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(amount, pila);
            item.m_durability = item.GetMaxDurability();
            amount -= item.m_stack;
            if (!AddItem(item))
            {
                todo = false;
                break;
            }
        }
        return todo;
    }

    // A new item made from the prefab of that name (crafting): quality, variant and maker set, then added.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        ObjectDB db = ObjectDB.instance;
        GameObject prefab = db != null ? db.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        return AddItem(item) ? item : null;
    }

    // Room for that many of the prefab: the free space in its stacks plus a full stack per empty slot (stack -1: one whole stack).
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
        int pila = Mathf.Max(1, sh.m_maxStackSize);
        if (stack < 0) stack = drop.m_itemData.m_stack;
        int cabe = (m_width * m_height - m_inventory.Count) * pila;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == sh.m_name && item.m_quality == drop.m_itemData.m_quality) cabe += Mathf.Max(0, pila - item.m_stack);
        return cabe >= stack;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Mathf.Min(item.m_stack, amount);
        if (amount == item.m_stack) return RemoveItem(item);
        item.m_stack -= amount;
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1)
        {
            item.m_stack--;
            Changed();
            return true;
        }
        return RemoveItem(item);
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (!EsDe(item, name) || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int quitar = Mathf.Min(item.m_stack, amount);
            item.m_stack -= quitar;
            amount -= quitar;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>
    /// matchWorldLevel is ignored in this stub, whose items carry no world level, so every matching
    /// item is counted; the game's Inventory uses it to compare each item's world level with the
    /// current one.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (EsDe(item, name) && (quality < 0 || item.m_quality == quality)) n += item.m_stack;
        return n;
    }

    /// <summary>
    /// matchWorldLevel is ignored in this stub as in CountItems, so any item answering to the name
    /// counts, whatever world level the game would give it.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (EsDe(item, name)) return true;
        return false;
    }

    // An item answers to its token ("$item_coins") and to its prefab's name ("Coins").
    private static bool EsDe(ItemDrop.ItemData item, string name) =>
        name == null || item.m_shared.m_name == name || (item.m_dropPrefab != null && item.m_dropPrefab.name == name);

    private ItemDrop.ItemData FindFreeStackItem(string name, int quality)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_stack < item.m_shared.m_maxStackSize) return item;
        return null;
    }

    private static bool TopFirst(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
        return item.IsWeapon() || t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.Shield
            || t == ItemDrop.ItemData.ItemType.Utility || t == ItemDrop.ItemData.ItemType.Consumable;
    }

    private bool FindEmptySlot(bool topFirst, out int x, out int y)
    {
        for (int fila = 0; fila < m_height; fila++)
        {
            int f = topFirst ? fila : (fila + 1) % m_height;
            for (int col = 0; col < m_width; col++)
            {
                if (GetItemAt(col, f) != null) continue;
                x = col;
                y = f;
                return true;
            }
        }
        x = -1;
        y = -1;
        return false;
    }

    public void Changed()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
        m_onChanged?.Invoke();
    }

    public int NrOfItems() => m_inventory.Count;
}
