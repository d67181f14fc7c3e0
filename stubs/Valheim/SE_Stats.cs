// Stand-in for Valheim's SE_Stats (assembly_valheim): a status effect that changes the character's damage modifiers while it lasts
// and gives back health, stamina or eitr over its time (a mead's).
using System.Collections.Generic;
using UnityEngine;

public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_healthOverTime;
    public float m_staminaOverTime;
    public float m_eitrOverTime;

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        modifiers.Apply(m_mods);
    }

    // What it gives back flows in evenly over its time (m_ttl).
    public override void UpdateStatusEffect(float dt)
    {
        float antes = m_time;
        base.UpdateStatusEffect(dt);
        float parte = m_ttl > 0f ? (Mathf.Min(m_time, m_ttl) - Mathf.Min(antes, m_ttl)) / m_ttl : 0f;
        if (parte <= 0f || m_character == null) return;
        // In this stub, health flows in every frame, whereas the game heals it in ticks at
        // m_healthOverTimeInterval.
        if (m_healthOverTime > 0f) m_character.Heal(m_healthOverTime * parte, false);
        if (m_staminaOverTime > 0f) m_character.AddStamina(m_staminaOverTime * parte);
        if (m_eitrOverTime > 0f) m_character.AddEitr(m_eitrOverTime * parte);
    }
}
