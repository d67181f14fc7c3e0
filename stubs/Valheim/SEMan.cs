// Stand-in for Valheim's SEMan (assembly_valheim): the members the project calls or patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly List<StatusEffect> m_removeStatusEffects = new List<StatusEffect>();
    private Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    // Each frame every effect advances; those whose time ran out stop and leave.
    public void Update(float dt)
    {
        m_removeStatusEffects.Clear();
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_removeStatusEffects.Add(se);
        }
        foreach (StatusEffect se in m_removeStatusEffects)
        {
            se.Stop();
            m_statusEffects.Remove(se);
        }
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        if (nameHash == 0) return null;
        StatusEffect actual = GetStatusEffect(nameHash);
        if (actual != null)
        {
            if (resetTime) actual.ResetTime();
            return actual;
        }
        // This stub adds the effect locally even when this client does not own the character,
        // whereas the game routes the add to the owner by RPC.
        ObjectDB db = ObjectDB.instance;
        StatusEffect plantilla = db != null ? db.GetStatusEffect(nameHash) : null;
        return plantilla != null ? AddStatusEffect(plantilla, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect actual = GetStatusEffect(statusEffect.NameHash());
        if (actual != null)
        {
            if (resetTime) actual.ResetTime();
            return actual;
        }
        StatusEffect copia = statusEffect.Clone();
        m_statusEffects.Add(copia);
        copia.Setup(m_character);
        copia.SetLevel(itemLevel, skillLevel);
        return copia;
    }

    public void RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se != null) RemoveStatusEffect(se, quiet);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Contains(se)) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) RemoveStatusEffect(se, quiet);
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, character, dir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyJump(Vector3 baseJump, ref Vector3 jump)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyJump(baseJump, ref jump);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref modifiers);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyRaiseSkill(skill, ref multiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyEitrRegen(ref eitrMultiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyFallDamage(baseDamage, ref damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyTimedBlockBonus(ref float timedBlockBonus)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyTimedBlockBonus(ref timedBlockBonus);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStagger(float baseValue, ref float use)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyStagger(baseValue, ref use);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyRunStaminaDrain(baseDrain, ref drain, dir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySwimStaminaUsage(baseStaminaUse, ref staminaUse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySneakStaminaUsage(baseStaminaUse, ref staminaUse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyBlockStaminaUsage(baseStaminaUse, ref staminaUse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyDodgeStaminaUsage(baseStaminaUse, ref staminaUse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyHomeItemStaminaUsage(baseStaminaUse, ref staminaUse);
    }

    // The status effects change the speed the character moves at.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        ModifySpeed(speed, ref speed, m_character, dir);
    }
}
