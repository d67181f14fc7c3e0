/*
 * Drives the step dash for the local player. Update reads the step key and hands it to
 * HabilidadPaso, whose Lanzar calls back Dash. Dash opens the active window, resets the trail
 * point and sets the cooldown timers. While active, PasoMovimientoPatch fixes horizontal speed,
 * and LateUpdate leaves afterimages. OnGUI draws the cooldown from the same timers.
 * DashInvulnerablePatch blocks damage shortly after any step mark, including Aire's dodge via
 * MarkDash.
 */
using PRIRONOR.Core;
using PRIRONOR.Core.Habilidades;
using UnityEngine;
using static PRIRONOR.Core.CoreConfig;

namespace PRIRONOR.Paso
{
    public class PasoController : MonoBehaviour
    {
        private const float InvulnerableSeconds = 0.15f;
        private const float RastroSeconds = 0.1f;
        /// <summary>
        /// Squared distance: 4 means 2 m between trail samples.
        /// </summary>
        private const float AfterimageTrailMinSqrMeters = 4f;

        /// <summary>
        /// Set in Awake; the latest instance wins.
        /// </summary>
        internal static PasoController Instance { get; private set; }

        /// <summary>
        /// -1 means inactive; Cortar resets it to end a dash early.
        /// </summary>
        public static float ActivoHasta { get; private set; } = -1f;
        public static float LastDashTime => Movilidad.UltimoPaso;

        /// <summary>
        /// True for 0.15 s after the last step mark, whether it came from Dash or MarkDash.
        /// </summary>
        public static bool Invulnerable => Time.time - LastDashTime < InvulnerableSeconds;

        private static float _cooldownUntil;
        private static float _cooldownTotal;
        private bool _usadoEnAire;

        public const float Velocidad = 16f;
        public const float DuracionMk1 = 5f;
        public const float CosteMk1 = 15f;
        public const float EsperaTotalMk = 30f;
        public static readonly Color ColorMk = new Color(0.95f, 0.97f, 1f, 0.80f);
        public static readonly Color SiluetaMk = new Color(0.95f, 0.97f, 1f, 0.18f);

        public static float Espera
        {
            get
            {
                // -1 means hide: no cooldown was ever set, or it ended more than 1.2 s ago.
                // Otherwise the fraction left, e.g. 4 of 10 s gives 0.4, clamped to 0 after the
                // end.
                if (_cooldownTotal <= 0f || _cooldownUntil - Time.time < -1.2f) return -1f;
                return Mathf.Clamp01((_cooldownUntil - Time.time) / _cooldownTotal);
            }
        }

        public static float SegundosRestantes => _cooldownTotal > 0f ? Mathf.Max(0f, _cooldownUntil - Time.time) : 0f;

        private PasoRules.Pago _pagoActual;

        // Duración lineal entre el nivel 1 y el 10.
        private static float Duracion(int l) { return Mathf.Lerp(1.4f, DuracionMk1, Mathf.Clamp01((l - 1) / 9f)); }
        /// <summary>
        /// Lerp from 10 to 15 over levels 1–10; level 4 gives 11.67, and higher levels clamp to 15.
        /// </summary>
        internal static float Coste(int l) { return Mathf.Lerp(10f, CosteMk1, Mathf.Clamp01((l - 1) / 9f)); }

        // Espera en segundos, de EsperaNv4 a EsperaNv10 según el nivel.
        internal static float EsperaDe(int l) { return Mathf.Lerp(MTPasoPlugin.EsperaNv4.Value, MTPasoPlugin.EsperaNv10.Value, Mathf.Clamp01((Mathf.Max(4, l) - 4) / 6f)); }
        /// <summary>
        /// Eitr gives a flat 5 s; stamina gives 60 % of the level duration, e.g. 3 s at level 10.
        /// </summary>
        internal static float DuracionDe(int l, PasoRules.Pago pago) { return pago == PasoRules.Pago.Mk1 ? DuracionMk1 : Duracion(l) * (pago == PasoRules.Pago.Estamina ? 0.6f : 1f); }

        public static void MarkDash()
        {
            Movilidad.MarcarPaso();
        }

        public static bool Activo => Time.time < ActivoHasta;

        public static void Cortar()
        {
            ActivoHasta = -1f;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p != null) Aire.Tick(p);
            if (p != null && (p.IsOnGround() || p.IsSwimming())) _usadoEnAire = false;

            // Air state is reset before the input checks, so landing clears it even while menus
            // are open.
            if (p == null || p.IsDead() || !CanTakeInput()) return;

            if (!MTKeys.Down(MTKeys.Paso)) return;

            HabilidadPaso.Instancia.Usar(p);
        }

        // Un paso por caída: se reinicia al tocar suelo o agua. Si ya se usó en el aire, lo avisa.
        internal bool PuedeEnAire(Player p)
        {
            bool enAire = !p.IsOnGround() && !p.IsSwimming();
            if (!enAire) _usadoEnAire = false;
            if (!enAire || !_usadoEnAire) return true;

            p.Message(MessageHud.MessageType.TopLeft, Core.I18n.Tr.Get("paso_air_used"));
            return false;
        }

        private string _textoEspera;
        private int _decimas = -1;

        // Barra de espera del paso; no se dibuja si el HUD propio está activo.
        private void OnGUI()
        {
            useGUILayout = false;
            if (Core.Interfaz.Hud.Activo) return;
            // Only Repaint draws, so layout and input events add no cost.
            if (Event.current.type != EventType.Repaint) return;

            if (Player.m_localPlayer == null || Hud.instance == null || Menu.IsVisible()) return;
            if (_cooldownTotal <= 0f) return;

            float restante = _cooldownUntil - Time.time;
            if (restante < -1.2f) return;

            float k = MTGui.Scale;
            float ancho = 300f * k;
            float alto = 6f * k;
            float x = Screen.width * 0.5f - ancho / 2f;
            float y = 70f * k;

            if (restante > 0f)
            {
                MTGui.Bar(new Rect(x, y, ancho, alto), 1f - restante / _cooldownTotal, MTGui.Texto);
                // The text is rebuilt only when the tenths change, e.g. 2.34 s gives 24 and shows
                // "2.4".
                int decimas = Mathf.CeilToInt(restante * 10f);
                if (decimas != _decimas || _textoEspera == null)
                {
                    _decimas = decimas;
                    _textoEspera = string.Format(Core.I18n.Tr.Get("paso_cooldown"), (decimas / 10f).ToString("0.0"));
                }
                MTGui.Label(new Rect(x, y + alto, ancho, 18f * k), _textoEspera, 13, MTGui.Texto, TextAnchor.UpperCenter, false);
            }
            else
            {
                MTGui.Label(new Rect(x, y, ancho, 18f * k), Core.I18n.Tr.Get("paso_ready"), 14, MTGui.Oro, TextAnchor.UpperCenter, true);
            }
        }

        // ¿Hay un enemigo vivo delante y a menos de 15 m? Si lo hay, la espera se multiplica por
        // el "rompe distancia".
        internal static bool EnemigoDelante(Player p, Vector3 desde, Vector3 dir)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || !BaseAI.IsEnemy(p, c)) continue;

                Vector3 a = c.transform.position - desde;
                a.y = 0f;
                // 225 is 15 m squared, measured on the flat. A dot above 0.7 with a normalized dir
                // means within roughly 45° of it.
                if (a.sqrMagnitude < 225f && Vector3.Dot(a.normalized, dir) > 0.7f) return true;
            }
            return false;
        }

        private static bool CanTakeInput()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || TextInput.IsVisible()) return false;
            return !Minimap.IsOpen();
        }

        internal void Dash(Player p, int level, PasoRules.Pago pago)
        {
            bool enAire = !p.IsOnGround() && !p.IsSwimming();

            // Cortar is handed over as the callback that can end this displacement.
            Desplazamiento.Empezar("paso_toki", Cortar);
            ActivoHasta = Time.time + DuracionDe(level, pago);
            _pagoActual = pago;

            _rastro = p.transform.position;
            _siguienteRastro = Time.time + RastroSeconds;

            // In-air state is read before the dash starts, so PuedeEnAire blocks a second dash in
            // the same fall.
            if (enAire) _usadoEnAire = true;
            Movilidad.MarcarPaso();

            // Reads the remaining cooldown for the ability into both timers, so the bar starts
            // full.
            _cooldownTotal = Esperas.Restante(p, HabilidadPaso.Instancia);
            _cooldownUntil = Time.time + _cooldownTotal;
        }

        public static Vector3 Direccion(Player p)
        {
            Vector3 dir = Campos.DirMovimiento.Invoke(p);
            dir.y = 0f;

            // Input shorter than 0.1 falls back to the facing direction.
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = p.transform.forward;
                dir.y = 0f;
            }

            return dir.normalized;
        }

        private Vector3 _rastro;
        private float _siguienteRastro;

        private void LateUpdate()
        {
            Player p = Player.m_localPlayer;
            // Samples every 0.1 s, and only while a dash is active.
            if (p == null || !Activo || Time.time < _siguienteRastro) return;

            _siguienteRastro = Time.time + RastroSeconds;
            Vector3 actual = p.transform.position;

            // Solo se dibujan siluetas si se avanzó más de 2 m desde la última; sin siluetas, el
            // rastro sigue siempre al personaje.
            if (MTPasoPlugin.Afterimages.Value)
            {
                if ((actual - _rastro).sqrMagnitude > AfterimageTrailMinSqrMeters)
                    Afterimage.SpawnTrail(p, _rastro, actual, _pagoActual == PasoRules.Pago.Mk1 ? PasoController.SiluetaMk : MTPasoPlugin.AfterimageColor.Value);
            }

            // With afterimages on, the point only advances after 2 m, so short hops add up until a
            // trail is drawn.
            if ((actual - _rastro).sqrMagnitude > AfterimageTrailMinSqrMeters || !MTPasoPlugin.Afterimages.Value) _rastro = actual;
        }
    }

    // Mientras dura el paso, la velocidad horizontal va fija en la dirección de movimiento.
    [HarmonyLib.HarmonyPatch(typeof(Character), "UpdateWalking")]
    public static class PasoMovimientoPatch
    {
        private static void Postfix(Character __instance)
        {
            if (!PasoController.Activo || __instance != Player.m_localPlayer) return;
            Player p = (Player)__instance;

            Rigidbody rb = Campos.Cuerpo.Invoke(p);
            if (rb == null || p.IsAttached() || p.IsDead()) return;

            // Runs after the game's walking update, replacing horizontal speed with 16 m/s along
            // the move direction while keeping vertical speed.
            Vector3 v = PasoController.Direccion(p) * PasoController.Velocidad;
            rb.linearVelocity = new Vector3(v.x, rb.linearVelocity.y, v.z);
        }
    }

    // El jugador local no recibe daño durante los primeros instantes del paso.
    [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    public static class DashInvulnerablePatch
    {
        private static bool Prefix(Character __instance)
        {
            // Returning false skips the original damage handling, but only for the local player
            // while Invulnerable holds. Priority.First puts this prefix before others.
            return __instance != Player.m_localPlayer || !PasoController.Invulnerable;
        }
    }
}
