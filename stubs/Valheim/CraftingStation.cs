// Stand-in for Valheim's CraftingStation (assembly_valheim): a workbench, forge... that recipes need nearby.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public int m_useAnimation;
}
