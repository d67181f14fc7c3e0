// Stand-in for Valheim's Chair (assembly_valheim): a seat: where a sitter attaches, the sitting animation, and
// whether someone sits on it.
using UnityEngine;

public class Chair : MonoBehaviour
{
    public string m_name = "Chair";
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    // Someone is attached at the seat: a character stands within reach of the attach point.
    public bool IsInUse()
    {
        if (m_attachPoint == null)
            return false;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && c.IsAttached() && Vector3.Distance(c.transform.position, m_attachPoint.position) < 0.1f)
                return true;
        return false;
    }
}
