/*
 * Tracks physical training for the local player by sampling horizontal movement every half second,
 * adding running and swimming distance to counters in the player's custom data, and granting
 * training each time a counter crosses a step boundary. A Harmony postfix on RaiseSkill also
 * counts jumps and grants a small amount of training. Both paths share the same key prefix and
 * store counters as invariant-culture strings. Actividad holds the localized status text for the
 * latest sample.
 */
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Touki
{
    public class ProgresoFisico : MonoBehaviour
    {
        private const string Prefix = "MT.Core.Fisico.";
        public static string Actividad = "";
        private Player _player;
        private Vector3 _position;
        private float _sample;

        public static float Read(Player p, string name)
        {
            string v;
            if (p == null || !p.m_customData.TryGetValue(Prefix + name, out v)) return 0f;
            float n;
            // Unparseable, NaN or infinite values read as 0, and negatives are clamped to 0, so a
            // bad entry restarts its counter instead of throwing.
            if (!float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out n)
                || float.IsNaN(n) || float.IsInfinity(n)) return 0f;
            return Mathf.Max(0f, n);
        }

        public static void Add(Player p, string name, float value)
        {
            // Unlike Read, this needs a non-null player; the sum is stored rounded to three
            // decimals.
            p.m_customData[Prefix + name] = (Read(p, name) + value).ToString("0.000", CultureInfo.InvariantCulture);
        }

        public static float SkillProgress(Player p, Skills.SkillType type)
        {
            Skills s = p.GetSkills();
            Skills.Skill k = s == null ? null : Campos.Skill(s, type);
            // Adds the fractional progress toward the next level to the level, capped at 100.
            return k == null ? 0f : Mathf.Min(100f, k.m_level + k.GetLevelPercentage());
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (_player != p)
            {
                _player = p;
                // Resetting the baseline on a player change keeps the first delta from spanning
                // two players' positions.
                _position = p != null ? p.transform.position : Vector3.zero;
                Actividad = PRIRONOR.Core.I18n.Tr.Get("core_move_train_body");
            }
            _sample += Time.deltaTime;
            if (p == null || _sample < 0.5f) return;
            float dt = _sample;
            _sample = 0f;
            Vector3 delta = p.transform.position - _position;
            // The baseline moves before the validity checks, so a rejected sample such as a
            // teleport is not credited later.
            _position = p.transform.position;
            delta.y = 0f;
            float d = delta.magnitude;
            if (p.IsDead() || p.IsTeleporting() || p.IsFlying() || p.IsAttached() || p.GetMoveDir().sqrMagnitude < 0.01f
                || !PhysicalTrainingRules.ValidMovement(d, dt))
            { Actividad = PRIRONOR.Core.I18n.Tr.Get("core_recovering_progress_kept"); return; }
            bool swim = p.IsSwimming() && !p.IsOnGround();
            bool run = p.IsRunning() && p.IsOnGround();
            if (!swim && !run)
            { Actividad = PRIRONOR.Core.I18n.Tr.Get("core_walking_run_or_swim_train"); return; }
            string meter = swim ? "NadoMetros" : "CarreraMetros";
            float oldMeter = Read(p, meter);
            Add(p, meter, d);
            float step = swim ? 25f : 100f;
            // For example, running with oldMeter 95 and d 10 gives floor(1.05) - floor(0.95) = 1
            // award, worth 0.2.
            int amount = Mathf.FloorToInt((oldMeter + d) / step) - Mathf.FloorToInt(oldMeter / step);
            if (amount > 0)
            {
                Entrenamiento.Entrenar(p, amount * 0.2f, Esfuerzo.Fuente.Movimiento);
                XpTexto.Mostrar(p, "", XpTexto.Cian, false);
            }
            Actividad = swim ? PRIRONOR.Core.I18n.Tr.Get("core_swimming_endurance_coordination") : PRIRONOR.Core.I18n.Tr.Get("core_running_endurance_movement");
        }
    }

    [HarmonyPatch(typeof(Player), "RaiseSkill")]
    public static class RegistroSaltoPatch
    {
        private static float _last = -999f;
        private static Player _owner;
        static void Postfix(Player __instance, Skills.SkillType skill, float value)
        {
            if (__instance != Player.m_localPlayer || skill != Skills.SkillType.Jump || value <= 0f) return;
            // A new local player resets the throttle.
            if (_owner != __instance) { _owner = __instance; _last = -999f; }
            // Jump skill raises within 0.5 s of the last counted one are ignored.
            if (Time.time - _last < 0.5f) return; _last = Time.time;
            ProgresoFisico.Add(__instance, "Saltos", 1f);
            Entrenamiento.Entrenar(__instance, 0.02f, Esfuerzo.Fuente.Movimiento);
        }
    }
}
