using System;
using System.Globalization;
using UnityEngine;

namespace PRIRONOR.Core.Touki
{
    /// <summary>
    /// Training only happens when you SLEEP: each night asleep consolidates the
    /// effort of that day into the body, and Toki may grow. Consolidation waits
    /// until you have actually been in bed ~5s (or are asleep).
    /// </summary>
    public class DescansoNocturno : MonoBehaviour
    {
        private const string UltimoKey = "PRIRONOR.Core.Descanso.Ultimo";
        private const string HitoKey = "PRIRONOR.Core.Descanso.HitoCronica";
        private const string MundoKey = "PRIRONOR.Core.Descanso.Mundo";
        private float _enCama;
        private float _tick;
        private bool _consolidadoEnEstaCama;

        /// <summary>
        /// This is 0 when there is no ZNet, and Update waits until it is above 0.
        /// </summary>
        private static double Ahora => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

        /// <summary>
        /// A day is never shorter than 60s. Without EnvMan it is 1800s, so 0.4 day is 720s.
        /// </summary>
        private static float DuracionDia =>
            EnvMan.instance != null ? Mathf.Max(60, (float)EnvMan.instance.m_dayLengthSec) : 1800f;

        /// <summary>Time of the last rest (m_customData). After a world change, or a
        /// stamp from the future, the stamp is reset to 0.4 day ago.</summary>
        private static double UltimoDescanso(Player p)
        {
            bool cambio = Mundo.Cambio(p, MundoKey);
            if (!cambio && p.m_customData.TryGetValue(UltimoKey, out var raw) &&
                double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var prev) && prev <= Ahora) return prev;
            // Reached on a world change, or when the stored stamp fails to parse or lies in the
            // future.
            if (cambio || p.m_customData.ContainsKey(UltimoKey))
            {
                double falso = Ahora - DuracionDia * 0.4f; // at the 0.4-day gate: no instant extra sleep
                p.m_customData[UltimoKey] = falso.ToString("0", CultureInfo.InvariantCulture);
                return falso;
            }
            // On the first call for this character, counting starts from now, so no night counts
            // as missed yet.
            p.m_customData[UltimoKey] = Ahora.ToString("0", CultureInfo.InvariantCulture);
            return Ahora;
        }

        /// <summary>Nights since the last sleep (0 = rested recently).</summary>
        public static int NochesSinDormir(Player p)
        {
            if (p == null || ZNet.instance == null) return 0;
            return PhysicalTrainingRules.NightsMissed(Ahora - UltimoDescanso(p), DuracionDia);
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) { _enCama = 0f; return; }

            if (Ahora <= 0) return; // only once the server's clock is reachable
            _tick += Time.deltaTime;
            // Accumulated time is passed on once per second, even while in bed. The sleepless
            // status is refreshed at the same pace.
            if (_tick >= 1f) { Esfuerzo.Tick(p, _tick); _tick = 0f; SE_Trasnochado.Actualizar(p, NochesSinDormir(p)); }

            // Getting out of bed rearms the next consolidation.
            if (!p.InBed()) { _enCama = 0f; _consolidadoEnEstaCama = false; return; }

            _enCama += Time.deltaTime;
            // Wait ~5 seconds in the bed (or be asleep): opening the menu and instantly
            // closing it doesn't count as a night of rest. One consolidation per
            // stay in bed.
            if (_consolidadoEnEstaCama || _enCama < 5f && !p.IsSleeping()) return;
            // The flag is set before the 0.4-day gate, so an early stay is rejected once and not
            // rechecked every frame. The player has to get up and lie down again.
            _consolidadoEnEstaCama = true;

            // At least 0.4 day must have passed since the last rest.
            if (Ahora - UltimoDescanso(p) < DuracionDia * 0.4f) return;
            Consolidar(p, 1f, subeToki: true);
        }

        /// <summary>Convert the effort accumulated that day into trained stamina
        /// (+ smaller carry), raise endurance, grow Toki (muted by missed nights)
        /// and reset the day's effort. The factor scales the quality of the rest.</summary>
        /// <param name="mensaje">Extra line for the wake-up message.</param>
        public static void Consolidar(Player p, float factor = 1f, bool subeToki = true, string mensaje = null)
        {
            // Read first, because resetting the rest stamp further down would make this 0.
            int noches = NochesSinDormir(p);
            float esfuerzo = Esfuerzo.Hoy(p) * PhysicalTrainingRules.SleepPenalty(noches, CoreConfig.PenalidadSinDormir.Value);
            // Rested gives ×1.25 and factor is clamped to 0-1, so descanso lies in 0-1.25.
            float descanso = (p.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Rested")) ? 1.25f : 1f)
                * Mathf.Clamp01(factor);
            float conversion = CoreConfig.ConversionEsfuerzo.Value;
            float sb = Entrenamiento.StaminaEntrenada(p), cb = Entrenamiento.CargaEntrenada(p);
            // Snapshot taken before any gain, so nuevo covers both trained and Aguante stamina.
            float antes = sb + Entrenamiento.StaminaAguante(p);
            float gana = PhysicalTrainingRules.NightlyGain(esfuerzo, sb, CoreConfig.StaminaEntrenadaMax.Value, conversion, descanso);
            // Carry converts at 60% of the stamina rate.
            float gana2 = PhysicalTrainingRules.NightlyGain(esfuerzo, cb, CoreConfig.CargaEntrenadaMax.Value, conversion * 0.6f, descanso);
            Entrenamiento.SumarEntrenada(p, gana, gana2);
            // Pending endurance effort raises the Aguante skill in bites of at most 2.
            float unidades = Esfuerzo.AguantePendiente(p) * PhysicalTrainingRules.SleepPenalty(noches, CoreConfig.PenalidadSinDormir.Value) * descanso;
            // At most 200 bites, i.e. 400 units per rest. Anything above that is not raised here,
            // and a remainder of 0.01 or less is dropped.
            for (int i = 0; i < 200 && unidades > 0.01f; i++)
            {
                float b = Mathf.Min(unidades, 2f);
                p.RaiseSkill(MTSkills.Aguante, b);
                unidades -= b;
            }
            ToukiState.SumarEsfuerzo(p, esfuerzo * descanso);
            int muteNoches = CoreConfig.NochesSinAsimilar.Value;
            // A NochesSinAsimilar of 0 or less turns muting off.
            bool mutismo = muteNoches > 0 && noches >= muteNoches;
            bool despertada = subeToki && !mutismo && ToukiRules.SubirNivelGuardado(p, esfuerzo * descanso);
            Esfuerzo.Reiniciar(p);
            p.m_customData[UltimoKey] = Ahora.ToString("0", CultureInfo.InvariantCulture);
            SE_Trasnochado.Actualizar(p, 0);
            if (esfuerzo > 1f) Diario.Laminas.Desbloquear(p, "pagina_cuerpo"); // only if you trained that day

            float nuevo = Entrenamiento.StaminaEntrenada(p) + Entrenamiento.StaminaAguante(p) - antes;
            // Past 1 effort, a body stamina rise of 3 or more counts as real growth.
            string msg = esfuerzo <= 1f ? I18n.Tr.Get("core_rest_no_effort")
                : nuevo >= 3f ? I18n.Tr.Get("core_rest_body_grew")
                : I18n.Tr.Get("core_rest_body_little");
            if (mensaje != null) msg = mensaje + "\n" + msg;
            if (noches > 0) msg += "\n" + I18n.Tr.Get("core_rest_after_sleepless");
            if (despertada) msg += "\n" + I18n.Tr.Get("core_toki_grew_morning");
            else if (subeToki && !mutismo && ToukiRules.UltimoBloqueo == 1) msg += "\n" + I18n.Tr.Get("core_toki_day_too_easy", new object[] { (esfuerzo * descanso).ToString("0"), CoreConfig.EsfuerzoMinimoAsimilar.Value.ToString("0") });
            else if (subeToki && !mutismo && ToukiRules.UltimoBloqueo == 2) msg += "\n" + I18n.Tr.Get("core_toki_needs_rest");
            p.Message(MessageHud.MessageType.Center, msg);
            MTCorePlugin.Log.LogInfo($"Descanso: esfuerzo {esfuerzo:0} (noches sin dormir {noches}, ×{descanso:0.00}) → estamina +{gana:0.00}, carga +{gana2:0.00}, total estamina del cuerpo +{nuevo:0.00}");

            // Chronicle entry every 10 units of total body stamina.
            float cuerpo = Entrenamiento.StaminaEntrenada(p) + Entrenamiento.StaminaAguante(p);
            // Without a stored milestone, the baseline is the body before this rest, so milestones
            // already passed are not announced. For example, antes 27 and cuerpo 31 give baseline
            // 2 and milestone 3, which writes an entry for 30.
            int hitoGuardado = p.m_customData.TryGetValue(HitoKey, out var h) && int.TryParse(h, out var hi) ? hi : Mathf.FloorToInt(antes / 10f);
            int hito = Mathf.FloorToInt(cuerpo / 10f);
            // Crossing several milestones at once writes a single entry for the highest.
            if (hito > hitoGuardado)
            {
                p.m_customData[HitoKey] = hito.ToString(CultureInfo.InvariantCulture);
                Diario.Cronica.Anotar(p, "cronica_body_trained", new[] { (hito * 10).ToString(CultureInfo.InvariantCulture) });
                return;
            }
            // Seeds the key when no milestone was crossed, so later rests compare against it.
            if (!p.m_customData.ContainsKey(HitoKey)) p.m_customData[HitoKey] = hitoGuardado.ToString(CultureInfo.InvariantCulture);
        }
    }
}
