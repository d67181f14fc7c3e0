// Stand-in for Valheim's ZNet (assembly_valheim): single player on one machine, so this machine is the server,
// no peers are connected, and network time advances with the game's time.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // The world this machine hosts: its id comes from its name (the same world keeps the same id),
    // and a new world starts on day 1 in the morning (days of 1800 s).
    internal const string NombreMundo = "Midgard";
    internal const double InicioMundo = 1800.0 * 1.25;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZRoutedRpc m_routedRpc;
    private ZDOMan m_zdoMan;
    private long m_worldUID;
    private double m_netTime;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan();
        m_routedRpc = new ZRoutedRpc(IsServer());
        m_worldUID = (long)(uint)NombreMundo.GetStableHashCode();
        m_netTime = InicioMundo;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public bool IsServer() => true;

    public bool IsDedicated() => false;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    // The server has no server peer: it is the server.
    public ZNetPeer GetServerPeer() => IsServer() ? null : m_peers.Count > 0 ? m_peers[0] : null;

    public long GetWorldUID() => m_worldUID;

    public double GetTimeSeconds() => m_netTime;

    public DateTime GetTime() => new DateTime((long)(m_netTime * 10000000.0));

    public void SetNetTime(double time) => m_netTime = time;

    public string GetWorldName() => NombreMundo;
}
