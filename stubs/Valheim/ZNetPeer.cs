// Stand-in for Valheim's ZNetPeer (assembly_valheim): another machine connected to this one.
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public Vector3 m_refPos;
}
