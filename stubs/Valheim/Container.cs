// Stand-in for Valheim's Container (assembly_valheim): a chest; the effects it plays when opened and closed; using it opens
// it in the inventory window.
using UnityEngine;

public class Container : MonoBehaviour, Interactable
{
    public string m_name = "Container";
    public EffectList m_openEffects = new EffectList();

    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory ?? (m_inventory = new Inventory(m_name, null, m_width, m_height));

    public DropTable m_defaultItems = new DropTable();

    private static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();

    private void Awake()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && nview.IsOwner() && !nview.GetZDO().GetBool(s_addedDefaultItems, false))
        {
            AddDefaultItems();
            nview.GetZDO().Set(s_addedDefaultItems, true);
        }
    }

    // The game asks the chest's owner to open it; on the one machine that is the player, so the window shows it at once.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        InventoryGui.instance?.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // A new chest is filled from its default drop table once.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void AddDefaultItems()
    {
        foreach (GameObject item in m_defaultItems.GetDropList())
            if (item != null) GetInventory().AddItem(item, 1);
    }
}
