using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // PRIRONOR.Magia · Efectos de estado de la magia — todos sobreescritura propia de StatusEffect.
    // Cada uno lleva su Value = fuerza del hechizo.
    public abstract class MagicSE : StatusEffect
    {
        public float Value;

        public static void Register<T>(string name, string display, string tooltip, float ttl, Sprite icon = null) where T : MagicSE
        {
            var se = ScriptableObject.CreateInstance<T>();
            se.name = name;
            se.m_name = display;
            se.m_tooltip = tooltip;
            se.m_ttl = ttl;
            se.m_icon = icon;
            // The effect is built in code, so Jotunn is told not to fix up mock references.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
        }

        // La fuerza del conjuro llega como nivel de habilidad.
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // The caster passes the spell strength as skillLevel. It becomes Value for every
            // subclass.
            Value = skillLevel;
        }
    }

    // Escudo mágico: absorbe hasta Value de daño; cuando se gasta todo, el estado se agota.
    public class SE_EscudoMagico : MagicSE
    {
        public float Absorb(float damage)
        {
            var absorbed = Mathf.Min(Value, damage);
            Value -= absorbed;
            // Pushing m_time past m_ttl makes the effect count as run out. The 0.01 margin keeps a
            // float leftover from holding the shield alive. Example: Value 30 and damage 45
            // absorbs 30, ends the shield and returns 30, so the caller must still apply the other
            // 15.
            if (Value <= 0.01f) { m_time = m_ttl + 1f; /* agotado */ }
            return absorbed;
        }

        /// <summary>
        /// Rounding up shows a remaining 0.3 as 1, so a live shield never reads 0.
        /// </summary>
        public override string GetIconText() => Mathf.CeilToInt(Value).ToString(); // el blindado que le queda
    }

    // Lentitud: velocidad = 1 - Value.
    public class SE_Lento : MagicSE  // debuff
    {
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Clamp01 keeps the factor between 0 and 1. Value 0.3 gives 70 % speed, a Value of 1
            // or more stops the target, and a negative Value never speeds it up.
            speed = speed * Mathf.Clamp01(1f - Value);
        }
    }

    // Parálisis: incapacidad total. El nivel fija los segundos; en jugadores, como mucho 6 s
    // reducidos por su resistencia a estados.
    public class SE_Paralisis : MagicSE
    {
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // A level of zero or below keeps the ttl given at registration.
            if (skillLevel > 0f) m_ttl = skillLevel; // los segundos llegan como nivel
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            var player = character as Player;
            if (player != null)
            {
                if (m_ttl <= 0f) m_ttl = 2f; // al menos 2 s
                // The 2 s default is set before the 6 s cap and the resistance cut. Example: 10 s
                // with resistance 0.25 gives 6 × 0.75 = 4.5 s.
                m_ttl = Mathf.Min(m_ttl, 6f) * (1f - ResistenciaEstado.De(player));
            }
            // If resistance leaves no time, the sparks still play for 2 s.
            Vfx.Electric(character, m_ttl > 0f ? m_ttl : 2f); // chispas mientras dura
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed = 0f;
        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump) => jump = Vector3.zero;
    }

    // Recitando: mientras dura el canal, la mitad de andar.
    public class SE_Recitando : MagicSE
    {
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed *= 0.5f;
        }
    }

    // Aligerar: +100 de carga máxima, +25 % salto y sin daño de caída.
    public class SE_Aligerar : MagicSE  // buff reactivo
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            Vfx.Gravity(character, m_ttl, 0.65f); // un velo ligero mientras el cuerpo está ligero
        }

        public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += 100f;
        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump) => jump *= 1.25f;
        public override void ModifyFallDamage(float baseDamage, ref float damage) => damage = 0f;
    }

    // Paso del viento: +40 % de velocidad. Mientras dura no da daño de caída.
    public class SE_PasoViento : MagicSE
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            Vfx.WindFeet(character, m_ttl); // remolinos a los pies, mientras dura
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed *= 1.4f;
        public override void ModifyFallDamage(float baseDamage, ref float damage) => damage = 0f;
    }

    // Impulso de carrera: +40 % de velocidad y de salto, soltando hojillas.
    public class SE_ImpulsoCarrera : MagicSE  // buff
    {
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed *= 1.4f;
        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump) => jump *= 1.4f;

        float _hojas;
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Mientras dura va soltando hojillas.
            if (m_character == null || (_hojas -= dt) > 0f) return;
            _hojas = 0.2f;
            Vfx.Leaves(m_character.transform.position + Vector3.up * 0.15f, Vector3.up, 1.2f, 3);
        }
    }

    // Impulso del viento: desde que salta hasta que toca el suelo, sin daño de caída y con
    // una estela de hojillas.
    public class SE_ImpulsoViento : MagicSE  // buff
    {
        public override void ModifyFallDamage(float baseDamage, ref float damage) => damage = 0f;

        bool _landed;
        float _hojas;
        protected virtual bool Hojas => true;   // ImpulsoViento: hojillas; CaidaTierra, no.
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Mientras el viento te sube, un hilo de hojillas por la estela.
            if (Hojas && !_landed && m_character != null)
            {
                // The timer starts at 0, so the first leaves appear at once and then every 0.08 s.
                // They trail opposite the motion, or go up when speed is under about 0.32.
                if ((_hojas -= dt) <= 0f)
                {
                    _hojas = 0.08f;
                    var v = m_character.GetVelocity();
                    Vfx.Leaves(m_character.transform.position + Vector3.up * 0.6f, v.sqrMagnitude > 0.1f ? -v.normalized : Vector3.up, 2f, 6);
                }
            }
            // Al tocar suelo, agua o un asiento, el estado termina poco después.
            if (!_landed && m_time > 0.35f && m_character != null &&
                (m_character.IsOnGround() || m_character.IsSwimming() || m_character.IsAttached()))
            {
                _landed = true;
                // The effect ends 0.15 s after touching down, whatever ttl it had.
                m_ttl = m_time + 0.15f; // el velo se despide donde tocó el suelo
            }
        }
    }

    // Caída: igual que el impulso del viento sin sus hojillas.
    public class SE_CaidaTierra : SE_ImpulsoViento
    {
        /// <summary>
        /// Keeps the landing logic of SE_ImpulsoViento and only turns off the leaf trail.
        /// </summary>
        protected override bool Hojas => false;
    }

    // Resistencia al veneno y al fuego.
    public class SE_Resistencia : MagicSE
    {
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            modifiers.Apply(new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant }
            });
        }
    }

    // Inmunidad total al veneno y al fuego.
    public class SE_Inmunidad : MagicSE
    {
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            modifiers.Apply(new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Immune },
                new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Immune }
            });
        }
    }

    // Templanza: inmunidad al daño de frío.
    public class SE_Templanza : MagicSE
    {
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            modifiers.Apply(new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Immune }
            });
        }
    }

    // Corroído: débil al daño contundente, cortante y perforante.
    public class SE_Corroido : MagicSE
    {
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            modifiers.Apply(new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = HitData.DamageModifier.Weak },
                new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = HitData.DamageModifier.Weak },
                new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.Weak },
            });
        }
    }

    // Regeneración: cura Value por segundo mientras dura.
    public class SE_Regeneracion : MagicSE  // buff
    {
        float _tick;
        public override void Setup(Character character)
        {
            base.Setup(character);
            Vfx.Heal(character, Vfx.Verde, false, m_ttl, true);
        }
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _tick += dt;
            if (_tick >= 1f)
            {
                // Subtracting 1 instead of zeroing keeps the fraction: a total of 1.03 carries
                // 0.03 into the next second. At most one heal happens per update. Only the owner
                // heals, so each client does not add its own heal.
                _tick -= 1f;
                if (m_character != null && m_character.IsOwner()) m_character.Heal(Value); // solo el dueño cura
            }
        }
    }

    public class SE_PactoSangre : MagicSE {}

    public class SE_SenorSangre : MagicSE {}

    public class SE_BarreraFlechas : MagicSE {}

    public class SE_Reflectante : MagicSE {}

    public class SE_ReduccionDano : MagicSE {}

    public class SE_FortalezaDivina : MagicSE {}

    public class SE_Renacer : MagicSE {}

    // Vigor: poder extra de los conjuros.
    public class SE_Vigor : MagicSE
    {
        // Porcentaje y segundos que quedan, sobre el icono.
        public override string GetIconText() =>
            "+" + Value.ToString("0") + "%\n" + Mathf.Max(0f, m_ttl - m_time).ToString("0") + "s";
    }

    // Piel de piedra: dura mientras la piel esté activa.
    public class SE_PielPiedra : MagicSE
    {
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // The effect ends as soon as the stone skin is no longer active, even with time left.
            if (!PielPiedra.De(m_character).Activa) { m_time = m_ttl + 1f; /* se borra solo */ }
        }

        // Las dos cifras que se leen de un vistazo: aguante que queda y tiempo restante.
        public override string GetIconText()
        {
            var s = PielPiedra.De(m_character);
            var segundos = Mathf.CeilToInt(Mathf.Max(0f, s.Hasta - Time.time));
            // 125 s shows as "2:05" and 45 s as "45s". Both figures round up and never go below 0.
            return Mathf.CeilToInt(Mathf.Max(0f, s.Vida)) + "\n" + (segundos >= 60 ? (segundos / 60) + ":" + (segundos % 60).ToString("00") : segundos + "s");
        }
    }

    public class SE_EspirituGuia : MagicSE {}
}
