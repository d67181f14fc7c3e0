// Stand-in for Valheim's Sadle (assembly_valheim): the saddle of a tamed mount, which a player rides.
using UnityEngine;

public class Sadle : MonoBehaviour, Interactable, Hoverable
{
    /// <summary>
    /// This stub keeps the rider only in this field, whereas the game keeps it in the mount's ZDO
    /// so every client agrees on who rides.
    /// </summary>
    private Player m_user;

    private Character Montura => GetComponentInParent<Character>();

    // Whether someone is riding it now: a live player still sitting on it.
    public bool HaveValidUser() => m_user != null && !m_user.IsDead() && m_user.IsAttached();

    // Use: a player not sitting elsewhere gets on the tamed mount (one rider at a time); its rider gets off.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player p = user as Player;
        if (hold || p == null || !Montura.IsTamed()) return false;
        if (m_user == p && HaveValidUser())
        {
            p.AttachStop();
            m_user = null;
        }
        else if (!HaveValidUser() && !p.IsAttached())
        {
            m_user = p;
            p.AttachStart(transform, gameObject, false, false, false, "attach_lox", Vector3.zero);
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverName() => Montura.GetHoverName();

    // A tamed mount that nobody rides offers a ride.
    public string GetHoverText() => Montura.IsTamed() && !HaveValidUser() ? GetHoverName() + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $hud_ride") : "";
}
