// Stand-in for Valheim's ZDOMan (assembly_valheim): creates, finds and destroys the ZDOs of this session.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private static long s_sessionID;

    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1U;

    public ZDOMan()
    {
        instance = this;
        // Each session gets its own id, as the game does when it starts networking (from the engine's random numbers,
        // so a seeded world replays).
        s_sessionID = Random.Range(1, int.MaxValue);
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(id, position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None)
            return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null)
            return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Invalidar();
    }

    // Every live ZDO (single player: all of them are in range).
    internal ICollection<ZDO> Todos => m_objectsByID.Values;
}
