// Stand-in for Valheim's EffectArea (assembly_valheim): an area (its collider's volume) that gives heat, marks a
// player base, keeps monsters out...
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;

    private Collider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    // The first active area of that type that reaches the point (within radius).
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea a in s_allAreas)
        {
            if (a == null || !a.isActiveAndEnabled || (a.m_type & type) == 0)
                continue;
            if (a.Alcanza(p, radius))
                return a;
        }
        return null;
    }

    private bool Alcanza(Vector3 p, float radius)
    {
        if (m_collider == null)
            m_collider = GetComponent<Collider>();
        if (m_collider == null || !m_collider.enabled)
            return false;
        if (m_collider is SphereCollider esfera)
        {
            Vector3 escala = transform.lossyScale;
            float r = esfera.radius * Mathf.Max(Mathf.Abs(escala.x), Mathf.Max(Mathf.Abs(escala.y), Mathf.Abs(escala.z)));
            return Vector3.Distance(transform.TransformPoint(esfera.center), p) <= r + radius;
        }
        // Colliders that are not spheres are tested by their axis-aligned bounds, grown by the
        // radius, so a rotated box reaches further than the physics overlap test Valheim uses.
        Bounds b = m_collider.bounds;
        b.Expand(radius * 2f);
        return b.Contains(p);
    }
}
