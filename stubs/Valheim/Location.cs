// Stand-in for Valheim's Location (assembly_valheim): a placed world location (village, dungeon entrance...);
// building is not allowed within its radius when it says so.
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour
{
    private static readonly List<Location> m_allLocations = new List<Location>();

    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake()
    {
        m_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        m_allLocations.Remove(this);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location l in m_allLocations)
            if (l != null && l.m_noBuild && l.IsInside(point, 0f))
                return true;
        return false;
    }

    public bool IsInside(Vector3 point, float radius)
    {
        return Utils.DistanceXZ(transform.position, point) < m_exteriorRadius + radius;
    }
}
