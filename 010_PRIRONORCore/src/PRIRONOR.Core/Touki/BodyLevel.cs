using System;
using System.Linq;
using UnityEngine;

namespace PRIRONOR.Core.Touki
{
    /// <summary>
    /// Live level of the BODY: weighted average of skill groups. Combat is 60%
    /// best melee weapon / 40% blocking, movement uniform, dexterity uniform,
    /// labor = average of the 2 highest. Total 0-100.
    /// </summary>
    public static class BodyLevel
    {
        /// <summary>Melee weapon skills for combat; ranged weapons (Bows, Crossbows)
        /// count toward dexterity, work skills toward labor.</summary>
        public static readonly Skills.SkillType[] MeleeWeapons =
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs,
            Skills.SkillType.Axes, Skills.SkillType.Spears, Skills.SkillType.Polearms,
            Skills.SkillType.Unarmed
        };
        public static readonly Skills.SkillType[] RangedWeapons = { Skills.SkillType.Bows, Skills.SkillType.Crossbows };
        public static readonly Skills.SkillType[] Work = { Skills.SkillType.WoodCutting, Skills.SkillType.Pickaxes, Skills.SkillType.Fishing };

        /// <summary>Skills that contribute to the BODY level (combat + movement +
        /// dexterity + labor + blocking).</summary>
        public static readonly Skills.SkillType[] Physical = MeleeWeapons.Concat(RangedWeapons).Concat(Work)
            .Concat(new[] { Skills.SkillType.Run, Skills.SkillType.Jump, Skills.SkillType.Swim, Skills.SkillType.Sneak, Skills.SkillType.Blocking })
            .ToArray();

        /// <summary>
        /// Physical also decides which skill gains feed Toki mastery in DominioPorEsfuerzoPatch.
        /// </summary>
        public static bool IsPhysical(Skills.SkillType skill) => Array.IndexOf(Physical, skill) >= 0;

        public struct Breakdown
        {
            public float Combat, Movement, Dexterity, Labor, Total;
        }

        // The result is cached for a frame.
        private static Player _para;
        private static int _frame;
        private static Breakdown _ultimo;

        public static Breakdown Compute(Player player)
        {
            // The +1 keeps the zero-initialised cache (frame 0, null player) from ever matching,
            // so the first call always computes.
            int frame = Time.frameCount + 1;
            // One result per player per frame. A change to the config weights shows up on the next
            // frame.
            if (player == _para && frame == _frame) return _ultimo;
            _para = player;
            _frame = frame;

            float arma = 0f;
            foreach (var s in MeleeWeapons) arma = Mathf.Max(arma, player.GetSkillLevel(s));
            float afin = 0f;
            foreach (var s in RangedWeapons) afin = Mathf.Max(afin, player.GetSkillLevel(s));

            // Keeps the two highest work levels. Equal values fill the second slot, so 50, 50, 10
            // gives Labor 50.
            float labor1 = 0f, labor2 = 0f;
            foreach (var s in Work)
            {
                float l = player.GetSkillLevel(s);
                if (l > labor1) { labor2 = labor1; labor1 = l; }
                else if (l > labor2) labor2 = l;
            }

            // For example, best melee 50 and Blocking 25 give Combat 30 + 10 = 40.
            var b = new Breakdown
            {
                Combat = 0.6f * arma + 0.4f * player.GetSkillLevel(Skills.SkillType.Blocking),
                Movement = (player.GetSkillLevel(Skills.SkillType.Run) + player.GetSkillLevel(Skills.SkillType.Jump)
                    + player.GetSkillLevel(Skills.SkillType.Swim)) / 3f,
                Dexterity = (afin + player.GetSkillLevel(Skills.SkillType.Sneak)) / 2f,
                Labor = (labor1 + labor2) / 2f
            };
            // The clamp keeps Total within 0-100 whatever the configured weights add up to.
            b.Total = Mathf.Clamp(CoreConfig.PesoCombate.Value * b.Combat + CoreConfig.PesoMovimiento.Value * b.Movement
                + CoreConfig.PesoDestreza.Value * b.Dexterity + CoreConfig.PesoTrabajo.Value * b.Labor, 0f, 100f);
            return _ultimo = b;
        }
    }
}
