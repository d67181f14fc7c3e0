// Stand-in for Jotunn's SkillManager: mod skills get a SkillType (hash of the identifier) and a SkillDef on the Player prefab's Skills.
using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;
namespace Jotunn.Managers
{
    public class SkillManager
    {
        private static SkillManager _instance;
        public static SkillManager Instance => _instance ?? (_instance = new SkillManager());

        private readonly Dictionary<Skills.SkillType, SkillConfig> _habilidades = new Dictionary<Skills.SkillType, SkillConfig>();
        private bool _registradas;

        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (skillConfig == null || string.IsNullOrEmpty(skillConfig.Identifier))
            {
                Logger.LogError("Failed to register skill with invalid identifier");
                return Skills.SkillType.None;
            }
            if (_habilidades.ContainsKey(skillConfig.UID))
            {
                Logger.LogWarning("Skill " + skillConfig.Identifier + " already exists");
                return skillConfig.UID;
            }
            _habilidades.Add(skillConfig.UID, skillConfig);
            if (_registradas)
                RegistrarEnJugador();
            return skillConfig.UID;
        }

        /// <summary>Called by the host once the vanilla prefabs exist: adds the SkillDef of each mod skill to the Player prefab
        /// (players copy it when they spawn) and the skill's name to the localization ("$skill_<number>").</summary>
        public void RegistrarEnJugador()
        {
            _registradas = true;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            Skills skills = prefab != null ? prefab.GetComponent<Skills>() : null;
            foreach (SkillConfig c in _habilidades.Values)
            {
                Localization.instance.AddWord("skill_" + ((int)c.UID).ToString(), Localization.instance.Localize(c.Name));
                if (skills == null || skills.m_skills.Exists(d => d != null && d.m_skill == c.UID))
                    continue;
                skills.m_skills.Add(new Skills.SkillDef
                {
                    m_skill = c.UID,
                    m_icon = c.Icon,
                    m_description = c.Description,
                    m_increseStep = c.IncreaseStep,
                });
            }
        }
    }
}
