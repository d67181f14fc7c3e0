using PRIRONOR.Core;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Paso
{
    // Movilidad en el aire sobre las teclas normales del juego, desde el nivel 4:
    //   - Doble salto: salto extra en el aire. Nv 5. 8 Toki.
    //   - Impulso: dodge direccional. Nv 4 corriendo. 6 Toki.
    //   - Impulso aéreo: dash en el aire a la dirección de la cámara. Nv 8. 12 Toki.
    // Un uso de cada uno por caída; se reinicia al tocar suelo o agua.
    public static class Aire
    {
        public const int NivelDobleSalto = 5;
        public const int NivelImpulso = 4;
        public const int NivelImpulsoAire = 8;

        /// <summary>
        /// These flags are shared, not per player. Only Tick clears them, on ground or in water.
        /// </summary>
        private static bool _usedAirJump;
        private static bool _usedAirDash;

        private static Rigidbody Body(Player p) { return Campos.Cuerpo.Invoke(p); }

        public static void Tick(Player p)
        {
            if (p.IsOnGround() || p.IsSwimming())
            {
                _usedAirJump = false;
                _usedAirDash = false;
            }
        }

        private static bool Pay(Player p, float cost)
        {
            // The check uses the cost scaled by the multiplier, but Spend gets the base cost.
            if (!Core.Touki.Manto.Active || Core.Touki.Manto.Charge < cost * Core.Touki.Manto.CostMultiplier(p))
                return false;

            Core.Touki.Manto.Spend(p, cost, true);
            return true;
        }

        // Reinicia la altura de caída para que el impulso no cause daño de caída.
        private static void ResetFall(Player p)
        {
            Campos.AlturaMaxAire.Invoke(p) = p.transform.position.y;
        }

        public static bool TryAirJump(Player p)
        {
            if (Core.Estado.Levitando) return false; if (_usedAirJump || p.IsOnGround() || p.IsSwimming() || p.IsAttached()
                || Core.Touki.ToukiRules.Level(p) < NivelDobleSalto) return false;

            if (!Pay(p, 8f)) return false;

            Rigidbody rb = Body(p);
            if (rb == null) return false; _usedAirJump = true;

            Vector3 v = rb.linearVelocity;
            // Example: at level 5 with SaltoPorNivel 0.1, the impulse is 1.5 × m_jumpForce.
            float impulse = p.m_jumpForce * (1f + Core.Touki.ToukiRules.Level(p) * Core.CoreConfig.SaltoPorNivel.Value);
            // Clamping a falling v.y to 0 keeps the fall speed from eating the impulse.
            rb.linearVelocity = new Vector3(v.x, Mathf.Max(v.y, 0f) + impulse, v.z);

            ResetFall(p);
            PolvoPaso.Soltar(p.transform.position);
            
            Core.Touki.Manto.TrainDominio(p, 0.3f); return true;
        }

        public static bool TryDodgeImpulse(Player p, Vector3 dir)
        {
            // The 0.6 s wait covers both the ground and the air impulse.
            if (Core.Estado.Levitando) return false; if (!Core.Touki.Manto.Active || p.IsAttached() || Time.time - _lastImpulse < 0.6f) return false;

            int level = Core.Touki.ToukiRules.Level(p);
            Rigidbody rb = Body(p);
            if (rb == null) return false;

            if (!p.IsOnGround() && !p.IsSwimming())
            {
                // Impulso aéreo: a la dirección de la cámara, no al control lateral.
                if (_usedAirDash || level < NivelImpulsoAire || !Pay(p, 12f)) return false;
                _usedAirDash = true;

                Vector3 look = GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward;
                // At level 8 this is 20 m/s along the camera, plus 2 upward.
                rb.linearVelocity = look.normalized * (12f + level) + Vector3.up * 2f;
            }
            else
            {
                // Impulso: dodge que cambia de velocidad; solo corriendo.
                if (level < NivelImpulso || !p.IsRunning() || !Pay(p, 6f)) return false;

                dir.y = 0f;
                // With no lateral input, the dodge goes toward where the player faces.
                if (dir.sqrMagnitude < 0.01f) dir = p.transform.forward;

                // At level 4 this is 14 + 3.2 = 17.2 m/s.
                rb.linearVelocity = dir.normalized * (14f + level * 0.8f) + Vector3.up * 1.5f;
            }

            _lastImpulse = Time.time;
            ResetFall(p);
            PolvoPaso.Soltar(p.transform.position);

            if (MTPasoPlugin.Afterimages.Value)
                Afterimage.SpawnTrail(p, p.transform.position, p.transform.position + rb.linearVelocity.normalized * 3f, MTPasoPlugin.AfterimageColor.Value);

            PasoController.MarkDash();
            Core.Touki.Manto.TrainDominio(p, 0.5f);
            return true;
        }

        /// <summary>
        /// Starts far in the past so the first impulse is never blocked.
        /// </summary>
        private static float _lastImpulse = -999f;
    }

    [HarmonyPatch(typeof(Character), "Jump")]
    public static class AirJumpPatch
    {
        private static bool Prefix(Character __instance)
        {
            // Ground jumps and other characters keep the game's jump. Returning false skips it
            // once the air jump has been taken.
            if (__instance is not Player p || p != Player.m_localPlayer || p.IsOnGround()) return true;
            return !Aire.TryAirJump(p);
        }
    }

    [HarmonyPatch(typeof(Player), "Dodge")]
    public static class DodgeImpulsePatch
    {
        private static bool Prefix(Player __instance, Vector3 dodgeDir)
        {
            // The game's dodge runs only when no impulse was taken.
            if (__instance != Player.m_localPlayer) return true;
            return !Aire.TryDodgeImpulse(__instance, dodgeDir);
        }
    }
}
