/*
 * Reacts to the local player's swings and runs two sword-thrust helpers that share the
 * EstocadaViento technique. The Harmony postfix fires when an attack's trail starts, reads the
 * private attacker field by reflection and drops any swing not made by the local player. For those
 * swings it runs the sword passives and, with a sword, shows a Espada style burst. EstocadaEco
 * rolls a chance to replay the thrust as delayed echoes, while EstocadaPostura fires it once from
 * a stance. Each helper keeps its own static ready time.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Espada
{
    [HarmonyPatch(typeof(Attack), "OnTrailStart")]
    public static class CorteVisualPatch
    {
        /// <summary>
        /// Resolved once through AccessTools, because Attack keeps its attacker in a private field.
        /// </summary>
        private static readonly FieldInfo CharacterField = AccessTools.Field(typeof(Attack), "m_character");

        private static void Postfix(Attack __instance)
        {
            Player p = Player.m_localPlayer;
            // Attacks by other characters also reach this postfix, so anything not owned by the
            // local player is dropped here.
            if (p == null || CharacterField.GetValue(__instance) as Character != p)
            {
                return;
            }
            // Passives run for every local swing before the weapon check, so they see attacks with
            // any weapon.
            PasivasEspada.AlAtacar(p);
            if (p.GetCurrentWeapon()?.m_shared.m_skillType != Skills.SkillType.Swords)
            {
                return;
            }
            Estilo s = Estilo.Espada;
            int rank = Estilos.Rank(p, s);
            // The burst is placed one unit in front of the player's center point.
            EstiloVfx.Burst(p, s, p.GetCenterPoint() + p.transform.forward);
        }
    }

    public static class EstocadaEco
    {
        /// <summary>
        /// Time before which no new echo roll is allowed; it is static, so one cooldown covers
        /// every caller.
        /// </summary>
        private static float _listo;

        public static void Intentar(Player p, int rank)
        {
            if (p == null || Time.time < _listo)
            {
                return;
            }
            // The chance grows with style rank and sword skill and is capped at 75%. For example,
            // rank 3 with a skill factor of 0.5 gives 0.25 + 0.15 + 0.125 = 0.525.
            float probabilidad = Mathf.Min(0.75f, 0.25f + 0.05f * rank
                + 0.25f * p.GetSkillFactor(Skills.SkillType.Swords));
            if (Random.value > probabilidad)
            {
                return;
            }
            // The one-second cooldown is set only after a successful roll, so failed rolls can be
            // retried right away.
            _listo = Time.time + 1f;
            // Ranks 0–2 give one echo, ranks 3–5 give two, and rank 6 gives three.
            int ecos = Mathf.Min(3, 1 + rank / 3);
            p.StartCoroutine(Soltar(p, ecos));
        }

        /// <summary>
        /// Runs as a coroutine on the player. The first echo comes after 0.05 s and each later one
        /// 0.12 s after the one before.
        /// </summary>
        private static System.Collections.IEnumerator Soltar(Player p, int ecos)
        {
            DefTecnica d = Tecnicas.Def(Tecnica.EstocadaViento);
            for (int i = 0; i < ecos; i++)
            {
                yield return new WaitForSeconds(i == 0 ? 0.05f : 0.12f);
                // Re-checked after every wait because the player may die, be destroyed or stop
                // being the local player between echoes.
                if (p == null || p.IsDead() || p != Player.m_localPlayer)
                {
                    yield break;
                }
                d.Ejecutar(p, PRIRONOR.Core.Touki.Manto.Active, 0.35f, eco: true);
            }
        }
    }

    public static class EstocadaPostura
    {
        private static float _listo;

        public static bool Intentar(Player p)
        {
            if (p == null || Time.time < _listo)
            {
                return false;
            }
            // A technique used less than 0.7 s ago still counts as handled, but nothing is fired
            // and no cooldown is spent.
            if (Time.time - Tecnicas.UltimoUso < 0.7f)
            {
                return true;
            }
            DefTecnica d = Tecnicas.Def(Tecnica.EstocadaViento);
            if (d == null || !Tecnicas.ArmaValida(p, d) || !PasivasEspada.Lista(Tecnica.EstocadaViento))
            {
                return false;
            }
            // The 0.4 s lockout is set before the technique is spent and fired, so a repeat call
            // in that window returns false.
            _listo = Time.time + 0.4f;
            PasivasEspada.Gastar(Tecnica.EstocadaViento);
            d.Ejecutar(p, PRIRONOR.Core.Touki.Manto.Active, 0.5f, eco: true);
            return true;
        }
    }
}
