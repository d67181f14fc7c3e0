using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Registra la causa exacta de un clic que StartAttack se ha negado a
    /// procesar. Sólo registra los rechazos del jugador local.
    /// Postfix a prioridad mínima: se lee el resultado final.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    public static class DiagnosticoAtaquePatch
    {
        // Sin límite quedaría una línea por fotograma durante toda la pulsación.
        // Un aviso cada dos segundos basta para ver si el rechazo persiste y con qué estado.
        private static float _ultimo;

        /// <summary>
        /// Priority.Last makes this the last postfix to run, so __result already includes what
        /// other postfixes changed.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            Player jugador = __instance as Player;
            // Accepted attacks and other characters are never logged.
            if (__result || jugador == null || jugador != Player.m_localPlayer)
                return;

            // Sólo se registra lo que el jugador está pulsando de verdad.
            if (!ZInput.GetButton("Attack") && !ZInput.GetButton("SecondaryAttack"))
                return;
            // A single timer covers primary and secondary clicks. It starts at 0, so nothing is
            // logged during the first two seconds of Time.time.
            if (Time.time - _ultimo < 2f)
                return;
            _ultimo = Time.time;

            ItemDrop.ItemData arma = jugador.GetCurrentWeapon();
            Animator anim = Anim(jugador);
            // Status effect names lose their "(Clone)" suffix so they read as the base effect.
            string efectos = String.Join(",",
                jugador.GetSEMan().GetStatusEffects().Select(s => s.name.Replace("(Clone)", "")).ToArray());

            // KnockedBack and MinorAction are found by reflection. If either lookup fails, "?."
            // leaves its field empty instead of throwing. "animVel=-1" means there is no animator.
            MTCorePlugin.Log.LogDebug(
                "[Ataque bloqueado] secundario=" + secondaryAttack +
                " enAtaque=" + jugador.InAttack() +
                " esquiva=" + jugador.InDodge() +
                " puedeMover=" + jugador.CanMove() +
                " " +
                "empujado=" + KnockedBack?.Invoke(jugador, null) +
                " tambaleo=" + jugador.IsStaggering() +
                " accionMenor=" + MinorAction?.Invoke(jugador, null) +
                " " +
                "arma=" + (arma?.m_shared.m_name ?? "ninguna") +
                " durabilidad=" + (arma == null ? 0f : arma.m_durability).ToString("0.#") +
                "/" + (arma == null ? 0f : arma.GetMaxDurability()).ToString("0.#") +
                " " +
                "bloqueoClic=" + BloqueoClic.Bloquea +
                " rueda=" + PRIRONOR.Core.Rueda.RuedaHabilidades.Abierta +
                " colapso=" + PRIRONOR.Core.Mana.Agotamiento.IsCollapsed(jugador) +
                " " +
                "animVel=" + (anim == null ? -1f : anim.speed).ToString("0.###") +
                " efectos=[" + efectos + "]");
        }

        private static readonly AccessTools.FieldRef<Character, Animator> Anim =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        private static readonly MethodInfo MinorAction =
            AccessTools.Method(typeof(Character), "InMinorAction");

        private static readonly MethodInfo KnockedBack =
            AccessTools.Method(typeof(Character), "IsKnockedBack");
    }
}
