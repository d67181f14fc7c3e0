// Stand-in for Valheim's Container (assembly_valheim): a chest; the effects it plays when opened and closed.
using UnityEngine;

public class Container : MonoBehaviour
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

    // A new chest is filled from its default drop table once.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void AddDefaultItems()
    {
        foreach (GameObject item in m_defaultItems.GetDropList())
            if (item != null) GetInventory().AddItem(item, 1);
    }
}
