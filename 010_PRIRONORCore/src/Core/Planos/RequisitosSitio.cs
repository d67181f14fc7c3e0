using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    /// <summary>
    /// Lo que se pide a un sitio para colocarse: de qué bioma, cuánta huella llana y cuánto por encima del agua.
    /// </summary>
    public sealed class RequisitosSitio
    {
        public Func<Heightmap.Biome, bool> Bioma;
        public float Huella = 12f;
        public float SobreAguaCentro = 3f;
        public float SobreAguaBorde = 1.8f;
        public float Desnivel = 1.8f;
    }

    /// <summary>
    /// Buscar sitio en el terreno para colocar, y despejarlo.
    /// </summary>
    public static class SitiosTerreno
    {
        private static readonly float[] Alrededor = new float[8];

        /// <summary>
        /// Prueba una rejilla de puntos alrededor del centro de la zona y añade a la lista los que valen.
        /// </summary>
        public static void Probar(int zx, int zy, int paso, float separacion, RequisitosSitio req, List<Vector3> lista)
        {
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null || ZoneSystem.instance == null || req == null)
            {
                return;
            }
            for (int i = -paso; i <= paso; i++)
            {
                for (int j = -paso; j <= paso; j++)
                {
                    float px = zx * 64f + i * separacion;
                    float pz = zy * 64f + j * separacion;
                    float y;
                    if (Vale(wg, px, pz, req, out y))
                    {
                        lista.Add(new Vector3(px, y, pz));
                    }
                }
            }
        }

        /// <summary>El sitio vale si el centro y sus ocho vecinos no están en el océano, quedan por encima del agua y son llanos.</summary>
        public static bool Vale(WorldGenerator wg, float x, float z, RequisitosSitio req, out float h)
        {
            h = 0f;
            float agua = ZoneSystem.instance.m_waterLevel;
            Heightmap.Biome b = wg.GetBiome(x, z, 0.02f, true);
            if (b == Heightmap.Biome.Ocean || (req.Bioma != null && !req.Bioma(b)))
            {
                return false;
            }
            h = wg.GetHeight(x, z);
            if (h < agua + req.SobreAguaCentro)
            {
                return false;
            }
            for (int i = 0; i < 8; i++)
            {
                float ang = i * Mathf.PI / 4f;
                float nx = x + Mathf.Sin(ang) * req.Huella;
                float nz = z + Mathf.Cos(ang) * req.Huella;
                if (wg.GetBiome(nx, nz, 0.02f, true) == Heightmap.Biome.Ocean)
                {
                    return false;
                }
                float y = wg.GetHeight(nx, nz);
                if (y < agua + req.SobreAguaBorde)
                {
                    return false;
                }
                Alrededor[i] = y;
            }
            return CeldasRules.Llano(h, Alrededor, req.Desnivel);
        }

        private static readonly List<Piece> _piezas = new List<Piece>(64);

        /// <summary>Si hay en el sitio alguna pieza con dueño.</summary>
        public static bool HayBase(Vector3 p, float radio)
        {
            _piezas.Clear();
            Piece.GetAllPiecesInRadius(p, radio, _piezas);
            for (int i = 0; i < _piezas.Count; i++)
            {
                if (_piezas[i] != null && _piezas[i].GetCreator() != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Alisa el sitio antes de poner piezas: nivela, suaviza y pinta tierra; y si se pide, pavimenta el centro.
        /// </summary>
        public static void Alisar(Vector3 centro, float radioLlano, float radioSuave, float piedra)
        {
            try
            {
                Operacion(centro, new TerrainOp.Settings
                {
                    m_level = true,
                    m_levelRadius = radioLlano,
                    m_smooth = true,
                    m_smoothRadius = radioSuave,
                    m_smoothPower = 1.8f,
                    m_paintCleared = true,
                    m_paintType = TerrainModifier.PaintType.Dirt,
                    m_paintRadius = radioLlano + 0.5f,
                    m_paintStrength = 0.6f
                });
                // Sobre la tierra se pasa piedra.
                if (piedra > 0f)
                {
                    Operacion(centro, new TerrainOp.Settings
                    {
                        m_paintCleared = true,
                        m_paintType = TerrainModifier.PaintType.Paved,
                        m_paintRadius = piedra,
                        m_paintStrength = 0.7f
                    });
                }
            }
            catch (Exception ex)
            {
                AvisoUnaVez.Log("SitiosTerreno.Alisar", ex);
            }
        }

        /// <summary>Un modificador de terreno de un solo golpe en un objeto aparte.</summary>
        private static void Operacion(Vector3 centro, TerrainOp.Settings ajustes)
        {
            GameObject go = new GameObject("MT_Terreno");
            go.SetActive(false);
            go.transform.position = centro;
            go.AddComponent<TerrainOp>().m_settings = ajustes;
            go.SetActive(true);
        }
    }
}
