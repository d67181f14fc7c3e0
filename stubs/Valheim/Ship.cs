// Stand-in for Valheim's Ship (assembly_valheim): a boat; who is aboard (inside its colliders), and the one the
// local player is on.
using System.Collections.Generic;
using UnityEngine;

public class Ship : MonoBehaviour
{
    private static readonly List<Ship> s_currentShips = new List<Ship>();

    private readonly List<Player> m_players = new List<Player>();

    private void Awake()
    {
        // A placement ghost (no ZDO) is no boat.
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() == null)
        {
            enabled = false;
            return;
        }
        s_currentShips.Add(this);
    }

    private void OnDestroy()
    {
        s_currentShips.Remove(this);
    }

    private void FixedUpdate()
    {
        m_players.Clear();
        Collider[] cuerpos = GetComponentsInChildren<Collider>();
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p == null)
                continue;
            Vector3 pos = p.transform.position;
            foreach (Collider c in cuerpos)
            {
                Bounds b = c.bounds;
                b.Expand(new Vector3(0f, 2f, 0f));
                if (b.Contains(pos))
                {
                    m_players.Add(p);
                    break;
                }
            }
        }
    }

    public static Ship GetLocalShip() => Player.m_localPlayer != null ? DeJugador(Player.m_localPlayer) : null;

    // The ship a player is aboard, or null.
    internal static Ship DeJugador(Player p)
    {
        foreach (Ship s in s_currentShips)
            if (s != null && s.m_players.Contains(p))
                return s;
        return null;
    }
}
