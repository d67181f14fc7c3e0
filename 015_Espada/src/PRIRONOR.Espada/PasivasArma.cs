using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using UnityEngine;
using SkillType = Skills.SkillType;

namespace PRIRONOR.Espada
{
    // --- PasivasArma.cs ---
    // Pasivas de maestría por familia de arma: Contracorte (rango 4) y
    // Utilidad (rango 5), y las líneas del diario de cada rango.

    public static class PasivasArma
    {
        // Contracorte (rango 4): fracción de daño extra por rango.
        public static float Contra(SkillType s)
        {
            switch (s)
            {
                case SkillType.Axes:         return 0.03f;
                case SkillType.Knives:       return 0.03f;
                case SkillType.Clubs:        return 0.03f;
                case SkillType.Spears:       return 0.03f;
                case SkillType.Polearms:     return 0.03f;
                case SkillType.Bows:         return 0.04f;
                default:                     return 0f;
            }
        }

        // Utilidad de rango 5: fracción por rango.
        public static float Utilidad(SkillType s)
        {
            switch (s)
            {
                case SkillType.Axes:         return 0.05f;
                case SkillType.Knives:       return 0.02f;
                case SkillType.Clubs:        return 0.02f;
                case SkillType.Spears:       return 0.02f;
                case SkillType.Polearms:     return 0.03f;
                case SkillType.Bows:         return 0.03f;
                default:                     return 0f;
            }
        }

        // Rango de maestría de la familia: el arco lleva el suyo propio.

        internal static int Rango(Player p, SkillType s)
        {
            // Bows take their rank from ArtesArco. Any other skill that is not a weapon family
            // ranks 0.
            if (s == SkillType.Bows) return ArtesArco.Rank(p);
            return ArtesArma.EsFamilia(s) ? ArtesArma.Rank(p, s) : 0;
        }

        // Objetivo grande: radio o altura por encima del umbral.

        internal static bool Gigante(Character c) =>
            c.GetRadius() >= 0.9f || c.GetHeight() >= 3.2f;

        // Cuándo vale el Contracorte, por familia: lanza y arco contra lo
        // que vuela; maza contra no muertos o contra lo que resiste o es
        // inmune al corte; hacha contra quien bloquea o lleva escudo;
        // cuchillo contra lo que no te tiene por objetivo; asta contra lo
        // grande.

        internal static bool ContraVale(Player p, SkillType s, Character c)
        {
            switch (s)
            {
                case SkillType.Bows:
                case SkillType.Spears:
                    return c.IsFlying();
                case SkillType.Clubs:
                    // Undead count whatever their slash modifier is.
                    if (c.GetFaction() == Character.Faction.Undead) return true;
                    var sl = c.GetDamageModifiers().m_slash;
                    return sl == HitData.DamageModifier.Resistant || sl == HitData.DamageModifier.VeryResistant ||
                        sl == HitData.DamageModifier.Immune;
                case SkillType.Axes:
                    // Only a Humanoid can block or hold a shield in its left hand.
                    if (!(c is Humanoid hm)) return false;
                    if (hm.IsBlocking()) return true;
                    var izq = Campos.ManoIzquierda(hm);
                    return izq != null && izq.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
                case SkillType.Knives:
                    var b = c.GetBaseAI();
                    // Players never count. A creature with no target also counts, because its
                    // target is not the player.
                    return b != null && !(c is Player) && b.GetTargetCreature() != p;
                case SkillType.Polearms:
                    return Gigante(c);
                default:
                    return false;
            }
        }

        // Líneas del diario, una por rango: mejora de stat, reflejo, rasgo,
        // contracorte y utilidad; bloqueadas hasta alcanzar su rango.

        internal static void Diario(PRIRONOR.Core.Diario.DiarioEscritor e, SkillType s, int rango)
        {
            // The lowercase enum name builds the per-family keys, for example "arma_stat_axes".
            string id = s.ToString().ToLowerInvariant();
            Linea(e, "arma_stat", "arma_stat_" + id, 1, rango, EstadisticasArma.Factor(s, rango));
            Linea(e, "arma_reflex", "arma_reflex_" + id, 2, rango, ReflejosArma.Reflejo(s) * rango);
            Linea(e, "arma_trait", "arma_trait_" + id, 3, rango, ReflejosArma.Rasgo(s) * rango);
            Linea(e, "arma_counter", "arma_counter_" + id, 4, rango, Contra(s) * rango);
            Linea(e, "arma_utility", "arma_utility_" + id, 5, rango, Utilidad(s) * rango);
        }

        private static void Linea(PRIRONOR.Core.Diario.DiarioEscritor e, string etiqueta, string texto, int desde, int rango, float valor)
        {
            // The fraction is shown as a percent, so 0.03 at rank 4 prints 12. A locked line names
            // the rank it needs, so RankNames must reach index 5.
            if (rango >= desde) e.Dato(Tr.Get(etiqueta), Tr.Get(texto, valor * 100f));
            else e.Dato(Tr.Get(etiqueta), Tr.Get("arma_locked",
                Estilos.RankNames[desde]), PRIRONOR.Core.Diario.DiarioEscritor.TintaSuave);
        }
    }

    // --- PasivasArmaPatch ---
    // Daño extra en los golpes propios: Contracorte desde el rango 4 si
    // vale para la familia, y Utilidad de rango 5 para lanza a distancia y
    // para arco contra animales.

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class PasivasArmaPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            Player p = Player.m_localPlayer;
            if (p == null || hit == null || __instance == null) return;
            // Only the local player's own hits on targets that count as hostile get the bonus.
            if (hit.GetAttacker() != p || !Maestria.Hostile(p, __instance)) return;

            SkillType s = hit.m_skill;
            int rk = PasivasArma.Rango(p, s);
            // Both passives start at rank 4. Skills outside the families rank 0 here, so they stop
            // at this line.
            if (rk < 4) return;

            float fx = 1f;
            if (PasivasArma.ContraVale(p, s, __instance))
                fx += PasivasArma.Contra(s) * rk;           // contracorte: rango 4

            // Bonuses add up rather than multiply. A rank 5 bow hitting a flying animal gets 1 +
            // 0.04·5 + 0.03·5 = 1.35.
            if (rk >= 5)
            {
                if (s == SkillType.Spears && hit.m_ranged)
                    fx += PasivasArma.Utilidad(s) * rk;
                else if (s == SkillType.Bows && __instance.GetFaction() == Character.Faction.AnimalsVeg)
                    fx += PasivasArma.Utilidad(s) * rk;
            }

            // Damage is only touched when a bonus applied. Modify scales every damage type of the
            // hit by the one summed factor.
            if (fx > 1f) hit.m_damage.Modify(fx);
        }
    }

    // --- Utilidad de maza y cuchillo: menos aguante por ataque ---

    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    public static class EstaminaArmaPatch
    {
        private static void Postfix(ref float __result, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            Player p = Player.m_localPlayer;
            // A cost of zero or less is left as it is.
            if (p == null || ___m_character != p || ___m_weapon == null || __result <= 0f) return;

            SkillType s = ___m_weapon.m_shared.m_skillType;
            if (s != SkillType.Clubs && s != SkillType.Knives) return;

            if (ArtesArma.Rank(p, s) >= 5)
                __result *= 1f - PasivasArma.Utilidad(s) * ArtesArma.Rank(p, s);
        }
    }

    // --- Utilidad del hacha: más daño de tala a árboles y troncos ---

    [HarmonyPatch]
    public static class LenadorPatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // One prefix serves both methods because it reads only the HitData argument.
            yield return AccessTools.Method(typeof(TreeBase), "Damage");
            yield return AccessTools.Method(typeof(TreeLog), "Damage");
        }

        private static void Prefix(HitData hit)
        {
            Player p = Player.m_localPlayer;
            if (p == null || hit == null || hit.GetAttacker() != p || hit.m_skill != SkillType.Axes) return;
            int r = ArtesArma.Rank(p, SkillType.Axes);
            if (r >= 5)
                hit.m_damage.m_chop *= 1f + PasivasArma.Utilidad(SkillType.Axes) * r;
        }
    }
}
