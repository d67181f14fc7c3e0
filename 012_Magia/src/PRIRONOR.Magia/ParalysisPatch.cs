using HarmonyLib;
using PRIRONOR.Magia;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace PRIRONOR.Magia
{
    /// <summary>Parálisis: que el jugador paralizado no pueda atacar.</summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class ParalysisPatch
    {
        /// <summary>
        /// Returning false skips the game's StartAttack, and setting __result to false tells
        /// callers no attack began.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (!__instance.GetSEMan().HaveStatusEffect(MagicEffects.Paralisis.GetStableHashCode())) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>Robo de vida: con el Señor de la Sangre, el jugador local se cura un 10% del
    /// daño que inflige en cada golpe.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class LifestealPatch
    {
        /// <summary>
        /// This runs before Damage, so the heal uses the hit as passed in: a total of 50 heals 5.
        /// Damage the player takes is skipped.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            var player = Player.m_localPlayer;
            if (player == null || hit == null || __instance == player) return;

            // Sólo si el daño sale del jugador (cuerpo a cuerpo o a distancia).
            if (hit.GetAttacker() != player) return;

            if (player.GetSEMan().HaveStatusEffect(MagicEffects.Senor.GetStableHashCode()))
                player.Heal(hit.GetTotalDamage() * 0.1f, false);
        }
    }
}
