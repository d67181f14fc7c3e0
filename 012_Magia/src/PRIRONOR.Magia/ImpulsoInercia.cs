/*
 * Keeps horizontal impulse speed on the local player while airborne. Lanzar stores the velocity
 * and registers Cortar as the way to cancel it. A postfix on Character.UpdateWalking then rewrites
 * the rigidbody's horizontal velocity on every call, until the player lands, swims, attaches, dies
 * or levitates.
 */
using HarmonyLib;
using PRIRONOR.Core.Habilidades;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>Impulse keeps its horizontal momentum in the air, steerable, until landing.</summary>
    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    public static class ImpulsoInercia
    {
        private static Vector3 _vel;
        private static float _desde;
        public static void Cortar() { _vel = Vector3.zero; }
        public static void Lanzar(Vector3 velocidad)
        {
            Desplazamiento.Empezar("impulso", Cortar);
            _vel = new Vector3(velocidad.x, 0f, velocidad.z);
            _desde = Time.time;
        }
        private static void Postfix(Character __instance)
        {
            if (_vel.sqrMagnitude < 0.01f || __instance != Player.m_localPlayer) return;
            var player = (Player)__instance;
            // The 0.25 s grace stops the ground check from cancelling the push on the first
            // updates, while the player is still touching the ground.
            if (Time.time - _desde > 0.25f && (player.IsOnGround() || player.IsSwimming() || player.IsAttached() || player.IsDead()))
            { _vel = Vector3.zero; return; }
            if (Levitacion.Active) { _vel = Vector3.zero; return; }
            var body = PRIRONOR.Core.Campos.Cuerpo.Invoke(player); if (body == null) return;
            // Decays at 35% per second of fixed time; with a 0.02 s step the factor is 0.993 per
            // call. Movement input then adds up to 6 m/s² in the input direction.
            var dt = Time.fixedDeltaTime; _vel *= Mathf.Max(0f, 1f - 0.35f * dt);
            var dir = PRIRONOR.Core.Campos.DirMovimiento.Invoke(player); dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f) _vel += dir.normalized * 6f * dt;
            // Only x and z are overwritten; vertical velocity is left to gravity and the jump.
            body.linearVelocity = new Vector3(_vel.x, body.linearVelocity.y, _vel.z);
        }
    }
}
