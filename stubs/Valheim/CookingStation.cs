// Stand-in for Valheim's CookingStation (assembly_valheim): a cooking rack; what lies on each slot is kept in the
// ZDO as "slot0", "slot1"...
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    public string m_name = "";
    public Transform[] m_slots = new Transform[0];
}
