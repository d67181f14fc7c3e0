using System;
using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Touki;
using PRIRONOR.Magia;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace PRIRONOR.Magia
{
    /// <summary>Probabilidad de aguantar un estado: crece con el touki y con el rango de magia
    /// más alto entre todas las escuelas, con el tope de la configuración.</summary>
    public static class ResistenciaEstado
    {
        /// <summary>
        /// A null player gives 0. Example: touki level 5 and best rank 4 give 5*0.04 + 4*0.05 =
        /// 0.4, which is then capped by ResistenciaEstadoMax.
        /// </summary>
        public static float De(Player p)
        {
            if (p == null) return 0f;
            int rango = 0;
            // Starting at 0 means a player with no ranks counts as rank 0, and a negative rank
            // never lowers the result.
            foreach (Escuela e in Enum.GetValues(typeof(Escuela))) rango = Mathf.Max(rango, Escuelas.Rank(p, e));
            return Mathf.Clamp(ToukiRules.Level(p) * 0.04f + rango * 0.05f, 0f, MTMagiaPlugin.ResistenciaEstadoMax.Value);
        }
    }

    /// <summary>Celeridad: un 10% más de velocidad.</summary>
    public class SE_Celeridad : MagicSE
    {
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Scales the speed already passed in, not baseSpeed, so it compounds with earlier
            // changes.
            speed = speed * 1.1f;
        }
    }

    /// <summary>Base de los aceites: extiende el golpe de melé con un elemento extra (30%).</summary>
    public abstract class SE_Aceite : MagicSE
    {
        protected abstract void Sumar(ref HitData.DamageTypes d, float extra);
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            if (hitData == null || hitData.m_ranged) return;
            // Ni arcos, ni ballestas, ni magia.
            if (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows || skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic) return;

            // Only physical damage feeds the bonus. 20 slash plus 10 pierce give 9 extra, and a
            // purely elemental hit adds nothing.
            float total = hitData.m_damage.m_blunt + hitData.m_damage.m_slash + hitData.m_damage.m_pierce;
            if (total > 0f) Sumar(ref hitData.m_damage, total * 0.3f);
        }
    }

    /// <summary>Aceite de fuego: suma daño de fuego.</summary>
    public class SE_AceiteFuego : SE_Aceite
    {
        protected override void Sumar(ref HitData.DamageTypes d, float e) { d.m_fire += e; }
    }
    /// <summary>Aceite de hielo: suma daño de hielo.</summary>
    public class SE_AceiteHielo : SE_Aceite
    {
        protected override void Sumar(ref HitData.DamageTypes d, float e) { d.m_frost += e; }
    }
    /// <summary>Aceite de veneno: suma daño de veneno.</summary>
    public class SE_AceiteVeneno : SE_Aceite
    {
        protected override void Sumar(ref HitData.DamageTypes d, float e) { d.m_poison += e; }
    }
    /// <summary>Aceite de espíritu: suma daño de espíritu.</summary>
    public class SE_AceiteEspiritu : SE_Aceite
    {
        protected override void Sumar(ref HitData.DamageTypes d, float e) { d.m_spirit += e; }
    }
}
