/*
 * Keeps per-style practice XP in the player's custom data and turns it into ranks, attack-speed
 * and sword-reach bonuses; MaestriaRules holds the formulas. Award writes the XP string, Train
 * adds a per-style cooldown before calling it, and Reset clears that cooldown and related combat
 * state only when the player object changes. AlcanceEspadaPatch runs before each Attack.Start and
 * adds the Sword-style reach bonus to the local player's sword attacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>Rangos de maestría de los estilos y alcance de la espada.</summary>
    [HarmonyPatch(typeof(Attack), "Start")]
    public static class AlcanceEspadaPatch
    {
        /// <summary>Alcance base de cada ataque, para que el bonus no se acumule entre arranques.</summary>
        private static readonly ConditionalWeakTable<Attack, BaseRange> Ranges = new ConditionalWeakTable<Attack, BaseRange>();

        private sealed class BaseRange
        {
            public float Value;
        }

        private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
        {
            // The first time an Attack object is seen, its current range is stored. Every later
            // start resets to that stored value before adding, so the bonus applies once instead
            // of growing by, say, 0.06 on each swing.
            BaseRange baseRange = Ranges.GetValue(__instance, a => new BaseRange { Value = a.m_attackRange });
            __instance.m_attackRange = baseRange.Value;
            // The range reset above runs for every character, but only the local player gets the
            // bonus.
            if (character != Player.m_localPlayer) return;
            Player p = character as Player;
            if (p != null && weapon != null && weapon.m_shared.m_skillType == Skills.SkillType.Swords)
                __instance.m_attackRange += Maestria.Reach(p);
        }
    }
    public static class Maestria
    {
        private static Player _owner;
        private static readonly Dictionary<Estilo, float> UltimaPractica = new Dictionary<Estilo, float>();

        public static readonly int DescansadoHash = "Rested".GetStableHashCode();

        public static void Reset(Player p)
        {
            // A no-op for the same player, which lets Train call it on every use and clear state
            // only after a player switch.
            if (_owner == p) return;
            _owner = p;
            UltimaPractica.Clear();
            EvasionReadyAt = 0f;
            UltimaEvasion = -999f;
            CombatState.Reset();
            EntrenamientoEspada.Reset();
        }

        public static int XP(Player p, Estilo e)
        {
            string raw;
            int v;
            // Missing, unparsable or negative stored values all read as 0.
            return p.m_customData.TryGetValue("MT.Espada.XP." + e, out raw) && int.TryParse(raw, out v) ? Math.Max(0, v) : 0;
        }

        /// <summary>Umbrales de XP de cada rango.</summary>
        public static readonly int[] Umbrales = MaestriaRules.Umbrales;

        public static int Rank(Player p, Estilo e) { return MaestriaRules.Rank(XP(p, e)); }

        /// <summary>Un arma cuerpo a cuerpo en la mano, no los puños.</summary>
        public static bool Armed(Player p)
        {
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            return weapon != null && Array.IndexOf(PRIRONOR.Core.Touki.BodyLevel.MeleeWeapons, weapon.m_shared.m_skillType) >= 0 &&
                   weapon.m_shared.m_skillType != Skills.SkillType.Unarmed;
        }

        public static bool Hostile(Player p, Character c)
        {
            return c != null && c != p && !c.IsDead() && !c.IsPlayer() && !c.IsTamed() && BaseAI.IsEnemy(p, c);
        }

        public static float UltimaEvasion = -999f;
        public static float EvasionReadyAt;

        public static void Train(Player p, Estilo e, int amount)
        {
            Reset(p);
            float last;
            // Practice in the same style within 0.65 s of the last counted one gives nothing.
            // Water and North receive double the base amount.
            if (UltimaPractica.TryGetValue(e, out last) && Time.time - last < 0.65f) return;
            UltimaPractica[e] = Time.time;
            Award(p, e, e == Estilo.Espada ? amount : amount * 2);
        }

        /// <summary>Suma XP al estilo y devuelve la ganancia efectiva.</summary>
        public static int Award(Player p, Estilo e, int amount)
        {
            if (amount <= 0) return 0;
            string key = "MT.Espada.XP." + e;
            int old = XP(p, e);
            // Each award is at least 1 and at most 100 after multipliers; amount 4 with both
            // multipliers at 1 gives 4, and amount 0 returned 0 before this point.
            int gained = Mathf.Clamp(Mathf.RoundToInt(amount * MTEspadaPlugin.Experiencia.Value * Ritmo.Crecimiento(p)), 1, 100);
            // XP stops at the God threshold, so at 159998 a gain of 4 stores 160000 and the method
            // returns 2.
            int value = Math.Min(Umbrales[6], old + gained);
            p.m_customData[key] = value.ToString(CultureInfo.InvariantCulture);
            return Math.Max(0, value - old);
        }

        public static float Speed(int rank) { return MaestriaRules.Speed(rank); }
        public static float Reach(Player p)
        {
            // Rank 6 adds 0.36 to the attack range, or 0.72 with the mantle active.
            return MaestriaRules.Reach(Estilos.Rank(p, Estilo.Espada), Manto.Active);
        }
    }
}
