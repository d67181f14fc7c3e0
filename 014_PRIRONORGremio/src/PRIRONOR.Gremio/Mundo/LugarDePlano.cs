/*
 * Builds a location prefab from a plan. Contenedor instantiates each plan piece under a
 * ZoneManager container. Nivelar can then add terrain modifiers that level, smooth and paint the
 * ground. Registrar hands the container to ZoneManager as a custom location with the given config,
 * so it is called last.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Core.Planos;
using UnityEngine;

namespace PRIRONOR.Gremio.Mundo
{
    internal static class LugarDePlano
    {
        public static GameObject Contenedor(string nombre, List<PiezaPlano> plano, out int puestas,
            Action<GameObject> alCrear = null)
        {
            GameObject raiz = Jotunn.Managers.ZoneManager.Instance.CreateLocationContainer(nombre);
            puestas = 0;
            for (int i = 0; i < plano.Count; i++)
            {
                PiezaPlano p = plano[i];
                GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(p.Nombre);
                // Entries whose prefab is not found are skipped and not counted, so puestas can be
                // lower than plano.Count.
                if (prefab == null) continue;
                // Pieces are children of the container, so the plan's positions and rotations are
                // local to it.
                GameObject pieza = UnityEngine.Object.Instantiate(prefab, raiz.transform);
                pieza.transform.localPosition = new Vector3(p.Px, p.Py, p.Pz);
                pieza.transform.localRotation = new Quaternion(p.Rx, p.Ry, p.Rz, p.Rw);
                // The callback runs after the transform is set, so it sees the piece's final local
                // position.
                if (alCrear != null) alCrear(pieza);
                puestas++;
            }
            return raiz;
        }

        /// <summary>Nivela y pinta el terreno bajo el contenedor; con radioPiedra mayor
        /// que cero añade además un anillo pavimentado.</summary>
        public static void Nivelar(GameObject contenedor, float radioLlano, float radioSuave, float radioPiedra)
        {
            TerrainModifier tm = contenedor.AddComponent<TerrainModifier>();
            tm.m_level = true;
            tm.m_levelRadius = radioLlano;
            tm.m_smooth = true;
            tm.m_smoothRadius = radioSuave;
            tm.m_smoothPower = 1.8f;
            tm.m_paintCleared = true;
            tm.m_paintType = TerrainModifier.PaintType.Dirt;
            // Paint reaches half a metre past the levelled radius.
            tm.m_paintRadius = radioLlano + 0.5f;
            tm.m_paintStrength = 0.85f;
            tm.m_playerModifiction = false;
            // A stone radius of zero or less leaves only the levelled dirt patch.
            if (radioPiedra <= 0f) return;

            GameObject anillo = new GameObject("TerrenoPiedra");
            // Parenting with worldPositionStays false keeps the ring at the container's local
            // origin, centred on the same point as the levelling.
            anillo.transform.SetParent(contenedor.transform, false);
            TerrainModifier tmPiedra = anillo.AddComponent<TerrainModifier>();
            tmPiedra.m_paintCleared = true;
            tmPiedra.m_paintType = TerrainModifier.PaintType.Paved;
            tmPiedra.m_paintRadius = radioPiedra;
            tmPiedra.m_paintStrength = 0.75f;
            tmPiedra.m_playerModifiction = false;
        }

        public static void Registrar(GameObject contenedor, Jotunn.Configs.LocationConfig config)
        {
            Jotunn.Managers.ZoneManager.Instance.AddCustomLocation(
                new Jotunn.Entities.CustomLocation(contenedor, false, config));
        }
    }
}
