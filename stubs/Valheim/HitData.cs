// Stand-in for Valheim's HitData (assembly_valheim): the members the project calls or patches.
using System;
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public DamageTypes Clone() => this;

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        // Armour takes the physical and elemental part as the game does: full cut below half the damage, halved above.
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = GetTotalPhysicalDamage() + GetTotalElementalDamage();
            if (total <= 0f) return;
            float despues = ac < total / 2f ? total - ac : total * total / (ac * 4f);
            float factor = Mathf.Clamp01(despues / total);
            m_blunt *= factor; m_slash *= factor; m_pierce *= factor;
            m_fire *= factor; m_frost *= factor; m_lightning *= factor;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        // A status effect's modifiers go over the character's where they are stronger (Ignore stays; a resistance isn't undone by a weakness).
        public void Apply(System.Collections.Generic.List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (DamageModPair par in modifiers)
            {
                switch (par.m_type)
                {
                    case DamageType.Blunt: SiMejor(ref m_blunt, par.m_modifier); break;
                    case DamageType.Slash: SiMejor(ref m_slash, par.m_modifier); break;
                    case DamageType.Pierce: SiMejor(ref m_pierce, par.m_modifier); break;
                    case DamageType.Chop: SiMejor(ref m_chop, par.m_modifier); break;
                    case DamageType.Pickaxe: SiMejor(ref m_pickaxe, par.m_modifier); break;
                    case DamageType.Fire: SiMejor(ref m_fire, par.m_modifier); break;
                    case DamageType.Frost: SiMejor(ref m_frost, par.m_modifier); break;
                    case DamageType.Lightning: SiMejor(ref m_lightning, par.m_modifier); break;
                    case DamageType.Poison: SiMejor(ref m_poison, par.m_modifier); break;
                    case DamageType.Spirit: SiMejor(ref m_spirit, par.m_modifier); break;
                }
            }
        }

        private static void SiMejor(ref DamageModifier actual, DamageModifier nuevo)
        {
            if (actual == DamageModifier.Ignore) return;
            if (nuevo == DamageModifier.Immune) { actual = nuevo; return; }
            if (actual == DamageModifier.Immune) return;
            if (actual == DamageModifier.VeryResistant && nuevo == DamageModifier.Resistant) return;
            if (actual == DamageModifier.VeryWeak && nuevo == DamageModifier.Weak) return;
            if ((actual == DamageModifier.Resistant || actual == DamageModifier.VeryResistant) && (nuevo == DamageModifier.Weak || nuevo == DamageModifier.VeryWeak)) return;
            actual = nuevo;
        }

        internal static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public int m_statusEffectHash;
    public float m_skillRaiseAmount = 1f;

    // The single-player stand-in keeps the attacker itself (the game keeps its ZDOID and looks it up).
    private Character m_atacante;

    public HitData Clone() => (HitData)MemberwiseClone();

    public void SetAttacker(Character attacker) => m_atacante = attacker;

    public Character GetAttacker() => m_atacante != null ? m_atacante : null;

    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    // What a shield or weapon can stop: everything except chop and pickaxe work.
    public float GetTotalBlockableDamage() => m_damage.GetTotalDamage();

    // A block takes the stopped amount off every blockable type in proportion.
    public void BlockDamage(float damage)
    {
        float total = GetTotalBlockableDamage();
        if (total <= 0f) return;
        float factor = Mathf.Clamp01((total - damage) / total);
        m_damage.m_damage *= factor; m_damage.m_blunt *= factor; m_damage.m_slash *= factor; m_damage.m_pierce *= factor;
        m_damage.m_fire *= factor; m_damage.m_frost *= factor; m_damage.m_lightning *= factor;
        m_damage.m_poison *= factor; m_damage.m_spirit *= factor;
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
        m_pushForce *= multiplier;
    }

    public void ApplyArmor(float ac) => m_damage.ApplyArmor(ac);

    // Each damage type is scaled by its modifier; the strongest one that changed something is reported back.
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float antes = m_damage.GetTotalDamage();
        m_damage.m_blunt = Aplicar(m_damage.m_blunt, modifiers.m_blunt, ref significantModifier);
        m_damage.m_slash = Aplicar(m_damage.m_slash, modifiers.m_slash, ref significantModifier);
        m_damage.m_pierce = Aplicar(m_damage.m_pierce, modifiers.m_pierce, ref significantModifier);
        m_damage.m_chop = Aplicar(m_damage.m_chop, modifiers.m_chop, ref significantModifier);
        m_damage.m_pickaxe = Aplicar(m_damage.m_pickaxe, modifiers.m_pickaxe, ref significantModifier);
        m_damage.m_fire = Aplicar(m_damage.m_fire, modifiers.m_fire, ref significantModifier);
        m_damage.m_frost = Aplicar(m_damage.m_frost, modifiers.m_frost, ref significantModifier);
        m_damage.m_lightning = Aplicar(m_damage.m_lightning, modifiers.m_lightning, ref significantModifier);
        m_damage.m_poison = Aplicar(m_damage.m_poison, modifiers.m_poison, ref significantModifier);
        m_damage.m_spirit = Aplicar(m_damage.m_spirit, modifiers.m_spirit, ref significantModifier);
        if (antes <= 0f) significantModifier = DamageModifier.Normal;
    }

    private static float Aplicar(float valor, DamageModifier mod, ref DamageModifier significativo)
    {
        if (valor <= 0f || mod == DamageModifier.Normal) return valor;
        if (significativo == DamageModifier.Normal || mod == DamageModifier.Immune) significativo = mod;
        return valor * DamageModifiers.Factor(mod);
    }

}
