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
}
