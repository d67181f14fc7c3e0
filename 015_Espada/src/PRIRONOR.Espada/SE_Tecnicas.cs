/*
 * Defines three debuffs registered by SE_Tecnicas.Register under the same names. SE_Desgarrado
 * deals slash damage to its bearer about once a second and raises all damage the bearer takes.
 * SE_Desorientado lowers the bearer's speed and outgoing damage. SE_Concusion lowers speed and
 * raises stagger taken.
 */
using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Sangrado: daño cortante cada segundo y +20% a todo el daño recibido.
    /// </summary>
    public class SE_Desgarrado : StatusEffect, IDanoPorTick
    {
        public const string Name = "MT_Desgarrado";
        public static readonly int Hash = Name.GetStableHashCode();
        /// <summary>
        /// Damage per tick, settable through IDanoPorTick; it defaults to 5.
        /// </summary>
        public float DanoTick { get; set; } = 5f;

        float _tickTimer;

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Ticking stops while the bearer is missing or dead.
            if (m_character == null || m_character.IsDead())
                return;

            _tickTimer += dt;
            if (_tickTimer >= 1f)
            {
                // The timer resets to 0 instead of keeping the overshoot, so ticks land on frames.
                // With 0.3-second frames, damage comes every 1.2 seconds.
                _tickTimer = 0f;
                // The hit carries only slash damage, the bearer's centre point and an upward
                // direction.
                var hit = new HitData
                {
                    m_damage = new HitData.DamageTypes { m_slash = DanoTick },
                    m_point = m_character.GetCenterPoint(),
                    m_dir = Vector3.up,
                };
                m_character.Damage(hit);
            }
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            // Every damage type of each incoming hit is scaled by 1.2.
            hit.m_damage.Modify(1.20f);
        }
    }

    /// <summary>
    /// -30% velocidad y -30% daño de ataque.
    /// </summary>
    public class SE_Desorientado : StatusEffect
    {
        public const string Name = "MT_Desorientado";
        public static readonly int Hash = Name.GetStableHashCode();

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed *= 0.70f;
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            // All outgoing damage types are scaled by 0.7.
            hitData.m_damage.Modify(0.70f);
        }
    }

    /// <summary>-35% velocidad y +60% de tambaleo recibido.</summary>
    public class SE_Concusion : StatusEffect
    {
        public const string Name = "MT_Concusion";
        public static readonly int Hash = Name.GetStableHashCode();

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed *= 0.65f;
        }

        public override void ModifyStagger(float baseStagger, ref float stagger)
        {
            // Stagger received is multiplied by 1.6, and speed is multiplied by 0.65.
            stagger *= 1.6f;
        }
    }
}
