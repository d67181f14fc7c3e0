// Stand-in for Valheim's Bed (assembly_valheim): a bed and the point a sleeper lies at.
using UnityEngine;

public class Bed : MonoBehaviour, Interactable
{
    public Transform m_spawnPoint;

    // Sleeping needs a roof and walls: the bed must not be open to the sky (a piece above it).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool CheckExposure(Player human)
    {
        foreach (Piece p in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
        {
            if (p == null || p.gameObject == gameObject) continue;
            Vector3 d = p.transform.position - transform.position;
            if (d.y > 1f && d.y < 10f && new Vector2(d.x, d.z).magnitude < 2f) return true;
        }
        if (human != null) human.Message(MessageHud.MessageType.Center, "$msg_bedneedroof");
        return false;
    }

    // Lying down to sleep: only at night and under a roof; the player lies at the bed's spawn point.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        Player p = user as Player;
        if (p == null) return false;
        if (!EnvMan.IsNight())
        {
            p.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
            return false;
        }
        if (!CheckExposure(p)) return false;
        p.AttachStart(m_spawnPoint != null ? m_spawnPoint : transform, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
