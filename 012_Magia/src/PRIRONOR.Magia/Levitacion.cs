using System;
using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Mana;
using UnityEngine;

namespace PRIRONOR.Magia
{

    public static class Levitacion
    {
        public static bool Active => Estado.Levitando;

        // Tras aterrizar hay un breve margen en el que no se puede volver a despegar.
        private const float SinDespegarTrasAterrizar = 0.35f;
        /// <summary>
        /// RecienParado stays true for 0.35 s after each Stop. _paradoEn starts at -10 so the very
        /// first takeoff is never blocked.
        /// </summary>
        public static bool RecienParado => Time.time - _paradoEn < SinDespegarTrasAterrizar;

        /// Impulso de vuelo puntual: se suma a la velocidad y se va atenuando.
        internal static Vector3 Impulso;
        public static void Impulsar(Vector3 vel) => Impulso = vel;
        private static bool _softLanding;
        private static float _desde;
        private const float GraciaDespegue = 0.8f;
        private static float _paradoEn = -10f;
        private static float _slow, _fast;

        private static readonly int ForwardSpeed = Animator.StringToHash("forward_speed");
        private static readonly int SidewaySpeed = Animator.StringToHash("sideway_speed");
        private static readonly int WetHash = "Wet".GetStableHashCode();

        public static void Toggle(Player p, float power)
        {
            if (Active) { Stop(p, Tr.Get("magia_stop_levitating")); return; }
            // Tras aterrizar no se puede despegar todavía.
            if (RecienParado) return;

            // The engine's fly speeds are saved before being overwritten so Stop can restore them.
            // With power 2 they become slow 8 and fast 16.
            _slow = p.m_flySlowSpeed; _fast = p.m_flyFastSpeed;
            p.m_flySlowSpeed = 5f + 1.5f * power;
            p.m_flyFastSpeed = 10f + 3f * power;

            // _desde marks takeoff, and Tick's GraciaDespegue window of 0.8 s is measured from it.
            p.m_flying = true; Estado.Levitando = true; _desde = Time.time;
            // Registra el desplazamiento; si se cancela, aterriza.
            Desplazamiento.Empezar("levitar", () => Stop(Player.m_localPlayer, Tr.Get("magia_land")));

            var rb = Campos.Cuerpo(p);
            if (rb != null)
            {
                // The 0.4 m lift and 6 m/s upward velocity start the flight clear of the ground.
                // SueloDebajo also ignores ground while rising faster than 0.5 m/s.
                rb.position += Vector3.up * 0.4f;
                rb.linearVelocity = Vector3.up * 6f;
            }
            // The engine's jump trigger fires only without the custom animation, because
            // LevitarAnim then plays its own takeoff clip.
            if (!LevitarAnim.Enabled) Campos.Anim(p)?.SetTrigger("jump");
            Fx.Visual("vfx_featherfall", p.transform.position, 1.2f);
            LevitarAnim.OnStart(p);
            LevitarRemolinos.Attach(p);
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_levitating_land"));
        }

        // Máscara de capas para el raycast de suelo.
        private static int _mascaraSuelo;

        /// <summary>
        /// The ray starts 0.3 m above the feet and is 0.45 m long, so it finds ground up to about
        /// 0.15 m below the feet. Trigger colliders are ignored.
        /// </summary>
        private static bool SueloDebajo(Player p)
        {
            var rb = Campos.Cuerpo(p);
            if (rb != null && rb.linearVelocity.y > 0.5f) return false;

            // A mask of 0 means "not built yet", so the layer mask is built once, on first use.
            if (_mascaraSuelo == 0)
                _mascaraSuelo = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            return Physics.Raycast(
                p.transform.position + Vector3.up * 0.3f, Vector3.down,
                0.45f, _mascaraSuelo, QueryTriggerInteraction.Ignore);
        }

        public static void Stop(Player p, string msg)
        {
            // Stop does nothing when already stopped, so the Desplazamiento cancel callback and
            // Tick can both call it.
            if (!Active) return;
            Estado.Levitando = false;
            _paradoEn = Time.time;

            // With a null player only the flags change: fly speeds are not restored and no soft
            // landing is armed.
            if (p != null)
            {
                p.m_flying = false;
                var sf = p.transform.Find("MT_GravedadAura");
                if (sf != null) UnityEngine.Object.Destroy(sf.gameObject);

                p.m_flySlowSpeed = _slow; p.m_flyFastSpeed = _fast;
                _softLanding = true;                     // sin daño de caída hasta tocar suelo
                LevitarAnim.OnStop(p);
                LevitarRemolinos.Detach(p);
                if (msg != null) p.Message(MessageHud.MessageType.TopLeft, msg);
            }
        }

        public static void Tick(Player p)
        {
            // LevitarAnim.Tick runs even when not levitating, so fall and landing clips keep
            // playing after Stop. With a null player it tears the graph down.
            LevitarAnim.Tick(p);

            // This clears the flag without going through Stop, so _paradoEn is not updated and
            // there is no takeoff cooldown.
            if (p == null) { Estado.Levitando = false; return; }

            // Al aterrizar tras la levitación.
            if (_softLanding)
            {
                // The recorded peak height is pinned to the current height every frame until the
                // player reaches ground or water.
                Campos.AlturaMaxAire(p) = p.transform.position.y;
                if (p.IsOnGround() || p.IsSwimming())
                {
                    _softLanding = false;
                }
            }

            if (!Active) return;
            if (p.IsDead()) { Stop(p, null); return; }

            // Aterriza al tocar suelo. Gracia al inicio para que no se
            // detenga antes de despegar.
            if (Time.time - _desde > GraciaDespegue && !ZInput.GetButton("Jump"))
            {
                // Holding Jump postpones landing. SueloDebajo adds a short raycast to the engine's
                // own ground and swim checks.
                if (p.IsOnGround() || p.IsSwimming() || SueloDebajo(p))
                {
                    Stop(p, Tr.Get("magia_land"));
                    return;
                }
            }

            // Mientras suena la animación propia de subir o bajar, se anulan los
            // parámetros de movimiento y suelo del motor.
            if (LevitarAnim.CurrentState != LevitarAnim.Estado.Volar)
            {
                var anims = p.GetComponentInChildren<Animator>();
                if (anims != null)
                {
                    anims.SetFloat(ForwardSpeed, 0f);
                    anims.SetFloat(SidewaySpeed, 0f);
                }
                var sync = Campos.Anim(p);
                if (sync != null)
                {
                    sync.SetBool("onGround", false);
                    sync.SetBool("flying", false);
                    sync.SetBool("falling", true);
                }
            }

            // Al volar se seca: el efecto Mojado avanza más deprisa (el doble al correr).
            var sem = p.GetSEMan();
            if (sem != null && !p.IsSwimming())
            {
                var wet = sem.GetStatusEffect(WetHash);
                if (wet != null)
                {
                    // Drying adds 2 s of effect time per second, or 4 s while Run is held. At 60
                    // fps that is about 0.033 s per frame.
                    var extra = (ZInput.GetButton("Run") ? 4f : 2f) * Time.deltaTime;
                    var nuevo = Campos.TiempoEfecto(wet) + extra;
                    var ttl = wet.m_ttl;
                    // A ttl of 0 or less never triggers removal here; time only advances. Removing
                    // the effect right away makes the message show once.
                    if (ttl > 0f && nuevo >= ttl)
                    {
                        sem.RemoveStatusEffect(WetHash);
                        Fx.Visual("vfx_featherfall", p.transform.position + Vector3.up * 0.8f, 0.8f);
                        p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_levitar_dried"));
                    }
                    else
                    {
                        Campos.TiempoEfecto(wet) = nuevo;
                    }
                }
            }
            // Cuesta maná (escuela Viento). Se gasta más al correr.
            var costo = MTMagiaPlugin.LevitarCosto.Value * Caster.CostFactor(p, Escuela.Viento) * Time.deltaTime;
            if (p.IsRunning() || ZInput.GetButton("Run")) costo *= MTMagiaPlugin.LevitarCostoCorrer.Value;

            // The 0.5 margin stops flight before eitr runs dry, so UseEitr here never takes it
            // below about 0.5.
            if (p.GetEitr() <= costo + 0.5f || Agotamiento.IsExhausted(p))
            {
                Stop(p, Tr.Get("magia_mana_runs_out_descend"));
                return;
            }

            p.UseEitr(costo);
            // Scaled by dt, this gives 0.02 skill per second of flight.
            p.RaiseSkill(Skills.SkillType.ElementalMagic, 0.02f * Time.deltaTime);
        }
    }

    // --- Vuelo VERTICAL a mano ---
    // Se ejecuta después de que el motor ponga su velocidad (UpdateFlying).
    // Solo actúa si la levitación está activa y es el jugador local, así que
    // el vuelo de otras criaturas queda intacto.
    [HarmonyPatch(typeof(Character), "UpdateFlying")]
    public static class LevitarVerticalPatch
    {
        // true solo mientras se sube, para no relanzar el salto en cada frame.
        private static bool _wasRising;

        // Velocidad vertical objetivo al subir y al bajar.
        private const float LevitarSubir = 12f;
        private const float LevitarBajar = 12f;

        /// <summary>
        /// This runs after the engine's UpdateFlying, and only the Y velocity is rewritten.
        /// </summary>
        static void Postfix(Character __instance)
        {
            if (!Levitacion.Active || __instance != Player.m_localPlayer) return;

            var rb = Campos.Cuerpo(__instance);
            if (rb == null) return;

            var correr = ZInput.GetButton("Run");

            // Vertical: suaviza hacia la velocidad objetivo pero sin anular la
            // inercia horizontal (solo se toca Y).
            var objetivo = 0f;
            if (ZInput.GetButton("Jump")) objetivo = LevitarSubir;
            else if (ZInput.GetButton("Crouch")) objetivo = -LevitarBajar;

            // Run scales the target vertically too: 12 becomes 26.4 m/s.
            if (correr) objetivo *= 2.2f;

            var vel = rb.linearVelocity;
            // A fixed 0.6 blend per step: rising from 0 toward 12 gives 7.2, then 10.08, then
            // about 11.2.
            rb.linearVelocity = new Vector3(vel.x, Mathf.Lerp(vel.y, objetivo, 0.6f), vel.z);

            // Impulso de vuelo (una vez): suma encima y se va atenuando.
            if (Levitacion.Impulso.sqrMagnitude > 0.25f)
            {
                // The impulse is added each step while it is above 0.5 m/s (squared 0.25). It
                // decays by fixedDeltaTime×3 per step, about 6 % at 0.02 s, and is zeroed below
                // that.
                rb.linearVelocity += Levitacion.Impulso;
                Levitacion.Impulso = Vector3.Lerp(Levitacion.Impulso, Vector3.zero,
                    Mathf.Clamp01(Time.fixedDeltaTime * 3f));
                // vel is refreshed so the body turns toward the boosted direction.
                vel = rb.linearVelocity;  // para girar hacia donde va
            }
            else Levitacion.Impulso = Vector3.zero;

            // Gira el cuerpo hacia donde se mueve; si no, parecería ir de lado.
            var plano = new Vector3(vel.x, 0f, vel.z);
            // Below about 0.71 m/s of horizontal speed (squared 0.5) the facing is left alone, so
            // it does not spin while nearly still.
            if (plano.sqrMagnitude > 0.5f)
            {
                var objetivoRot = Quaternion.LookRotation(plano.normalized, Vector3.up);
                var rot = Quaternion.Slerp(__instance.transform.rotation,
                    objetivoRot, Mathf.Clamp01(Time.fixedDeltaTime * 10f));
                __instance.transform.rotation = rot;
                // Transform and body rotation are both set so they agree within this step.
                rb.rotation = rot;
            }

            if (LevitarAnim.Enabled)
            {
                // Volar needs Run held, at least 1 m/s of horizontal speed and facing within about
                // 70° (dot 0.35). Otherwise Subir if the target is upward, else Bajar, including
                // no input. Flotar is never picked here.
                var avanza = correr && plano.sqrMagnitude >= 1f
                             && Vector3.Dot(__instance.transform.forward, plano.normalized) > 0.35f;
                var estado = avanza
                    ? LevitarAnim.Estado.Volar
                    : objetivo > 0f ? LevitarAnim.Estado.Subir : LevitarAnim.Estado.Bajar;
                LevitarAnim.SetState(__instance as Player, estado);
                // Returning here leaves the engine's animator bools alone while LevitarAnim drives
                // the pose.
                return;
            }

            // Sin animación propia: caída suspendida y salto puntual al subir.
            var sync = Campos.Anim(__instance);
            if (sync == null) return;

            sync.SetBool("flying", false);
            sync.SetBool("falling", true);
            sync.SetBool("onGround", false);

            // Salto puntual al empezar a subir.
            var subiendo = objetivo > 0f;
            // _wasRising detects the edge, so the jump trigger fires once per rise, not every
            // step.
            if (subiendo && !_wasRising) sync.SetTrigger("jump");
            _wasRising = subiendo;
        }
    }

    // --- Saltar anulado al levitar ---
    // Mientras se levita, el salto normal queda anulado: Jump sirve para subir.
    [HarmonyPatch(typeof(Character), "Jump")]
    public static class LevitarNoJumpPatch
    {
        /// <summary>
        /// Returning false skips the original Jump, only for the local player while levitating.
        /// </summary>
        static bool Prefix(Character __instance) =>
            !(Levitacion.Active && __instance == Player.m_localPlayer);
    }
}
