using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Potencias.Creatures
{
    /// <summary>
    /// Registro de la criatura Orsted para Valheim.
    /// Clona una criatura base, le da cuerpo humano, equipo, efectos del jugador y modelo propio.
    /// </summary>
    public static class OrstedCreature
    {
        public const string PrefabName = "MT_Orsted";

        public static void Register()
        {
            // Usamos Skeleton como base; Draugr si no existe.
            string visualBaseCreature = PrefabManager.Instance.GetPrefab("Skeleton") != null ? "Skeleton" : "Draugr";

            // 1. Verificamos que la criatura base exista para clonar
            GameObject baseCreature = PrefabManager.Instance.GetPrefab(visualBaseCreature);
            if (baseCreature == null)
            {
                // With neither base creature available, nothing is registered.
                return;
            }

            // 2. Configuramos los atributos de la criatura
            CreatureConfig creatureConfig = new CreatureConfig
            {
                Name = PRIRONOR.Core.I18n.Tr.Token("potencias_orsted_name"),
                Faction = Character.Faction.Boss,
                Group = "PotenciasMundiales"
            };

            // 3. Creamos la entidad personalizada usando el prefabricado base clonado
            CustomCreature customCreature = new CustomCreature(PrefabName, visualBaseCreature, creatureConfig);

            GameObject prefab = customCreature.Prefab;

            // CUERPO HUMANO: la criatura se prepara con esqueleto humano.
            bool cuerpoHumano = PRIRONOR.Core.Npc.CuerpoHumano.Aplicar(prefab);
            if (!cuerpoHumano)
                UnityEngine.Debug.LogError("[PRIRONOR.Potencias] Orsted: no se pudo preparar el esqueleto humano; se conserva el cuerpo base.");

            // 4. Componente Humanoid: nombre, vida y velocidad
            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                humanoid.m_name = PRIRONOR.Core.I18n.Tr.Token("potencias_orsted_name");
                // The configured health is read once, here. Changing the setting later does not
                // affect a prefab that is already registered.
                humanoid.m_health = MTPotenciasPlugin.OrstedHealth.Value;
                humanoid.m_speed = 6.0f;
                humanoid.m_runSpeed = 12.0f;
                // Criatura viva de mundo, no jefe: sin barra de boss ni evento.
                humanoid.m_boss = false;
                humanoid.m_bossEvent = "";

                // Orsted viste su equipo propio: sin equipo aleatorio.
                humanoid.m_randomShield = new GameObject[0];
                humanoid.m_randomSets = new Humanoid.ItemSet[0];
                humanoid.m_randomArmor = new GameObject[0];
                humanoid.m_randomItems = new Humanoid.RandomItem[0];

                // Takes the first of the three swords that exists. If none exists, the default
                // items and random weapons are left as the base creature had them.
                GameObject spear = PrefabManager.Instance.GetPrefab("SwordMistwalker")
                    ?? PrefabManager.Instance.GetPrefab("SwordSilver")
                    ?? PrefabManager.Instance.GetPrefab("SwordBlackmetal");
                if (spear != null)
                {
                    // Equipo inicial: espada + capa (si existe).
                    GameObject cape = PrefabManager.Instance.GetPrefab("CapeFeather");
                    // The cape is optional, and only the sword is given when it is missing.
                    humanoid.m_defaultItems = cape != null
                        ? new[] { spear, cape }
                        : new[] { spear };
                    humanoid.m_randomWeapon = new GameObject[0];
                }
            }

            // 5. Componente MonsterAI: no ataca construcciones del jugador y
            //    sin sonidos ni efectos de reposo, alerta, despertar o sueño.
            MonsterAI ai = prefab.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // Also keeps the creature from targeting player-built pieces.
                ai.m_attackPlayerObjects = false; // No ataca construcciones del jugador
                ai.m_idleSound = new EffectList();
                ai.m_alertedEffects = new EffectList();
                ai.m_wakeupEffects = new EffectList();
                ai.m_sleepEffects = new EffectList();
            }

            // 6. Clonación de sonidos, animaciones y FX
            GameObject player = PrefabManager.Instance.GetPrefab("Player");
            Humanoid playerHumanoid = player?.GetComponent<Humanoid>();

            // Everything copied from the Player is skipped when the Player prefab or its Humanoid
            // is missing.
            if (humanoid != null && playerHumanoid != null)
            {
                humanoid.m_unarmedWeapon = playerHumanoid.m_unarmedWeapon;
                humanoid.m_hitEffects = playerHumanoid.m_hitEffects;
                humanoid.m_critHitEffects = playerHumanoid.m_critHitEffects;
                humanoid.m_backstabHitEffects = playerHumanoid.m_backstabHitEffects;
                humanoid.m_deathEffects = playerHumanoid.m_deathEffects;
                humanoid.m_jumpEffects = playerHumanoid.m_jumpEffects;
                humanoid.m_equipEffects = playerHumanoid.m_equipEffects;
                humanoid.m_pickupEffects = playerHumanoid.m_pickupEffects;
                humanoid.m_dropEffects = playerHumanoid.m_dropEffects;

                // Clonamos el Animator Controller del jugador al de Orsted para que use
                // sus animaciones de espada y ataques cuerpo a cuerpo.
                Animator orstedAnimator = prefab.GetComponentInChildren<Animator>(true);
                // player cannot be null here, because playerHumanoid was taken from it.
                Animator playerAnimator = player.GetComponentInChildren<Animator>(true);
                if (orstedAnimator != null && playerAnimator != null)
                {
                    orstedAnimator.runtimeAnimatorController = playerAnimator.runtimeAnimatorController;
                }

                // Clonar efectos de pisadas de audio
                FootStep orstedFootStep = prefab.GetComponentInChildren<FootStep>(true);
                FootStep playerFootStep = player.GetComponentInChildren<FootStep>(true);
                if (orstedFootStep != null && playerFootStep != null)
                {
                    orstedFootStep.m_effects = playerFootStep.m_effects;
                }
            }

            // 7. MODELO PROPIO: malla del rig pegada sobre el cuerpo base
            // (solo con esqueleto humano). Si el rig no puede aplicarse,
            // queda el cuerpo base.
            bool modeloPropio = cuerpoHumano && OrstedSkin.Apply(prefab);
            // Each component is added only when missing, so running this twice does not stack
            // duplicates.
            if (modeloPropio && prefab.GetComponent<PRIRONOR.Potencias.Components.PotenciaModeloPropio>() == null)
                prefab.AddComponent<PRIRONOR.Potencias.Components.PotenciaModeloPropio>();

            // Capa Orsted.
            if (prefab.GetComponent<CapaOrsted>() == null)
                prefab.AddComponent<CapaOrsted>();

            // Cerebro de la potencia.
            if (prefab.GetComponent<PRIRONOR.Potencias.Components.PotenciaBrain>() == null)
                prefab.AddComponent<PRIRONOR.Potencias.Components.PotenciaBrain>();

            // Mochila de Orsted: oficio, oro inicial y capa fija.
            if (prefab.GetComponent<PRIRONOR.Core.Npc.MochilaNpc>() == null)
            {
                PRIRONOR.Core.Npc.MochilaNpc mochila = prefab.AddComponent<PRIRONOR.Core.Npc.MochilaNpc>();
                mochila.Oficio = PRIRONOR.Core.Npc.Oficio.Mago;
                // Automatic equipping would fight CapaOrsted and the sword and cape set above.
                mochila.EquipoAutomatico = false; // El cuerpo humano, la silueta propia y la capa Orsted mandan.
                mochila.OroInicial = 500;
                mochila.PermiteCambiarCapa = false;
            }

            // 8. Registro Final
            CreatureManager.Instance.AddCreature(customCreature);

            UnityEngine.Debug.Log("[PRIRONOR.Potencias] Criatura 'MT_Orsted' registrada con éxito. Invocable vía 'spawn MT_Orsted'.");
        }
    }
}
