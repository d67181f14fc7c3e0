// Stand-in for Valheim's Container (assembly_valheim): a chest; the effects it plays when opened and closed.
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
}
