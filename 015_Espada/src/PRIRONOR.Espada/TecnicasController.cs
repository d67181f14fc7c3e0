/*
 * Checks the local player's learned techniques once per second and draws their shortcut HUD.
 * Update runs a one-second countdown in _revisar and calls Tecnicas.RevisarAprendidas each time it
 * expires. OnGUI draws only on the repaint pass and only when PuedeUsarAtajos allows it. When the
 * arts bar is visible, it draws just the loaded techniques under that bar. Otherwise it draws a
 * right-edge column of Alt+number slots, with the loaded techniques below it. Cargadas places the
 * loaded techniques in a row above the Eitr bar when that fits on screen, and in a column at the
 * given point otherwise.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core.I18n;
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Rueda;
using PRIRONOR.Core.Interfaz;
using PRIRONOR.Core.Barra;

namespace PRIRONOR.Espada
{
    // Revisa las técnicas aprendidas cada segundo y pinta su HUD de atajos.
    public class TecnicasController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the latest controller to wake; nothing here clears it.
        /// </summary>
        public static TecnicasController Instance { get; private set; }

        /// <summary>
        /// Seconds left until the next learned-technique check. It starts at 0, so the first Update
        /// with a living player checks at once.
        /// </summary>
        private float _revisar;

        private void Awake()
        {
            Instance = this;
        }

        public static bool AltHeld() => ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt);

        // Los atajos rápidos de técnicas se usan mirando al juego, no tecleando en un
        // cuadro de texto, reemplazando un menú ni con otra ventana abierta.
        public static bool PuedeUsarAtajos(Player p) =>
            MTEspadaPlugin.AtajosTecnicas.Value && p != null && p == Player.m_localPlayer
            && !p.IsDead() && Maestria.Armed(p) && !RuedaHabilidades.Abierta && !DiarioVentana.Abierto
            && !(DiarioVentana.OtroMenuAbierto?.Invoke() ?? false)
            && (Chat.instance == null || !Chat.instance.HasFocus())
            && !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible()
            && !TextInput.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible();

        private void Update()
        {
            Player p = Player.m_localPlayer;
            // While there is no living player the countdown is paused, so it picks up where it
            // stopped.
            if (p == null || p.IsDead())
                return;

            _revisar -= Time.deltaTime;
            if (_revisar <= 0f)
            {
                // The timer is reset to a full second instead of adding to it, so a long frame
                // never causes several checks in a row.
                _revisar = 1f;
                Tecnicas.RevisarAprendidas(p);
            }
        }

        private static readonly KeyCode[] Numeros =
        {
            KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5
        };

        // Los atajos van en una columna centrada a la derecha de la pantalla.
        private void OnGUI()
        {
            // Turning off GUILayout means OnGUI gets no Layout events; only absolute Rect drawing
            // is used below.
            useGUILayout = false;
            Player p = Player.m_localPlayer;
            if (PRIRONOR.Core.Interfaz.Hud.Activo)
                return;
            // Input and layout events return here, so the whole HUD is built once per repaint.
            if (Event.current.type != EventType.Repaint || !MTEspadaPlugin.HudTecnicas.Value
                || !PuedeUsarAtajos(p))
                return;

            Tecnica[] atajo = Tecnicas.Atajo(p);
            // Every size below is multiplied by this UI scale: slots are 56 units with 6 units
            // between them.
            float eu = MTGui.Scale;
            float cs = 56f * eu, pad = 6f * eu;

            // Con la barra de artes visible, las técnicas cargadas se pintan bajo ella.
            if (BarraArtesHud.Visible)
            {
                Rect ba = BarraArtesHud.Ocupa;
                Cargadas(p, ba.x, ba.yMax + 10f * eu, eu);
                return;
            }

            // n is the index of the last assigned slot plus one, so empty slots before it still
            // get a panel. For example, {A, Ninguna, B, Ninguna, Ninguna} gives n = 3.
            int n = 0;
            for (int i = 0; i < atajo.Length; i++)
                if (atajo[i] != Tecnica.Ninguna)
                    n = i + 1;

            // The column is centred vertically using its full height cs*n + pad*(n-1). With scale
            // 1, n = 3 and a height of 1080, that height is 180 and y0 = 450.
            float x = Screen.width - cs - 24f * eu, y0 = (Screen.height - (cs * n + pad * (n - 1))) / 2f;
            // Loaded techniques start 10 units below the last slot: 450 + 3*62 + 10 = 646 in the
            // example above. With no slots they start at mid-screen.
            Cargadas(p, x, n == 0 ? Screen.height / 2f : y0 + n * (cs + pad) + 10f * eu, eu);
            if (n == 0)
                return;

            // The hint for the techniques key goes above the column and is shown only when a key
            // is bound.
            KeyCode clave = MTKeys.Tecnicas.Value;
            if (clave != KeyCode.None)
                MTGui.Label(new Rect(x - 60f * eu, y0 - 24f * eu, cs + 60f * eu, 20f * eu),
                    Tr.Get("espada_hud_techniques_key", clave.ToString()), 13, MTGui.Oro, TextAnchor.LowerRight, true);

            for (int i = 0; i < n; i++)
            {
                Rect r = new Rect(x, y0 + i * (cs + pad), cs, cs);
                MTGui.Panel(r);
                // An unassigned slot, or one whose Def returns null, is drawn as an empty panel
                // with only its Alt label.
                DefTecnica d = atajo[i] != Tecnica.Ninguna ? Tecnicas.Def(atajo[i]) : null;
                if (d != null)
                {
                    // Técnica asignada a un atajo: icono, o su nombre si no lo tiene.
                    float espera = Esperas.Restante(p, d);
                    // Ready means the cooldown has ended and the equipped weapon suits the
                    // technique. Otherwise the icon is drawn at 0.4 alpha, or the name in grey.
                    bool lista = espera <= 0f && Tecnicas.ArmaValida(p, d);

                    Sprite icono = d.Icono;
                    Rect ic = new Rect(r.x + 4f * eu, r.y + 4f * eu, r.width - 8f * eu, r.height - 8f * eu);
                    if (icono != null)
                        MTGui.Icon(ic, icono, lista ? 1f : 0.4f);
                    else
                        MTGui.Label(ic, d.Nombre, 10, lista ? MTGui.Texto : MTGui.Gris, TextAnchor.MiddleCenter);

                    // The bar fills as the cooldown runs out, using 1 minus the fraction Esperas
                    // reports.
                    if (espera > 0f)
                        MTGui.Bar(new Rect(r.x + 5f * eu, r.yMax - 8f * eu, r.width - 10f * eu, 4f * eu),
                            1f - Esperas.Fraccion(p, d), d.Color);
                    // The diamond marks a technique that is currently loaded.
                    if (Preparadas.Contiene(p, d))
                        MTGui.Label(new Rect(r.x, r.yMax - 20f * eu, r.width - 4f * eu, 18f * eu), "◆",
                            16, MTGui.Oro, TextAnchor.LowerRight, true);
                }

                MTGui.Label(new Rect(r.x + 4f * eu, r.y + 2f * eu, r.width - 6f * eu, 18f * eu),
                    "Alt+" + (i + 1), 12, MTGui.Oro, TextAnchor.UpperLeft, true);
            }
        }

        // Las técnicas cargadas (Preparadas): en fila sobre la barra de Eitr, o en
        // columna en el punto dado si esa barra está oculta.
        private static readonly Vector3[] Esquinas = new Vector3[4];

        private static void Cargadas(Player p, float x, float y, float s)
        {
            // With nothing loaded, nothing is drawn, whatever the layout.
            IList<Habilidad> prep = Preparadas.Lista(p);
            if (prep.Count == 0)
                return;

            float cs = 44f * s, pad = 6f * s;
            bool horizontal = false;
            RectTransform vida = Hud.instance != null ? Hud.instance.m_eitrBarRoot : null;
            if (vida != null && vida.gameObject.activeInHierarchy)
            {
                // Las esquinas llegan en coordenadas de pantalla de Unity (origen abajo):
                // la parte de arriba es Screen.height menos el mayor eje y.
                vida.GetWorldCorners(Esquinas);
                // GetWorldCorners fills corner 0 as bottom-left and corner 2 as top-right.
                float izq = Mathf.Min(Esquinas[0].x, Esquinas[2].x);
                float arriba = Screen.height - Mathf.Max(Esquinas[0].y, Esquinas[2].y);

                float ancho = prep.Count * cs + (prep.Count - 1) * pad;
                // The row is centred over the bar and clamped so that its left edge lies between 0
                // and the screen width minus the row width.
                x = Mathf.Clamp((Esquinas[0].x + Esquinas[2].x) / 2f - ancho / 2f, 0f, Screen.width - ancho);
                // The row sits cs + 24 units above the bar's top, which leaves room for the labels
                // under each panel.
                y = arriba - cs - 24f * s;
                // A row is used only when it would start below the top of the screen and the bar's
                // left edge is on screen.
                horizontal = y > 0f && izq >= 0f;
            }

            for (int i = 0; i < prep.Count; i++)
            {
                Habilidad h = prep[i];
                // In column mode each panel's right edge lines up with a 56-unit shortcut slot.
                // Rows are cs + 22 units apart so that each label fits below its panel.
                Rect c = horizontal ? new Rect(x + i * (cs + pad), y, cs, cs)
                    : new Rect(x + 56f * s - cs, y + i * (cs + 22f * s), cs, cs);
                MTGui.Panel(c);
                Rect ic = new Rect(c.x + 3f * s, c.y + 3f * s, c.width - 6f * s, c.height - 6f * s);
                if (h.Icono != null)
                    MTGui.Icon(ic, h.Icono, 1f);
                else
                    MTGui.Label(ic, h.Nombre, 9, MTGui.Texto, TextAnchor.MiddleCenter);

                // La etiqueta del atajo va bajo el panel.
                string etiq = HudEspada.Texto(Preparadas.Etiqueta(p, i));
                if (horizontal)
                    MTGui.Label(new Rect(c.x - 30f * s, c.yMax + 2f * s, c.width + 60f * s, 18f * s), etiq, 11,
                        MTGui.Oro, TextAnchor.UpperCenter, true);
                else
                    MTGui.Label(new Rect(c.x - 70f * s, c.yMax, c.width + 70f * s, 18f * s), etiq, 12,
                        MTGui.Oro, TextAnchor.UpperRight, true);
            }
        }
    }
}
