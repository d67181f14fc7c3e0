using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Touki
{
    /// <summary>
    /// Physical training: effort gathered during the day (Esfuerzo) is turned into
    /// trained stamina and carry capacity when you sleep (DescansoNocturno).
    /// Endurance stamina comes from the progress of the MTSkills.Aguante skill.
    /// </summary>
    public static class Entrenamiento
    {
        // Trained values kept in the character's custom data.
        private const string TrainedKey = "PRIRONOR.Core.StaminaEntrenada";
        private const string CarryKey = "PRIRONOR.Core.CargaEntrenada";

        /// <summary>
        /// Returns 0 for a null player, a missing key or an unparsable value.
        /// </summary>
        private static float ReadF(Player p, string key)
            => p != null && p.m_customData.TryGetValue(key, out string v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ? x : 0f;

        /// <summary>Stamina the body has earned by sleeping.</summary>
        public static float StaminaEntrenada(Player p) => ReadF(p, TrainedKey);
        /// <summary>Trained carry capacity (separate and smaller).</summary>
        public static float CargaEntrenada(Player p) => ReadF(p, CarryKey);

        public static void SumarEntrenada(Player p, float stamina, float carga)
        {
            // Totals are stored to two decimals, so a gain below 0.005 can round away. Only
            // positive gains are written.
            if (stamina > 0f) p.m_customData[TrainedKey] = (StaminaEntrenada(p) + stamina).ToString("0.00", CultureInfo.InvariantCulture);
            if (carga > 0f) p.m_customData[CarryKey] = (CargaEntrenada(p) + carga).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>Endurance stamina from the Aguante skill's progress (curve up to config max).</summary>
        public static float StaminaAguante(Player p)
            => PhysicalTrainingRules.AguanteCurve(AguanteProgreso(p), CoreConfig.AguanteStaminaMax.Value, CoreConfig.CurvaAguante.Value);

        /// <summary>Generic effort from any physical work: each unit adds 250 effort.</summary>
        public static void Entrenar(Player p, float unidades, Esfuerzo.Fuente fuente = Esfuerzo.Fuente.Movimiento)
        {
            // Non-positive, NaN and infinite amounts are ignored. For example, 0.2 units add 50
            // effort.
            if (p == null || unidades <= 0f || float.IsNaN(unidades) || float.IsInfinity(unidades)) return;
            Esfuerzo.Sumar(p, unidades * 250f, fuente);
        }

        /// <summary>Raw progress 0-100 of the Aguante skill (level + percentage).</summary>
        public static float AguanteProgreso(Player p)
        {
            Skills s = p.GetSkills();
            Skills.Skill sk = s == null ? null : Campos.Skill(s, MTSkills.Aguante);
            // Capped at 100. Returns 0 when the skills or the Aguante skill are missing.
            return sk != null ? Mathf.Min(100f, sk.m_level + sk.GetLevelPercentage()) : 0f;
        }
    }

    /// <summary>Stamina spent by the local player counts as effort; running out
    /// adds an extra 40 once, until rearmed.</summary>
    [HarmonyPatch(typeof(Player), "UseStamina")]
    public static class StaminaTrainingPatch
    {
        private static bool _agotado;
        private static Player _owner;

        /// <summary>
        /// -1 marks a non-local player, and Postfix skips on it.
        /// </summary>
        private static void Prefix(Player __instance, out float __state)
            => __state = __instance == Player.m_localPlayer ? __instance.GetStamina() : -1f;

        private static void Postfix(Player __instance, float __state)
        {
            if (__state < 0f) return;              // not local player
            // A new local player starts with the crash bonus armed.
            if (_owner != __instance) { _owner = __instance; _agotado = false; }

            // Only real drops count. A call that leaves stamina unchanged or higher adds nothing.
            float gasto = __state - __instance.GetStamina();
            if (gasto <= 0f) return;
            Esfuerzo.Sumar(__instance, gasto, Esfuerzo.Fuente.Estamina);

            // One bonus per crash. Further calls at 1 stamina or less add nothing extra until
            // Rearmar sees 60%.
            if (!_agotado && __instance.GetStamina() <= 1f)
            {
                _agotado = true;
                Esfuerzo.Sumar(__instance, 40f, Esfuerzo.Fuente.Estamina); // the crash, over and above
                ProgresoFisico.Add(__instance, "CiclosEsfuerzo", 1f);
                if (__instance.IsSwimming()) __instance.RaiseSkill(Skills.SkillType.Swim, 1f);
                if (__instance.IsRunning()) __instance.RaiseSkill(Skills.SkillType.Run, 0.5f);
            }
        }

        /// <summary>Rearm: at ≥60% stamina the next crash counts again.</summary>
        public static void Rearmar(Player p)
        {
            // The owner is not checked here, so the shared flag is cleared for whichever player is
            // passed.
            if (_agotado && p.GetStaminaPercentage() >= 0.6f) _agotado = false;
        }
    }

    /// <summary>Toki mastery grows from any physical skill gain of an awakened
    /// local player, scaled by whether the cloak is active.</summary>
    [HarmonyPatch(typeof(Player), "RaiseSkill")]
    public static class DominioPorEsfuerzoPatch
    {
        private static void Postfix(Player __instance, Skills.SkillType skill, float value)
        {
            // Weapon xp from the Experiencia patches also goes through Player.RaiseSkill, so it
            // feeds mastery too.
            if (__instance != Player.m_localPlayer || value <= 0f || !BodyLevel.IsPhysical(skill) || !ToukiState.IsAwakened(__instance)) return;
            Manto.TrainDominio(__instance, value * (Manto.Active ? CoreConfig.DominioConManto.Value : CoreConfig.DominioSinManto.Value));
        }
    }

    /// <summary>Hitting trees, logs, rocks and destructibles with a melee weapon
    /// (not axe or pickaxe work) trains that weapon, at most every 0.5s.</summary>
    [HarmonyPatch]
    public static class HitWorldTrainingPatch
    {
        private static float _last;

        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Types without Damage(HitData) are skipped rather than failing the patch.
            foreach (var t in new[] { typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(MineRock5), typeof(Destructible) })
            {
                var m = HarmonyLib.AccessTools.Method(t, "Damage", new[] { typeof(HitData) });
                if (m != null) yield return m;
            }
        }

        private static void Prefix(HitData hit)
        {
            Player p = Player.m_localPlayer;
            // One 0.5s window is shared by all targets. Axe or pickaxe hits that raise nothing
            // still use it up.
            if (p == null || hit == null || hit.GetAttacker() != p || Time.time - _last < 0.5f) return;
            _last = Time.time;
            if (hit.m_skill != Skills.SkillType.WoodCutting && hit.m_skill != Skills.SkillType.Pickaxes && Array.IndexOf(BodyLevel.MeleeWeapons, hit.m_skill) >= 0)
            {
                p.RaiseSkill(hit.m_skill, CoreConfig.XpGolpeObjeto.Value);
            }
            // Mastery is granted for each throttled hit, whatever the tool.
            if (Manto.Active) Manto.TrainDominio(p, 0.1f);
        }
    }

    /// <summary>Relaxed swimming (not sprinting) costs no stamina; otherwise the
    /// cost drops with Swim skill and endurance (at most 80%).</summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySwimStaminaUsage))]
    public static class SwimEnduracePatch
    {
        private static void Postfix(SEMan __instance, ref float staminaUse)
        {
            Player p = Player.m_localPlayer;
            if (p == null || Campos.SEManPersonaje(__instance) != p) return;
            if (CoreConfig.NadoRelajado.Value && !Campos.Corriendo(p))
            {
                staminaUse = 0f;
                return;
            }
            float sw = p.GetSkillLevel(Skills.SkillType.Swim) / 100f;
            float ag = Entrenamiento.AguanteProgreso(p) / 100f;
            // The reduction is 0.5 + 0.2·Swim + 0.1·Aguante, capped at 80%. For example, Swim 50
            // and Aguante 100 give 0.7, so 30% of the cost is paid.
            staminaUse *= 1f - Mathf.Min(0.8f, 0.5f + 0.2f * sw + 0.1f * ag);
        }
    }

    /// <summary>Scales swim speed and acceleration with Toki level and the cloak.
    /// Relaxed swimming (not sprinting) slowly recovers stamina.</summary>
    public class NadoController : MonoBehaviour
    {
        // m_swimAcceleration is reached through a field ref, null when the field is missing.
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, float> Aceleracion = CrearAceleracion();

        private static HarmonyLib.AccessTools.FieldRef<Character, float> CrearAceleracion()
        {
            try { return HarmonyLib.AccessTools.Field(typeof(Character), "m_swimAcceleration") != null ? HarmonyLib.AccessTools.FieldRefAccess<Character, float>("m_swimAcceleration") : null; }
            catch { return null; }
        }

        /// <summary>
        /// -1 means not captured yet.
        /// </summary>
        private float _baseSwim = -1f, _baseAccel = -1f;
        private Player _for;

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            // Base values are taken once per player, so the factor multiplies the originals and
            // never compounds frame after frame.
            if (_for != p) { _for = p; _baseSwim = p.m_swimSpeed; _baseAccel = Aceleracion != null ? Aceleracion(p) : -1f; }
            int nivel = ToukiRules.Level(p);
            float f = nivel > 0 ? 1f + (CoreConfig.NadoTokiBase.Value * ToukiRules.Despertar() + ToukiRules.Fuerza(nivel) * CoreConfig.NadoTokiPorNivel.Value) : 1f;
            f += nivel * Manto.Factor(p) * CoreConfig.NadoMantoPorNivel.Value;
            p.m_swimSpeed = _baseSwim * f;
            // Acceleration is only scaled when the field exists and its captured base was
            // positive.
            if (_baseAccel > 0f && Aceleracion != null) Aceleracion(p) = _baseAccel * f;

            if (!CoreConfig.NadoRelajado.Value || !p.IsSwimming() || p.IsOnGround()) return;
            if (Campos.Corriendo(p)) return;
            // Recovers 3 stamina per second while floating without sprinting.
            if (p.GetStamina() < p.GetMaxStamina()) p.AddStamina(3f * Time.deltaTime);
        }
    }

    /// <summary>With relaxed swimming the local player takes no drowning damage.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class NoDrowningPatch
    {
        /// <summary>
        /// Returning false skips the damage. Checking __runOriginal keeps a skip from another
        /// prefix in force.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit, bool __runOriginal)
            => __runOriginal && (!CoreConfig.NadoRelajado.Value || __instance != Player.m_localPlayer
                || hit == null || hit.m_hitType != HitData.HitType.Drowning);
    }

    /// <summary>Jump stamina: free while the cloak is active, capped at the minimum
    /// once Toki is awakened, otherwise eased from the full cost toward the minimum
    /// by Jump skill plus endurance.</summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyJumpStaminaUsage))]
    public static class JumpStaminaPatch
    {
        private static void Postfix(SEMan __instance, ref float staminaUse)
        {
            Player p = Player.m_localPlayer;
            if (p == null || Campos.SEManPersonaje(__instance) != p) return;
            // Order matters: the cloak (free) wins over the awakened floor, which wins over the
            // skill curve.
            if (Manto.Active) { staminaUse = 0f; return; }
            float alto = CoreConfig.SaltoCosto.Value, suelo = CoreConfig.SaltoCostoMin.Value;
            if (ToukiState.IsAwakened(p)) { staminaUse = Mathf.Min(staminaUse, suelo); return; }
            float c = Mathf.Clamp01((p.GetSkillLevel(Skills.SkillType.Jump) + Entrenamiento.AguanteProgreso(p)) / 100f);
            // Min never raises the incoming cost. For example, cost 10 and floor 4 with Jump 30 +
            // Aguante 20 give c 0.5 and a cost of 7.
            staminaUse = Mathf.Min(staminaUse, Mathf.Lerp(alto, suelo, c));
        }
    }
}
