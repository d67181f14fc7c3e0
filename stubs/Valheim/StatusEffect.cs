// Stand-in for Valheim's StatusEffect (assembly_valheim): the members the project calls or overrides.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_cooldown;

    public Character m_character;
    protected float m_time;
    private int m_nameHash;

    // The game keys status effects by the stable hash of the asset name.
    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public StatusEffect Clone()
    {
        StatusEffect copia = Instantiate(this);
        copia.m_nameHash = NameHash();
        return copia;
    }

    /// <summary>
    /// Setup only stores the character in this stub; the game's StatusEffect.Setup also starts the
    /// effect's start visuals and sounds.
    /// </summary>
    public virtual void Setup(Character character) { m_character = character; }

    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    /// <summary>
    /// Stop does nothing in this stub, while the game's Stop also removes the started visuals and
    /// plays the stop effects.
    /// </summary>
    public virtual void Stop() { }

    public virtual void ResetTime() { m_time = 0f; }
    public float GetDuration() => m_time;
    public virtual string GetIconText() => m_ttl > 0f ? TextoTiempo(m_ttl - m_time) : "";
    public virtual string GetTooltipString() => m_tooltip;
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyTimedBlockBonus(ref float bonus) { }
    public virtual void ModifyStagger(float baseStagger, ref float stagger) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    private static string TextoTiempo(float time)
    {
        if (time <= 0f) return "";
        int segundos = Mathf.CeilToInt(time);
        int minutos = segundos / 60;
        return minutos > 0 ? minutos + "m" : segundos + "s";
    }
}
