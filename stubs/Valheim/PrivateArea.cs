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
}
