using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core.Modelos;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Armas legendarias: copias de armas del juego con más daño, registradas al estar los prefabs del juego.
    /// Los bosses las sueltan al morir (una como mucho). La rotación del modelo en la mano se ajusta por arma
    /// en la config del plugin.
    /// </summary>
    public static class ArmasLegendarias
    {
        /// <summary>
        /// Modify scales every damage type by this factor, so a base with 60 slash and 10 fire ends
        /// up with 66 slash and 11 fire.
        /// </summary>
        private const float MejoraDano = 1.1f;                 // daño total ×1,1: coste y resto de stats intactos

        /// <summary>Prefab nuevo, modelo embebido y base del juego (con otra de repuesto).</summary>
        internal class Def
        {
            /// <summary>
            /// A null BaseAlt means there is no fallback: if Base is missing too, the weapon is
            /// skipped.
            /// </summary>
            public string Prefab, Modelo, Base, BaseAlt;
            public Def(string prefab, string modelo, string baseVanilla, string baseAlt = null)
            {
                Prefab = prefab; Modelo = modelo; Base = baseVanilla; BaseAlt = baseAlt;
            }
        }

        /// <summary>
        /// Prefab must match the names in Botin and in the values set at the end of Registrar.
        /// Modelo names the embedded model and the icon, and builds the "arma_" text tokens.
        /// </summary>
        internal static readonly Def[] Todas =
        {
            new Def("MT_EspadaFalcata", "espada_falcata", "SwordBronze"),
            new Def("MT_EspadaGarra", "espada_garra", "SwordIron"),
            new Def("MT_EspadaCarmesi", "espada_carmesi", "SwordSilver"),
            new Def("MT_EspadaAlada", "espada_alada", "SwordBlackmetal", null),
            new Def("MT_TridenteBlanco", "tridente_blanco", "AtgeirBlackmetal", null),
            new Def("MT_EspadaDorada", "espada_dorada", "SwordMistwalker", null),
            new Def("MT_EspadaDuelista", "espada_duelista", "SwordMistwalker", null),
            new Def("MT_SableDuelista", "sable_duelista", "SwordMistwalker", null),
            new Def("MT_TridenteNegro", "tridente_negro", "AtgeirHimminAfl", null),
            new Def("MT_EspadaReyDragon", "espada_rey_dragon", "THSwordSlayer", "THSwordKrom"),
            new Def("MT_EspadaDiosDragon", "espada_dios_dragon", "SwordNiedhogg", "SwordMistwalker"),
        };

        /// <summary>Qué boss suelta cuáles: una de su lista por muerte.</summary>
        internal static readonly Dictionary<string, string[]> Botin = new Dictionary<string, string[]>
        {
            { "Eikthyr", new[] { "MT_EspadaFalcata" } },
            { "gd_king", new[] { "MT_EspadaGarra" } },
            { "Bonemass", new[] { "MT_EspadaCarmesi" } },
            { "Dragon", new[] { "MT_EspadaAlada", "MT_TridenteBlanco" } },
            { "GoblinKing", new[] { "MT_EspadaDorada", "MT_EspadaDuelista", "MT_SableDuelista" } },
            { "SeekerQueen", new[] { "MT_TridenteNegro" } },
            { "Fader", new[] { "MT_EspadaReyDragon", "MT_EspadaDiosDragon" } },
        };

        /// <summary>
        /// Stays null until Init runs; the drop patch returns early while it is null.
        /// </summary>
        internal static ConfigEntry<float> Probabilidad;

        public static void Init(ConfigFile cfg)
        {
            // Must be set before Registrar runs, since Giro binds its entries on this file.
            _cfg = cfg;
            // 50% y de una sola por boss (ArmasLegendariasBotinPatch): nunca dos al tumbar al mismo jefe.
            Probabilidad = cfg.Bind("Legendary weapons", "BossWeaponChance", 0.5f,
                new ConfigDescription("Chance that a boss drops ONE legendary weapon when it dies (never more than one).", new AcceptableValueRange<float>(0f, 1f)));
            // Registrar unsubscribes itself, so items are added only once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable += Registrar;
        }

        // Rotación del modelo de cada arma: una entrada de config por prefab.
        private static BepInEx.Configuration.ConfigFile _cfg;
        private static readonly System.Collections.Generic.Dictionary<string, ConfigEntry<Vector3>> Giros =
            new System.Collections.Generic.Dictionary<string, ConfigEntry<Vector3>>();

        private static Vector3 Giro(string prefab)
        {
            // Sección "Legendary weapons" de la config; allí se puede cambiar el ángulo.
            ConfigEntry<Vector3> e;
            // Bound once per prefab and cached. The value is read only during registration, which
            // is why a change needs a restart.
            if (!Giros.TryGetValue(prefab, out e)) Giros[prefab] = e = _cfg.Bind("Legendary weapons", prefab + ".Rotation", Vector3.zero, "Model rotation in the hand (degrees). Restart the game to apply.");
            return e.Value;
        }

        private static void Registrar()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Registrar;
            int n = 0;
            foreach (Def d in Todas)
            {
                // BaseAlt is used only when Base is absent from the loaded game.
                string baseUsada = PrefabManager.Instance.GetPrefab(d.Base) != null ? d.Base : d.BaseAlt;
                if (baseUsada == null || PrefabManager.Instance.GetPrefab(baseUsada) == null)
                {
                    Debug.LogWarning("[MT Espada] Arma legendaria sin base en esta versión del juego: " + d.Prefab);
                    continue;
                }
                CustomItem mod = new CustomItem(d.Prefab, baseUsada, new ItemConfig
                {
                    Name = PRIRONOR.Core.I18n.Tr.Token("arma_" + d.Modelo),
                    Description = PRIRONOR.Core.I18n.Tr.Token("arma_" + d.Modelo + "_d"),
                    Icon = MTEspadaPlugin.Icon(d.Modelo),
                    RepairStation = CraftingStations.Forge
                });
                // Shared data is edited before AddItem, so the registered item already carries
                // these values.
                ItemDrop.ItemData.SharedData s = mod.ItemDrop.m_itemData.m_shared;
                s.m_damages.Modify(MejoraDano);                                  // las demás stats (blockpower, deflect, alcance, estamina) de la base
                // A max quality of 1 leaves no upgrade levels.
                s.m_maxQuality = 1;                                              // sin mejoras
                // Modelo embebido con el giro de la config, sin desplazamiento y escala 1.
                ModeloEmbebido.PonerEnArma(typeof(ArmasLegendarias).Assembly, mod.ItemPrefab, d.Modelo, Giro(d.Prefab),
                    Vector3.zero, 1f);
                ItemManager.Instance.AddItem(mod);
                n++;
            }
            // Counts only registered weapons; skipped ones are just warned about above.
            Debug.Log("[MT Espada] Armas legendarias registradas: " + n);

            // Valor de cada arma en la economía.
            PRIRONOR.Core.Economia.ValorObjeto.Fijar("MT_EspadaFalcata", 150f);
            PRIRONOR.Core.Economia.ValorObjeto.Fijar("MT_EspadaGarra", 300f);
            PRIRONOR.Core.Economia.ValorObjeto.Fijar("MT_EspadaCarmesi", 550f);
            PRIRONOR.Core.Economia.ValorObjeto.Fijar("MT_EspadaAlada", 850f);
            PRIRONOR.Core.Economia.ValorObjeto.Fijar("MT_TridenteBlanco", 850f);
            PRIRONOR.Core.Economia.ValorObjeto.Fijar("MT_EspadaDorada", 1200f);
            PRIRONOR.Core.Economia.ValorObjeto.Fijar("MT_EspadaDuelista", 1200f);
            PRIRONOR.Core.Economia.ValorObjeto.Fijar("MT_SableDuelista", 1200f);
            PRIRONOR.Core.Economia.ValorObjeto.Fijar("MT_TridenteNegro", 1350f);
            PRIRONOR.Core.Economia.ValorObjeto.Fijar("MT_EspadaReyDragon", 1800f);
            PRIRONOR.Core.Economia.ValorObjeto.Fijar("MT_EspadaDiosDragon", 2500f);
        }
    }
}
