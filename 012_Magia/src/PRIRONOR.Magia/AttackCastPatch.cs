using HarmonyLib;
using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>Arranca el lanzamiento del hechizo cuando el jugador ataca y
    /// clic derecho = cancelar el lanzamiento en curso.</summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class AttackCastPatch
    {
        // Mientras dure el bloqueo de ataque, se descarta el clic y se vacía la cola.
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            Player drain = Player.m_localPlayer;
            // Only the local player is ever blocked.
            if (object.ReferenceEquals(__instance, drain)
                && (Caster.BloqueoAtaque || Time.time < Caster.BloqueoAtaqueHasta
                    || BloqueoClic.Bloquea))
            {
                // While a button is still held or the timed block is running, the click is dropped
                // and the queued input cleared.
                if (ZInput.GetButton("Attack") || ZInput.GetButton("SecondaryAttack") || Time.time < Caster.BloqueoAtaqueHasta)
                {
                    BloqueoClic.VaciarCola(drain);
                    __result = false;
                    return false;
                }
                // Only BloqueoAtaque is lifted here. BloqueoClic and the timed block are left as
                // they are.
                Caster.BloqueoAtaque = false;                  // sin botón pulsado: se levanta el bloqueo
            }

            Player pl = Player.m_localPlayer;
            if (!object.ReferenceEquals(__instance, pl)) return true;
            // Clic derecho durante un lanzamiento: lo cancela.
            if (secondaryAttack && Caster.Instance != null && Caster.IsActiveCasting)
            {
                Caster.CancelCurrentCast(pl);
                __result = false;
                return false;
            }
            if (secondaryAttack || Caster.Instance == null) return true;       // clic derecho normal
            if (!Focus.CastsGrimoire(pl)) return true;          // sin grimorio: ataque normal
            if (Caster.AllowNextAttack) return true;                            // deja pasar el ataque
            // Refused while an attack animation runs, so a cast is not started twice.
            if (pl.InAttack()) { __result = false; return false; }  // anim en curso
            // True lets the normal attack run, whose trigger then fires the pending spell.
            if (Caster.Instance.BeginAttackCast(pl)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>Si hay hechizo pendiente, el golpe del ataque lo lanza desde la mano hacia el
    /// punto de mira (o, si no lo hay, en la dirección del proyectil del ataque) en lugar del
    /// ataque normal.</summary>
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    public static class AttackTriggerPatch
    {
        private static readonly System.Reflection.MethodInfo SpawnPoint
            = AccessTools.Method(typeof(Attack), "GetProjectileSpawnPoint");

        private static bool Prefix(Attack __instance)
        {
            Player local = Player.m_localPlayer;
            if (local == null || !ReferenceEquals(Campos.AtaquePersonaje(__instance), local)) return true;

            // Sin hechizo pendiente, el ataque normal sigue solo sin grimorio, sin lanzamiento
            // activo y sin uno reciente.
            if (Caster.Pending == null)
                return !Focus.CastsGrimoire(local) && !Caster.IsActiveCasting
                       && Time.time - Caster.UltimoLanzamiento > 1.5f;
            local.FaceLookDirection();
            object[] args = { Vector3.zero, Vector3.zero };    // out Vector3 spawnPoint, out Vector3 aimDir
            // Invoke writes the out values into args; args[1] is the attack's aim direction, used
            // as a fallback.
            SpawnPoint.Invoke(__instance, args);
            Vector3 origin = Fx.HandOrigin(local);
            Vector3 aim = Fx.AimPoint(local, 60f) - origin;
            // Falls back to the attack direction when the aim point is within 0.1 m of the hand.
            Caster.FirePending(local, origin, aim.sqrMagnitude > 0.01f ? aim.normalized : (Vector3)args[1]);
            return false;
        }
    }
}
