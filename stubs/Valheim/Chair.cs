// Stand-in for Valheim's Chair (assembly_valheim): a seat: where a sitter attaches, the sitting animation, and
// whether someone sits on it; using it sits the player there (a move gets them up).
using UnityEngine;

public class Chair : MonoBehaviour, Interactable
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

    // Sitting down: the player attaches at the seat, unless someone sits there already.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player p = user as Player;
        if (hold || p == null || IsInUse()) return false;
        p.AttachStart(m_attachPoint, gameObject, false, false, m_inShip, m_attachAnimation, new Vector3(0f, 0.5f, 0f));
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
