// Stand-in for Valheim's SE_Demister (assembly_valheim): the Wisp's status effect, which carries the light ball that clears the mist.
using UnityEngine;

public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
}
