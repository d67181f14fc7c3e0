// Stand-in for Valheim's Container (assembly_valheim): a chest; the effects it plays when opened and closed.
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();

    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory ?? (m_inventory = new Inventory(m_name, null, m_width, m_height));
}
