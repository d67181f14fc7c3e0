// Stand-in for Valheim's PrivateArea (assembly_valheim): a ward: while enabled, the area within its radius is private.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public CircleProjector m_areaMarker;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_areaMarker != null)
            m_areaMarker.m_radius = m_radius;
        if (m_nview != null && m_nview.IsValid())
            m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    private bool IsInside(Vector3 point, float radius)
    {
        return Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    }

    // Inside an active ward that someone else placed the player has no access (a single-player world: the local player).
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long yo = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.enabled || !area.IsInside(point, radius)) continue;
            Piece pieza = area.GetComponent<Piece>();
            long dueno = pieza != null ? pieza.GetCreator() : 0L;
            if (dueno != 0L && dueno != yo) return false;
        }
        return true;
    }
}
