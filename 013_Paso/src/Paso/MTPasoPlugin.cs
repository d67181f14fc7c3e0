using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Core;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Interfaz;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Paso
{
    /// <summary>
    /// Paso — Dash imbuido con Toki/Mk-I. Coste, duración y espera dependen del nivel de tōki;
    /// los Dashes seguidos encarecen y alargan el siguiente.
    /// </summary>
    [BepInPlugin(Guid, "MT Paso", Version)]
    [BepInDependency("mushokutensei.core")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public class MTPasoPlugin : BaseUnityPlugin
    {
        public const string Guid = "mushokutensei.paso";
        // 2.5.0: Paso migrado a Habilidades/ acto único.
        // 2.5.0: dominio de la familia Paso forzado al tope.
        // 2.5.1: activación en archivo propio (HabilidadPaso), atajo en [Comandos].
        public const string Version = "2.5.3";
        /// <summary>
        /// Button name registered with InputManager in Awake.
        /// </summary>
        public const string ButtonName = "MT_Paso"; // InputManager

        public static ConfigEntry<bool> Afterimages, LineasVelocidad, SinManto;
        public static ConfigEntry<UnityEngine.Color> AfterimageColor;
        // Afinables de admin.
        public static ConfigEntry<float> EsperaNv4, EsperaNv10, RompeDistancia,
                                          CansancioVentana, CansancioCoste, CansancioEspera;
        public static ConfigEntry<int> CansancioMax;

        private ConfigEntry<float> Admin(string seccion, string clave, float valor, string texto) =>
            Config.Bind(seccion, clave, valor, new ConfigDescription(texto,
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

        /// <summary>
        /// Texts are loaded first. Config entries are bound before the controller and HUD provider
        /// are added, because both read them.
        /// </summary>
        private void Awake()
        {
            // Textos primero, desde la carpeta de la DLL.
            Tr.Load(typeof(MTPasoPlugin).Assembly,
                System.IO.Path.GetDirectoryName(Info.Location));
            Afterimages = Config.Bind("Visual", "ImagenesResiduales", true,
                "Draw afterimage silhouettes during the Tōki Step.");
            // Azul, como el icono del Paso.
            AfterimageColor = Config.Bind("Visual", "ColorSiluetas", new UnityEngine.Color(0.35f, 0.75f, 1f, 0.24f),
                "Silhouette color (alpha is transparency). Blue, like the Step icon.");
            // El ámbar por defecto de versiones anteriores se migra al azul.
            UnityEngine.Color c = AfterimageColor.Value;
            // Only the exact old amber (1, 0.6, 0.2, within 0.01) is replaced. Alpha is ignored,
            // and any other custom colour is kept.
            if (Mathf.Abs(c.r - 1f) < 0.01f && Mathf.Abs(c.g - 0.6f) < 0.01f && Mathf.Abs(c.b - 0.2f) < 0.01f)
                AfterimageColor.Value = new UnityEngine.Color(0.35f, 0.75f, 1f, 0.24f);
            LineasVelocidad = Config.Bind("Visual", "LineasVelocidad", true,
                "Speed lines on the character when running with the tōki mantle and during the Step.");
            SinManto = Config.Bind("Juego", "PasoSinMantoPermitido", false,
                new ConfigDescription("true = without the tōki mantle on, the Dash still works at 60 % duration paying stamina. false (default) = no mantle, no Dash (MK-I still works).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            EsperaNv4 = Admin("Enfriamiento", "EsperaNv4", 15f,
                "Seconds of cooldown after the Dash ends, at tōki Lv 4 (counts from the end of the Dash).");
            EsperaNv10 = Admin("Enfriamiento", "EsperaNv10", 10f,
                "Seconds of cooldown after the Dash ends, at tōki Lv 10 (levels in between, linear).");
            RompeDistancia = Admin("Enfriamiento", "RompeDistancia", 0.7f,
                "Tōki Lv 7+: dashing at an enemy within 15 m multiplies the cooldown by this (0.7 = −30 %).");
            CansancioVentana = Admin("Cansancio", "Ventana", 30f,
                "A Dash within these seconds of the previous one counts as «in a row». Without dashing for this long, fatigue resets.");
            CansancioCoste = Admin("Cansancio", "CostePorSeguido", 0.5f,
                "Extra tōki cost per Dash in a row (0.5: 2nd ×1.5, 3rd ×2).");
            CansancioEspera = Admin("Cansancio", "EsperaPorSeguido", 5f,
                "Extra cooldown seconds per Dash in a row (5: 2nd +5 s, 3rd +10 s).");
            CansancioMax = Config.Bind("Cansancio", "MaxSeguidos", 3,
                new ConfigDescription("Dashes in a row before the body gives out: no more Dash until the window passes. 0 = no limit.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            InputManager.Instance.AddButton(Guid, new ButtonConfig
            {
                Name = ButtonName, Key = KeyCode.F, ActiveInCustomGUI = false
            });
            gameObject.AddComponent<PasoController>();
            // La activación vive en su archivo (HabilidadPaso).
            Catalogo.Registrar(HabilidadPaso.Instancia);
            gameObject.AddComponent<VelocidadLineas>();
            // La barra de enfriamiento del Dash en el HUD común.
            PRIRONOR.Core.Interfaz.Hud.Registrar(new ProveedorHud { Id = "paso", Prioridad = 20, Llenar = (p, e) => {
                // The bar shows when the player knows the Step and has some way to pay, or while a
                // cooldown is still on screen.
                e.PasoVisible = HabilidadPaso.Instancia.Conoce(p) &&
                    (Manto.Active || Topes.Mk1(p) || SinManto.Value ||
                     PasoController.Espera > 0f);
                // -1 tells the HUD there is no bar.
                e.PasoEspera = e.PasoVisible ? PasoController.Espera : -1f;
                e.PasoSegundos = e.PasoVisible ? PasoController.SegundosRestantes : 0f;
            } });
            Parches.Aplicar(Guid, GetType().Assembly, Logger);
            Logger.LogInfo("MT Paso 2.5.3 cargado");
        }
    }

    /// <summary>Dash imbuido + silueta evasiva.</summary>
    public class PasoController : MonoBehaviour
    {
        /// <summary>
        /// Invulnerable stays true for this long after LastDashTime, which MarkDash also sets.
        /// </summary>
        private const float InvulnerableSeconds = 0.15f; // solo trampa direccional (CVT §25.3), no evasión real
        internal static PasoController Instance { get; private set; }
        /// <summary>
        /// Far in the past so Invulnerable starts false.
        /// </summary>
        public static float LastDashTime { get; private set; } = -9999f;
        public static bool Invulnerable => Time.time - LastDashTime < InvulnerableSeconds;

        /// <summary>
        /// -1 keeps Activo false at start; Cortar sets it back to end a dash at once.
        /// </summary>
        public static float ActivoHasta { get; private set; } = -1f; // dash en curso
        public static bool Activo => Time.time < ActivoHasta;
        public static void Cortar() => ActivoHasta = -1f; // corta el dash en curso

        // Enfriamiento = nivel de toki en ese momento: 15 s en Lv 4 → 10 s en Lv 10, lineal
        // entre medias (los MTPasoPlugin.EsperaNv*.Value). MK-I: 4 s.
        private static float _cooldownUntil, _cooldownTotal;
        /// <summary>
        /// -1 never matches a real count, so the first draw always formats the text.
        /// </summary>
        private int _decimas = -1;      // decimales ya formateados (ver OnGUI)
        private string _textoEspera;
        private bool _usadoEnAire; // un dash por salto: se resetea al aterrizar/nadar
        // Velocidad horizontal del dash (m/s).
        public const float Velocidad = 16f;
        // Mk-I: dash de 4 s, 15 de eitr y enfriamiento de 4 s tras su fin.
        public const float DuracionMk1 = 4f;
        public const float CosteMk1 = 15f;
        public const float EnfriamientoMk1 = 4f;

        // Fracción de espera que queda (-1 sin barra; «listo» se ve 1,2 s tras acabar).
        public static float Espera => _cooldownTotal > 0f && _cooldownUntil - Time.time >= -1.2f
            ? Mathf.Clamp01((_cooldownUntil - Time.time) / _cooldownTotal) : -1f;
        public static float SegundosRestantes => _cooldownTotal > 0f ? Mathf.Max(0f, _cooldownUntil - Time.time) : 0f;

        /// <summary>
        /// Lerp clamps, so levels below 4 act as 4 and levels above 10 act as 10. Lv 7 gives 2.15
        /// s.
        /// </summary>
        private static float Duracion(int l) => Mathf.Lerp(0.8f, 3.5f, (l - 4) / 6f); // 0.8 … 3.5
        /// <summary>
        /// 12 at Lv 4 rising to 15 at Lv 10; Lv 7 costs 13.5.
        /// </summary>
        internal static float Coste(int l) => Mathf.Lerp(12f, CosteMk1, (l - 4) / 6f);
        /// <summary>
        /// The defaults give 15 s at Lv 4, 12.5 s at Lv 7 and 10 s at Lv 10.
        /// </summary>
        internal static float EsperaDe(int l) => Mathf.Lerp(MTPasoPlugin.EsperaNv4.Value, MTPasoPlugin.EsperaNv10.Value, (l - 4) / 6f);
        internal static float DuracionDe(int l, PasoRules.Pago pago) =>
            pago == PasoRules.Pago.Mk1 ? DuracionMk1 : Duracion(l) * (pago == PasoRules.Pago.Estamina ? 0.6f : 1f);
        // Marca el último dash (también el impulso de Aire) sin arrancar el del controlador,
        // que avanza moviendo al jugador cada frame.
        public static void MarkDash() => LastDashTime = Time.time;
        private Vector3 _rastro;
        private float _siguienteRastro;
        private void Awake() => Instance = this;

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p != null) Aire.Tick(p); // los impulsos aéreos se rearman al aterrizar
            // Reset every frame, not only on a dash attempt, so landing rearms the air dash.
            if (p != null && (p.IsOnGround() || p.IsSwimming())) _usadoEnAire = false;
            if (p == null || p.IsDead() || !CanTakeInput()) return;
            if (!MTKeys.Down(MTKeys.Paso)) return;
            HabilidadPaso.Instancia.Usar(p);
        }

        // Un dash en el aire por salto: se rearma al tocar suelo o nadar.
        internal bool PuedeEnAire(Player p)
        {
            bool aire = !p.IsOnGround() && !p.IsSwimming();
            if (!aire) _usadoEnAire = false;
            // On ground or swimming the dash is always allowed; in the air only the first one
            // passes.
            if (!aire || !_usadoEnAire) return true;
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("paso_air_used"));
            return false;
        }

        private void OnGUI()
        {
            useGUILayout = false;
            // Draws its own bar only when the shared HUD is off, and only on Repaint so it is
            // drawn once per frame.
            if (!PRIRONOR.Core.Interfaz.Hud.Activo && Event.current.type == EventType.Repaint && Player.m_localPlayer != null &&
                Hud.instance != null && !Menu.IsVisible() &&
                _cooldownTotal > 0f)
            {
                float restante = _cooldownUntil - Time.time;
                if (restante >= -1.2f) // tras acabar la espera, «listo» se ve 1,2 s
                {
                    float f = MTGui.Scale; // barra del Dash: misma escala que la del HUD
                    float w = 300f * f, barH = 6f * f;
                    float x = Screen.width * 0.5f - w / 2, y = 70f * f;
                    if (restante > 0f)
                    {
                        // Fills from empty to full as the wait runs down.
                        MTGui.Bar(new Rect(x, y, w, barH), 1f - restante / _cooldownTotal, MTGui.Texto);
                        // El texto se rehace solo al cambiar de décima.
                        int decimas = Mathf.CeilToInt(restante * 10f);
                        if (decimas != _decimas || _textoEspera == null)
                        {
                            _decimas = decimas;
                            _textoEspera = string.Format(Tr.Get("paso_cooldown"), (decimas / 10f).ToString("0.0"));
                        }
                        MTGui.Label(new Rect(x, y + barH, w, 18f * f), _textoEspera, 13, MTGui.Texto, TextAnchor.UpperCenter, false);
                    }
                    else
                        MTGui.Label(new Rect(x, y, w, 18f * f), Tr.Get("paso_ready"), 14, MTGui.Oro, TextAnchor.UpperCenter, true);
                }
            }
        }

        // Pasar hacia un enemigo a <15 m (≈1 s andando) — Toki 7 «rompe distancia» (tabla maestra Pasos §5).
        internal static bool EnemigoDelante(Player p, Vector3 desde, Vector3 dir)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || !BaseAI.IsEnemy(p, c)) continue;
                Vector3 rel = c.transform.position - desde; rel.y = 0f;
                // 225 is 15 m squared. A dot above 0.7 keeps targets within about 45° of the
                // direction, with height flattened out.
                if (rel.sqrMagnitude < 225f && Vector3.Dot(rel.normalized, dir) > 0.7f) return true; // 15 m
            }
            return false;
        }

        private static bool CanTakeInput()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            return !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() &&
                   !TextInput.IsVisible() && !Minimap.IsOpen();
        }

        internal void Dash(Player p, int level, PasoRules.Pago pago)
        {
            bool aire = !p.IsOnGround() && !p.IsSwimming();
            PRIRONOR.Core.Habilidades.Desplazamiento.Empezar("paso_toki", Cortar); // autoridad durante el dash
            ActivoHasta = Time.time + DuracionDe(level, pago);
            _rastro = p.transform.position;
            _siguienteRastro = Time.time + 0.08f;
            // Only an airborne dash uses up the jump's air dash.
            if (aire) _usadoEnAire = true;
            LastDashTime = Time.time;
            // La espera total la da el catálogo (EnfriamientoPara).
            _cooldownTotal = PRIRONOR.Core.Habilidades.Esperas.Restante(p, HabilidadPaso.Instancia);
            _cooldownUntil = Time.time + _cooldownTotal;
        }

        /// <summary>
        /// Horizontal unit vector of the movement input, falling back to facing when the input is
        /// under 0.1 in magnitude.
        /// </summary>
        public static Vector3 Direccion(Player p)
        {
            Vector3 d = Campos.DirMovimiento(p);
            d.y = 0f;
            if (d.sqrMagnitude < 0.01f)
            {
                d = p.transform.forward;
                d.y = 0f;
            }
            return d.normalized;
        }

        private void LateUpdate()
        {
            Player p = Player.m_localPlayer;
            // Afterimages are sampled every 0.08 s, and only while a dash runs.
            if (p == null || !Activo || Time.time < _siguienteRastro) return;
            _siguienteRastro = Time.time + 0.08f;
            Vector3 pos = p.transform.position;
            // Skips segments shorter than about 0.71 m (0.5 squared).
            if (MTPasoPlugin.Afterimages.Value && (pos - _rastro).sqrMagnitude > 0.5f)
                Afterimage.SpawnTrail(p, _rastro, pos, MTPasoPlugin.AfterimageColor.Value);
            // Updated even with afterimages off, so turning them on mid-dash does not draw one
            // long segment.
            _rastro = pos;
        }
    }

    /// <summary>Velocidad horizontal imbuida durante el dash.</summary>
    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    public static class PasoMovimientoPatch
    {
        /// <summary>
        /// Runs after the game's walking update and overrides only horizontal velocity. Vertical
        /// speed is kept for gravity and jumps.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            // Only the local player passes, which keeps the cast below valid.
            if (!PasoController.Activo || __instance != Player.m_localPlayer) return;
            Player p = (Player)__instance;
            Rigidbody body = Campos.Cuerpo(p);
            if (body == null || p.IsAttached() || p.IsDead()) return;
            Vector3 dash = PasoController.Direccion(p) * PasoController.Velocidad;
            // At 16 m/s a Lv 4 dash covers about 12.8 m and a MK-I dash 64 m.
            body.linearVelocity = new Vector3(dash.x, body.linearVelocity.y, dash.z);
        }
    }
}
