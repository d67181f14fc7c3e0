using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Touki
{
    /// <summary>
    /// La velocidad de ataque se decide en un solo sitio: <c>CharacterAnimEvent.Speed(clip, frame)</c>, que la llama el
    /// animador para escalar cada fotograma. Multiplicar ahí lo toca todo y no se puede olvidar uno. Si el animador sigue
    /// a ×1 durante un ataque, se le aplica la misma cifra. El resto del mod solo expone la cifra.
    /// </summary>
    public static class VelocidadAtaque
    {
        /// <summary>Bonos extra de otros mods o del motor de habilidades: fracción sobre el ataque.</summary>
        public static readonly List<Func<Player, float>> Bonus = new List<Func<Player, float>>();

        /// <summary>Nunca baja de ×1.0; hacia arriba nunca se pasa del tope que marca el config.</summary>
        public static float Factor(Player p)
        {
            int nivel = ToukiRules.Level(p);
            // With no tōki level, only the fist multiplier on 0 and the external bonuses remain.
            float extra = nivel <= 0 ? 0f
                : CoreConfig.VelAtaqueBase.Value * ToukiRules.Despertar() + ToukiRules.Fuerza(nivel) * (CoreConfig.VelAtaquePorNivel.Value + CoreConfig.VelAtaqueMantoPorNivel.Value * Manto.Factor(p));
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            // Unarmed or empty hands scale the extra; e.g. 0.2 with VelAtaquePunos 0.5 gives 0.3.
            if (w == null || w.m_shared.m_skillType == Skills.SkillType.Unarmed) { extra *= 1f + CoreConfig.VelAtaquePunos.Value; }
            foreach (var f in Bonus) { extra += f(p); }
            // E.g. a cap of 0.5 and an extra of 0.8 give ×1.5; negative sums give ×1.0.
            return 1f + Mathf.Clamp(extra, 0f, CoreConfig.VelAtaqueTope.Value);
        }
    }

    internal static class AnimRefs
    {
        /// <summary>
        /// Bound by field name, so this depends on the game's private field names.
        /// </summary>
        internal static readonly HarmonyLib.AccessTools.FieldRef<CharacterAnimEvent, Character> Personaje =
            HarmonyLib.AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");

        internal static readonly HarmonyLib.AccessTools.FieldRef<CharacterAnimEvent, UnityEngine.Animator> Animador =
            HarmonyLib.AccessTools.FieldRefAccess<CharacterAnimEvent, UnityEngine.Animator>("m_animator");

        internal static float UltimoAviso;
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
    public static class AttackSpeedEventPatch
    {
        private static void Prefix(CharacterAnimEvent __instance, ref float speedScale)
        {
            Player p = Player.m_localPlayer;
            // A near-zero scale, such as a paused frame, is left untouched.
            if (p == null || AnimRefs.Personaje(__instance) != p || !p.InAttack() || speedScale < 0.01f) { return; }
            speedScale *= VelocidadAtaque.Factor(p);
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate))]
    public static class AttackSpeedPatch
    {
        private static void Postfix(CharacterAnimEvent __instance)
        {
            Player p = Player.m_localPlayer;
            if (p == null || AnimRefs.Personaje(__instance) != p || !p.InAttack()) { return; }

            Animator a = AnimRefs.Animador(__instance);
            // Only an animator still at ×1 is changed; any other speed set elsewhere is left
            // alone.
            if (a == null || Mathf.Abs(a.speed - 1f) > 0.001f) { return; }

            float f = VelocidadAtaque.Factor(p);
            a.speed = f;
            // Logs at most once every 30 seconds.
            if (Time.time > AnimRefs.UltimoAviso + 30f)
            {
                AnimRefs.UltimoAviso = Time.time;
                MTCorePlugin.Log.LogInfo($"Velocidad de ataque ×{f:0.00} ({p.GetCurrentWeapon()?.m_shared.m_name ?? "puños"})");
            }
        }
    }
}
