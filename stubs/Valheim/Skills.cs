// Stand-in for Valheim's Skills (assembly_valheim): the members the project calls or patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    // Custom skills (Jotunn's SkillManager) are int values outside this list.
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Ride = 110, All = 999 }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float requisito = GetNextLevelRequirement();
            if (m_accumulator >= requisito)
            {
                m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
                m_accumulator = 0f;
                return true;
            }
            return false;
        }

        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;

        public float GetLevelPercentage()
        {
            if (m_level >= 100f) return 0f;
            return Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
        }
    }

    public float m_DeathLowerFactor = 0.25f;
    public List<SkillDef> m_skills = new List<SkillDef>();

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Player m_player;

    private void Awake()
    {
        m_player = GetComponent<Player>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        float antes = skill.m_level;
        // The factor reaches Raise exactly as passed, so no status effect scales skill gain in
        // this stub, unlike the game, which first lets the player's status effects modify the
        // factor.
        if (!skill.Raise(factor)) return;
        Player jugador = Jugador();
        if (jugador == null) return;
        jugador.OnSkillLevelup(skillType, skill.m_level);
        MessageHud.MessageType tipo = (int)antes == 0 ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft;
        jugador.Message(tipo, "$msg_skillup $skill_" + skill.m_info.m_skill.ToString().ToLower() + ": " + (int)skill.m_level, 0, skill.m_info.m_icon);
    }

    // The console's raiseskill: the named vanilla skill's level goes up by value (0-100), told on screen and in the console.
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType tipo in Enum.GetValues(typeof(SkillType)))
        {
            if (tipo.ToString().ToLower() != name.ToLower()) continue;
            Skill skill = GetSkill(tipo);
            skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            if (showMessage)
            {
                Jugador()?.Message(MessageHud.MessageType.TopLeft, "Skill increased " + skill.m_info.m_skill + ": " + (int)skill.m_level, 0, skill.m_info.m_icon);
                Console.instance?.Print("Skill " + tipo + " = " + skill.m_level);
            }
            return;
        }
        Console.instance?.Print("Skill not found " + name);
    }

    public float GetSkillLevel(SkillType skillType)
    {
        if (skillType == SkillType.None) return 0f;
        return GetSkill(skillType).m_level;
    }

    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;

    // On death every skill loses a part of its level, as the game does.
    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * m_DeathLowerFactor;
            skill.m_accumulator = 0f;
        }
    }

    private Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        skill = new Skill(GetSkillDef(skillType));
        m_skillData.Add(skillType, skill);
        return skill;
    }

    // Vanilla and registered skills come from m_skills; a type nobody defined gets a plain definition.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private SkillDef GetSkillDef(SkillType type)
    {
        foreach (SkillDef def in m_skills)
            if (def != null && def.m_skill == type) return def;
        SkillDef nueva = new SkillDef { m_skill = type };
        m_skills.Add(nueva);
        return nueva;
    }

    private Player Jugador()
    {
        if (m_player == null) m_player = GetComponent<Player>();
        return m_player;
    }
}
