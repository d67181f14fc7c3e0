/*
 * Accumulates a local player's daily effort points in the player's custom data. It keeps three
 * kinds of value: a day total, a total per source, and a small pending share for Aguante. Sumar is
 * the single entry point: it scales raw points by combat or danger, sleepless nights, food, the
 * configured training speed and Ritmo.Crecimiento, then writes all three values. Tick feeds the
 * passive sources from load and cold or wet, using its elapsed dt. The Harmony prefix on
 * Character.Damage feeds hits taken and stamps the combat time that Multiplicador reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Touki
{
    /// Esfuerzo del día (Fase A.4). Moler, talar, remar; la carga y el frío; los golpes
    /// que molestan de verdad. Crecer necesita comida: en ayunas cuenta mucho menos.
    public static class Esfuerzo
    {
        public enum Fuente { Estamina, Movimiento, Carga, Clima, Golpes }
        public static readonly Fuente[] Fuentes =
            { Fuente.Estamina, Fuente.Movimiento, Fuente.Carga, Fuente.Clima, Fuente.Golpes };

        private const string Key = "PRIRONOR.Core.Esfuerzo.Hoy";
        /// <summary>
        /// Per-source keys append the enum name, for example SrcKey + "Carga"; Reiniciar and
        /// Principal reach only the sources listed in Fuentes.
        /// </summary>
        private const string SrcKey = "PRIRONOR.Core.Esfuerzo.Src.";
        private const string AguanteKey = "PRIRONOR.Core.Esfuerzo.Aguante";

        /// <summary>
        /// Starting at -999 keeps EnCombate false at startup, since Time.time minus -999 already
        /// exceeds 8 seconds.
        /// </summary>
        public static float UltimoCombate = -999f;
        /// <summary>
        /// Same start value, so the 180-second throttle never blocks the first hunger warning.
        /// </summary>
        private static float _ultimoAviso = -999f;

        public static bool EnCombate => Time.time - UltimoCombate < 8f;

        /// <summary>
        /// Returns 0 for a null player, a missing key or unparseable text, so sums start from zero.
        /// </summary>
        private static float Read(Player p, string key)
        {
            if (p != null && p.m_customData.TryGetValue(key, out var raw) &&
                float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return v;
            return 0f;
        }

        /// <summary>
        /// Stored with at most two decimals in invariant culture, matching the parse in Read on any
        /// locale.
        /// </summary>
        private static void Write(Player p, string key, float value) =>
            p.m_customData[key] = value.ToString("0.##", CultureInfo.InvariantCulture);

        public static float Hoy(Player p) => Read(p, Key);
        public static float DeFuente(Player p, Fuente f) => Read(p, SrcKey + f);
        public static float AguantePendiente(Player p) => Read(p, AguanteKey);

        /// Multiplicador total: combate/peligro, cansado, bien alimentado.
        public static float Multiplicador(Player p)
        {
            float m = 1f;
            // In combat, health under 30% switches to the danger multiplier instead of the combat
            // one.
            if (EnCombate) m = p.GetHealthPercentage() < 0.3f
                ? CoreConfig.MultPeligro.Value : CoreConfig.MultCombate.Value;
            // Fed, rested and out of combat gives 1 × 1 × 1 = 1; with no food it drops to 0.15,
            // and two missed nights alone give 0.6.
            return m * PhysicalTrainingRules.TiredEffortMult(DescansoNocturno.NochesSinDormir(p))
                * PhysicalTrainingRules.FoodMult(p.GetFoods().Count);
        }

        public static void Sumar(Player p, float puntos, Fuente fuente)
        {
            // Only the local player accumulates; non-positive, NaN or infinite points are dropped
            // so the stored values stay finite.
            if (p == null || p != Player.m_localPlayer || puntos <= 0f ||
                float.IsNaN(puntos) || float.IsInfinity(puntos)) return;
            // Example: 10 points with every factor at 1 adds 10 to the day and the source, and 0.5
            // to Aguante.
            float add = puntos * Multiplicador(p) * CoreConfig.EntrenoVelocidad.Value
                * Ritmo.Crecimiento(p);
            AvisoHambre(p);
            Write(p, Key, Hoy(p) + add);
            Write(p, SrcKey + fuente, DeFuente(p, fuente) + add);
            Write(p, AguanteKey, AguantePendiente(p) + add * 0.05f); //matiz: entrena el Aguante que falta
        }

        /// Te lo recuerda de vez en cuando, no cada cuarto de minuto.
        private static void AvisoHambre(Player p)
        {
            // At most one warning every 180 seconds.
            if (Time.time - _ultimoAviso < 180f) return;
            // Having no food takes priority over two or more sleepless nights.
            string key = p.GetFoods().Count == 0 ? "core_must_eat_to_grow"
                : DescansoNocturno.NochesSinDormir(p) >= 2 ? "core_tired_to_grow" : null;
            if (key == null) return;
            // The timestamp moves only when a message is actually shown.
            _ultimoAviso = Time.time;
            p.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get(key));
        }

        public static void Reiniciar(Player p)
        {
            p.m_customData.Remove(Key);
            p.m_customData.Remove(AguanteKey);
            foreach (Fuente f in Fuentes) p.m_customData.Remove(SrcKey + f);
        }

        /// De dónde vienen tus entrenos: la vitrina de la ficha «Procedencia».
        public static Fuente Principal(Player p)
        {
            Fuente mejor = Fuente.Estamina;
            // Starting at -1 lets any stored value, even 0, win; ties keep the earlier source
            // because the comparison is strict.
            float mejorVal = -1f;
            foreach (Fuente f in Fuentes)
            {
                float v = DeFuente(p, f);
                if (v > mejorVal) { mejorVal = v; mejor = f; }
            }
            return mejor;
        }

        /// Fuentes pasivas: el peso y el frío desgastan; ir sin más, no.
        public static void Tick(Player p, float dt)
        {
            // No passive effort while dead, in bed or sleeping.
            if (p == null || p.IsDead() || p.InBed() || p.IsSleeping()) return;
            StaminaTrainingPatch.Rearmar(p);
            float carga = 0f;
            // Being encumbered or pulling a cart gives the full load rate.
            if (p.IsEncumbered() || TiraDelCarro(p))
                carga = CoreConfig.EsfuerzoCarga.Value;
            else
            {
                // Max(1, …) avoids dividing by a zero carry capacity.
                float peso = p.GetInventory().GetTotalWeight() / Mathf.Max(1f, p.GetMaxCarryWeight());
                // At 80% of capacity while moving, the rate is (0.8 − 0.6) / 0.4 = half of the
                // load rate; at 60% or less, or when standing still, it is nothing.
                if (peso > 0.6f && p.GetMoveDir().sqrMagnitude > 0.01f)
                    carga = CoreConfig.EsfuerzoCarga.Value * (peso - 0.6f) / 0.4f;
            }
            if (carga > 0f) Sumar(p, carga * dt, Fuente.Carga);
            var se = p.GetSEMan();
            // Cold, Freezing and Wet each add one, so the climate rate can be multiplied by up to
            // three.
            int frio = (se.HaveStatusEffect(Cold) ? 1 : 0)
                     + (se.HaveStatusEffect(Freezing) ? 1 : 0)
                     + (se.HaveStatusEffect(Wet) ? 1 : 0);
            if (frio > 0) Sumar(p, frio * CoreConfig.EsfuerzoClima.Value * dt, Fuente.Clima);
        }

        private static readonly int Cold = "Cold".GetStableHashCode();
        private static readonly int Freezing = "Freezing".GetStableHashCode();
        private static readonly int Wet = "Wet".GetStableHashCode();

        /// Tirar de un carro cuenta como carga: arrastrar también se entrena.
        private static readonly FieldInfo VagonesField = AccessTools.Field(typeof(Vagon), "m_instances");
        private static bool TiraDelCarro(Player p)
        {
            if (!(VagonesField?.GetValue(null) is List<Vagon> lista)) return false;
            foreach (var v in lista)
                if (v != null && v.IsAttached(p)) return true;
            return false;
        }
    }

    /// Los golpes recibidos de verdad suman Esfuerzo; pegar a otros solo te mantiene en combate.
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class EsfuerzoCombatePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            var p = Player.m_localPlayer;
            if (p == null || hit == null) return;
            // Hits on the local player add effort; the player's hits on untamed non-player
            // characters only refresh the combat time.
            if (__instance == p)
            {
                //Solo un golpe con atacante te pone en combate; el daño sin autor no.
                var atacante = hit.GetAttacker();
                if (atacante == null || atacante == p) return;
                Esfuerzo.UltimoCombate = Time.time;
                // The effort equals the hit's total damage before it is applied, then scaled
                // inside Sumar.
                Esfuerzo.Sumar(p, hit.GetTotalDamage(), Esfuerzo.Fuente.Golpes);
            }
            else if (hit.GetAttacker() == p && !(__instance is Player) && !__instance.IsTamed())
                Esfuerzo.UltimoCombate = Time.time; //golpe a otro: sigue en combate
        }
    }
}
