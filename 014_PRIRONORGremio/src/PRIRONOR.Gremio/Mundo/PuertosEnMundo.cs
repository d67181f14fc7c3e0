/*
 * Registers the guild port as a world location. RegistrarPrefabs stores the default plan as
 * embedded text and subscribes RegistrarLugar to ZoneManager's vanilla-locations event.
 * RegistrarLugar builds the container from the plan file or the default, marking every piece as a
 * guild template with its core at the plaza. It then adds the shield and a levelling modifier at
 * the plaza and registers the location with its placement rules.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Core.Planos;
using PRIRONOR.Core.Viaje;
using UnityEngine;

namespace PRIRONOR.Gremio.Mundo
{
    /// <summary>Registro del lugar del puerto del gremio.</summary>
    public static class PuertosEnMundo
    {
        public const string NombreLugar = "MT_PuertoGremio";
        /// <summary>
        /// Number of ports requested from location placement.
        /// </summary>
        private const int Cantidad = 14;

        public static List<PiezaPlano> Plano()
        {
            List<PiezaPlano> fichero = PRIRONOR.Core.Planos.Planos.Cargar(PuertoRules.NombrePlano);
            // A missing or empty plan file falls back to the default layout.
            return fichero != null && fichero.Count > 0 ? fichero : PuertoRules.Defecto();
        }

        public static void RegistrarPrefabs()
        {
            // The default plan is serialized and registered as embedded under the plan name.
            PRIRONOR.Core.Planos.Planos.RegistrarIncrustado(PuertoRules.NombrePlano,
                PlanoRules.Escribir(PuertoRules.Defecto(), PuertoRules.NombrePlano, "PRIRONOR"));
            // Location registration waits until the vanilla locations exist.
            Jotunn.Managers.ZoneManager.OnVanillaLocationsAvailable += RegistrarLugar;
        }

        private static void RegistrarLugar()
        {
            // Unsubscribing first makes the registration run once even if the event fires again.
            Jotunn.Managers.ZoneManager.OnVanillaLocationsAvailable -= RegistrarLugar;
            List<PiezaPlano> plano = Plano();
            int puestas;
            // Marcar is applied to each piece as it is instantiated.
            GameObject raiz = LugarDePlano.Contenedor(NombreLugar, plano, out puestas, Marcar);

            // Escudo en la plaza: protección de terreno del puerto.
            GameObject escudo =
                Jotunn.Managers.PrefabManager.Instance.GetPrefab("MT_EscudoGremio");
            // Without the shield prefab, the port is registered without a shield.
            if (escudo != null)
            {
                Vector3 proy = new Vector3(0f, 0f, PuertoRules.PlazaZ);
                GameObject puesta = UnityEngine.Object.Instantiate(escudo, raiz.transform);
                puesta.transform.localPosition = proy;
                // The shield is marked with its own local position, the plaza, which is the same
                // core every other piece gets.
                PRIRONOR.Core.Planos.PiezaGremio.Plantilla(puesta, puesta.transform.localPosition);
            }

            // Plaza nivelada y con tierra alrededor del núcleo.
            GameObject terreno = new GameObject("TerrenoPlaza");
            terreno.transform.SetParent(raiz.transform, false);
            // The levelling is centred on the plaza, not on the pier's origin.
            terreno.transform.localPosition = new Vector3(0f, 0f, PuertoRules.PlazaZ);
            TerrainModifier tm = terreno.AddComponent<TerrainModifier>();
            tm.m_level = true;
            tm.m_levelRadius = PuertoRules.RadioPlaza;
            tm.m_smooth = true;
            // Smoothing reaches 3 m beyond the 8 m levelled radius.
            tm.m_smoothRadius = PuertoRules.RadioPlaza + 3f;
            tm.m_smoothPower = 1.8f;
            tm.m_paintCleared = true;
            tm.m_paintType = TerrainModifier.PaintType.Dirt;
            tm.m_paintRadius = PuertoRules.RadioPlaza;
            tm.m_paintStrength = 0.8f;
            tm.m_playerModifiction = false;

            // Ports go only in Meadows, Black Forest or Plains, at altitudes between 1 and 2.5, at
            // least 1500 m apart. Their clearing radius is the plan's radius plus 2 m.
            LugarDePlano.Registrar(raiz, new Jotunn.Configs.LocationConfig
            {
                Biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains,
                BiomeArea = Heightmap.BiomeArea.Everything,
                Quantity = Cantidad,
                ExteriorRadius = PlanoRules.Radio(plano) + 2f,
                ClearArea = true,
                RandomRotation = false,
                SlopeRotation = true,
                MinAltitude = 1f,
                MaxAltitude = 2.5f,
                MaxTerrainDelta = 6f,
                MinDistanceFromSimilar = 1500f,
                InForest = false
            });
            // The logged count excludes entries whose prefab was not found.
            UnityEngine.Debug.Log($"[PRIRONOR.Gremio] Lugar '{NombreLugar}' registrado " +
                $"({puestas} piezas, {Cantidad}).");
        }

        /// <summary>
        /// Cada pieza del puerto queda como plantilla del gremio con el núcleo en la plaza.
        /// </summary>
        private static void Marcar(GameObject pieza)
        {
            // Same core as the shield, so all port pieces refer to the plaza.
            PiezaGremio.Plantilla(pieza, new Vector3(0f, 0f, PuertoRules.PlazaZ));
        }
    }
}
