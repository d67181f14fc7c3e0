/*
 * Registers four creature prefabs through Jotunn, each cloned from the game's "Skeleton" prefab:
 * three guild guard roles and the quest adventurer. Each Register method builds a Players-faction
 * CreatureConfig in the "GuardiasGremio" group. It then adjusts the Humanoid's name, health,
 * speeds and, for guards, default weapons, adds the gameplay components, and hands the creature to
 * CreatureManager. RegisterPrefabs runs them in the order infantry, archer, captain, adventurer.
 * Each one returns silently without registering anything if the base prefab or the cloned prefab
 * is missing.
 */
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core.Npc;

namespace PRIRONOR.Gremio.Guardias
{
    /// <summary>
    /// Registro de los prefabs del gremio:
    ///   MT_Guardia_Infanteria — espada de hierro + escudo
    ///   MT_Guardia_Arquero    — arco + cuchillo
    ///   MT_Guardia_Capitan    — espada de metal negro
    ///   MT_Aventurero         — aventurero de las misiones
    /// </summary>
    public static class GuardiaManager
    {
        /// <summary>
        /// These are the prefab names passed to CustomCreature, so anything that spawns these
        /// creatures by name must use them unchanged.
        /// </summary>
        public const string PrefabInfanteria = "MT_Guardia_Infanteria";
        public const string PrefabArquero = "MT_Guardia_Arquero";
        public const string PrefabCapitan = "MT_Guardia_Capitan";
        public const string PrefabAventurero = "MT_Aventurero";

        /// <summary>
        /// The four calls do not depend on one another, and a missing base prefab makes each of
        /// them return early in the same way.
        /// </summary>
        public static void RegisterPrefabs()
        {
            RegisterInfanteria();
            RegisterArquero();
            RegisterCapitan();
            RegisterAventurero();
        }

        // -------- AVENTURERO DEL GREMIO (misiones) --------
        private static void RegisterAventurero()
        {
            string baseType = "Skeleton";
            // Returns with no error and no creature when the base prefab cannot be found.
            if (PrefabManager.Instance.GetPrefab(baseType) == null) return;

            CreatureConfig config = new CreatureConfig
            {
                Name = PRIRONOR.Core.I18n.Tr.Token("gremio_adventurer_name"),
                Faction = Character.Faction.Players,
                Group = "GuardiasGremio"
            };

            CustomCreature creature = new CustomCreature(PrefabAventurero, baseType, config);
            GameObject prefab = creature.Prefab;
            if (prefab == null) return;

            Humanoid hum = prefab.GetComponent<Humanoid>();
            if (hum != null)
            {
                // The Humanoid name gets the same translation token as the config, and the faction
                // is set again on the component itself.
                hum.m_name = PRIRONOR.Core.I18n.Tr.Token("gremio_adventurer_name");
                // The adventurer has the most health of the four prefabs: 500, against 230, 175
                // and 350 for the guards.
                hum.m_health = 500f;
                hum.m_speed = 5f;
                hum.m_runSpeed = 9f;
                hum.m_faction = Character.Faction.Players;
            }

            // The adventurer passes 30 where the guard prefabs pass 15. It also gets no
            // GuardiaGremio, so none of the guard behaviour applies to it.
            Humanizar.Aplicar(prefab, Oficio.Aventurero, true, true, 30, -1);
            // Components are added only when missing, so a base prefab that already carries them
            // is not given a second copy.
            if (prefab.GetComponent<AventureroGremio>() == null)
                prefab.AddComponent<AventureroGremio>();
            if (prefab.GetComponent<PRIRONOR.Gremio.Encuentros.GrupoMision>() == null)
                prefab.AddComponent<PRIRONOR.Gremio.Encuentros.GrupoMision>();

            CreatureManager.Instance.AddCreature(creature);
            Debug.Log("[MT.Gremio] Aventurero 'MT_Aventurero' registrado.");
        }

        // -------- INFANTERÍA --------
        private static void RegisterInfanteria()
        {
            string baseType = "Skeleton";
            if (PrefabManager.Instance.GetPrefab(baseType) == null) return;

            CreatureConfig config = new CreatureConfig
            {
                Name = PRIRONOR.Core.I18n.Tr.Token("gremio_guard_infantry_name"),
                Faction = Character.Faction.Players,
                Group = "GuardiasGremio"
            };

            CustomCreature creature = new CustomCreature(PrefabInfanteria, baseType, config);
            GameObject prefab = creature.Prefab;
            if (prefab == null) return;

            Humanoid hum = prefab.GetComponent<Humanoid>();
            if (hum != null)
            {
                hum.m_name = PRIRONOR.Core.I18n.Tr.Token("gremio_guard_infantry_name");
                hum.m_health = 230f;
                hum.m_speed = 5f;
                hum.m_runSpeed = 9f;
                hum.m_faction = Character.Faction.Players;

                GameObject swordPrefab = PrefabManager.Instance.GetPrefab("SwordIron");
                GameObject shieldPrefab = PrefabManager.Instance.GetPrefab("ShieldIronSquare");
                if (swordPrefab != null)
                {
                    // The shield is added only alongside the sword. If SwordIron is not found,
                    // m_defaultItems keeps whatever the base prefab had.
                    hum.m_defaultItems = shieldPrefab != null
                        ? new[] { swordPrefab, shieldPrefab }
                        : new[] { swordPrefab };
                }
            }

            GuardiaGremio guardia = prefab.GetComponent<GuardiaGremio>();
            if (guardia == null) guardia = prefab.AddComponent<GuardiaGremio>();
            // Rol is set on the prefab's component, and spawned instances copy it because it is a
            // public serialized field. GuardiaGremio.Awake reads it to pick the rank and combat
            // style.
            guardia.Rol = GuardiaGremio.GuardiaRol.Infanteria;

            Humanizar.Aplicar(prefab, Oficio.Infanteria, true, true, 15, -1);

            // TierBase 0 replaces the component's default of 3 and is copied into the companion in
            // Awake. Because these fields are written after Humanizar.Aplicar, they win over
            // anything that call assigns to them.
            guardia.TierBase = 0;
            guardia.NombreKey = "gremio_guard_infantry_name";

            CreatureManager.Instance.AddCreature(creature);
            Debug.Log("[MT.Gremio] Guardia Infantería 'MT_Guardia_Infanteria' registrado.");
        }

        // -------- ARQUERO --------
        private static void RegisterArquero()
        {
            string baseType = "Skeleton";
            if (PrefabManager.Instance.GetPrefab(baseType) == null) return;

            CreatureConfig config = new CreatureConfig
            {
                Name = PRIRONOR.Core.I18n.Tr.Token("gremio_guard_archer_name"),
                Faction = Character.Faction.Players,
                Group = "GuardiasGremio"
            };

            CustomCreature creature = new CustomCreature(PrefabArquero, baseType, config);
            GameObject prefab = creature.Prefab;
            if (prefab == null) return;

            Humanoid hum = prefab.GetComponent<Humanoid>();
            if (hum != null)
            {
                hum.m_name = PRIRONOR.Core.I18n.Tr.Token("gremio_guard_archer_name");
                hum.m_health = 175f;
                hum.m_speed = 5f;
                // Archers are the lightest guards at 175 health, with a slightly higher run speed:
                // 9.5 against 9 for infantry.
                hum.m_runSpeed = 9.5f;
                hum.m_faction = Character.Faction.Players;

                GameObject bowPrefab = PrefabManager.Instance.GetPrefab("BowHuntsman");
                // The knife falls back from KnifeChitin to KnifeFlint, and if neither exists the
                // archer carries only the bow. With no bow, its default items stay as the base
                // prefab's.
                GameObject knifePrefab = PrefabManager.Instance.GetPrefab("KnifeChitin")
                                      ?? PrefabManager.Instance.GetPrefab("KnifeFlint");
                if (bowPrefab != null)
                {
                    hum.m_defaultItems = knifePrefab != null
                        ? new[] { bowPrefab, knifePrefab }
                        : new[] { bowPrefab };
                }
            }

            GuardiaGremio guardia = prefab.GetComponent<GuardiaGremio>();
            if (guardia == null) guardia = prefab.AddComponent<GuardiaGremio>();
            guardia.Rol = GuardiaGremio.GuardiaRol.Arquero;

            Humanizar.Aplicar(prefab, Oficio.Arquero, true, true, 15, -1);

            guardia.TierBase = 0;
            guardia.NombreKey = "gremio_guard_archer_name";

            CreatureManager.Instance.AddCreature(creature);
            Debug.Log("[MT.Gremio] Guardia Arquero 'MT_Guardia_Arquero' registrado.");
        }

        // -------- CAPITÁN --------
        private static void RegisterCapitan()
        {
            string baseType = "Skeleton";
            if (PrefabManager.Instance.GetPrefab(baseType) == null) return;

            CreatureConfig config = new CreatureConfig
            {
                Name = PRIRONOR.Core.I18n.Tr.Token("gremio_guard_captain_name"),
                Faction = Character.Faction.Players,
                Group = "GuardiasGremio"
            };

            CustomCreature creature = new CustomCreature(PrefabCapitan, baseType, config);
            GameObject prefab = creature.Prefab;
            if (prefab == null) return;

            Humanoid hum = prefab.GetComponent<Humanoid>();
            if (hum != null)
            {
                hum.m_name = PRIRONOR.Core.I18n.Tr.Token("gremio_guard_captain_name");
                // The captain is tougher and faster than the other guards: 350 health, walk 5.5,
                // run 10.
                hum.m_health = 350f;
                hum.m_speed = 5.5f;
                hum.m_runSpeed = 10f;
                hum.m_faction = Character.Faction.Players;

                // Falls back to SwordIron when SwordBlackmetal is absent. The captain carries a
                // single weapon and no shield.
                GameObject swordPrefab = PrefabManager.Instance.GetPrefab("SwordBlackmetal")
                                      ?? PrefabManager.Instance.GetPrefab("SwordIron");
                if (swordPrefab != null)
                {
                    hum.m_defaultItems = new[] { swordPrefab };
                }
            }

            GuardiaGremio guardia = prefab.GetComponent<GuardiaGremio>();
            if (guardia == null) guardia = prefab.AddComponent<GuardiaGremio>();
            guardia.Rol = GuardiaGremio.GuardiaRol.Capitan;

            Humanizar.Aplicar(prefab, Oficio.Capitan, true, true, 15, -1);

            guardia.TierBase = 0;
            guardia.NombreKey = "gremio_guard_captain_name";

            CreatureManager.Instance.AddCreature(creature);
            Debug.Log("[MT.Gremio] Capitán de la Guardia 'MT_Guardia_Capitan' registrado.");
        }
    }
}
