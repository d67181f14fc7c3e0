// Stand-in for Valheim's TerrainComp (assembly_valheim): the changes made to one heightmap's ground. The ground
// is already flat, so levelling changes no height; every operation applied is kept.
using System.Collections.Generic;
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
    public struct Operacion
    {
        public Vector3 m_posicion;
        public TerrainOp.Settings m_ajustes;
    }

    public readonly List<Operacion> m_operaciones = new List<Operacion>();

    public void ApplyOperation(TerrainOp modifier)
    {
        m_operaciones.Add(new Operacion { m_posicion = modifier.transform.position, m_ajustes = modifier.m_settings });
    }

    // How far the raising operations kept here moved the ground at that point (metres, up positive).
    public float GetHeightDelta(Vector3 point)
    {
        float delta = 0f;
        foreach (Operacion op in m_operaciones)
        {
            if (op.m_ajustes == null || !op.m_ajustes.m_raise || op.m_ajustes.m_raiseRadius <= 0f) continue;
            Vector2 d = new Vector2(point.x - op.m_posicion.x, point.z - op.m_posicion.z);
            float t = 1f - d.magnitude / op.m_ajustes.m_raiseRadius;
            if (t > 0f) delta += op.m_ajustes.m_raiseDelta * Mathf.Pow(t, op.m_ajustes.m_raisePower);
        }
        return delta;
    }
}
