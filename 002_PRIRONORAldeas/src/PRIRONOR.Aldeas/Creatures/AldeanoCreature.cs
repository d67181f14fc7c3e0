using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Aldeas.Creatures
{
    /// <summary>Registro del prefab humanoide del aldeano (se llama una vez
    /// en Awake).</summary>
    public static class AldeanoCreature
    {
        /// <summary>Clave de prefab/token.</summary>
        public const string PrefabName = "MT_Aldeano";

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // Cuerpo base: Skeleton, o Draugr si falta.
            string bodyPrefab = PrefabManager.Instance.GetPrefab("Skeleton") != null
                ? "Skeleton" : "Draugr";
            if (PrefabManager.Instance.GetPrefab(bodyPrefab) == null)
            {
                return; // sin cuerpo base no hay aldeano
            }

            CreatureConfig cfg = new CreatureConfig
            {
                Name = Tr.Token("aldeas_nombre_aldeano"),
                Faction = Character.Faction.Players,
                Group = "Aldeanos"
            };
            CustomCreature creature = new CustomCreature(PrefabName, bodyPrefab, cfg);
            GameObject prefab = creature.Prefab;
            CuerpoHumano.Aplicar(prefab);

            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                humanoid.m_name = Tr.Token("aldeas_nombre_aldeano");
                humanoid.m_faction = Character.Faction.Players;
                humanoid.m_boss = false;
                humanoid.m_bossEvent = "";
                humanoid.m_speed = 3.5f;
                humanoid.m_runSpeed = 6.5f;
                humanoid.m_defaultItems = new GameObject[0];
                humanoid.m_randomWeapon = new GameObject[0];
                humanoid.m_randomArmor = new GameObject[0];
                humanoid.m_randomShield = new GameObject[0];
                humanoid.m_randomSets = new Humanoid.ItemSet[0];
                humanoid.m_randomItems = new Humanoid.RandomItem[0];
            }

            MonsterAI ai = prefab.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // Civil asustadizo: huye de agresores, NO ataca jugadores.
                ai.m_attackPlayerObjects = false;
                ai.m_fleeRange = 20f;
                ai.m_fleeIfLowHealth = 1.01f; // siempre huye si lo pegan
                ai.m_idleSound = new EffectList(); // sin sonidos del cuerpo base
                ai.m_alertedEffects = new EffectList();
            }

            CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
            if (drop != null) { drop.m_drops.Clear(); }

            // Humaniza el cuerpo con el oficio de aldeano.
            Humanizar.Aplicar(prefab, Oficio.Aldeano, true, false, 20, -1);

            if (prefab.GetComponent<AldeanoNpc>() == null)
            {
                prefab.AddComponent<AldeanoNpc>();
            }

            // El aldeano es miedoso → HUYE (conducta por arquetipo).
            (prefab.GetComponent<PersonalidadNpc>() ?? prefab.AddComponent<PersonalidadNpc>())
                .Arquetipo = ArquetipoConducta.Huidizo;

            CreatureManager.Instance.AddCreature(creature);
            Debug.Log("[MT.Aldeas] Criatura 'MT_Aldeano' registrada con éxito.");
        }
    }
}
