/*
 * Shows a centered ranking window for a monument using immediate-mode GUI, drawing seven rank rows
 * from RankingPotencias. All state is static, so every instance shares one window: Abrir stores
 * the monument and takes UI focus, and Cerrar clears it, releases focus and briefly blocks clicks.
 * Update and OnGUI do nothing while no monument is set. Update closes the window when the player
 * dies, walks away, opens another menu, or presses Use. OnGUI lays out a frame, a header and the
 * rows, and Fila picks which text to show for a claimed, default or empty rank.
 */
using System;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using UnityEngine;
using PRIRONOR.Potencias.Ranking;

namespace PRIRONOR.Potencias.Components
{
    public class VentanaMonumento : MonoBehaviour
    {
        /// <summary>
        /// A non-null value means the window is open, and its position is the reference for the
        /// 6-unit distance check.
        /// </summary>
        private static Transform _monumento;
        /// <summary>
        /// Time of the last Abrir, so the same Use press that opened the window does not close it
        /// at once.
        /// </summary>
        private static float _abiertaEn;
        /// <summary>
        /// Keeps the Esc registration to a single call for the process lifetime.
        /// </summary>
        private static bool _registrada;

        /// <summary>
        /// The width is the height divided by this, so the frame is taller than it is wide, for
        /// example 900 high by 675 wide.
        /// </summary>
        private const float Proporcion = 4f / 3f;
        /// <summary>
        /// The inner area starts at 14% across and 20% down the frame and covers 72% by 70% of it.
        /// </summary>
        private const float InX = 0.14f;
        private const float InY = 0.2f;
        private const float InAncho = 0.72f;
        private const float InAlto = 0.7f;
        /// <summary>
        /// These positions for the emblem and the text column are fractions of each row's width.
        /// </summary>
        private const float CirculoX = 0.025f;
        private const float CirculoAncho = 0.135f;
        private const float TextoX = 0.18f;
        private const float TextoAncho = 0.77f;

        public static bool Abierta => _monumento != null;

        /// <summary>
        /// Calling this while the window is already open just retargets the monument and restarts
        /// the grace timer.
        /// </summary>
        public static void Abrir(Transform monumento)
        {
            if (!_registrada)
            {
                _registrada = true;
                VentanasEsc.Registrar(() => Abierta, Cerrar);
            }
            _monumento = monumento;
            _abiertaEn = Time.time;
            PRIRONOR.Core.UI.MediadorFocoUI.TomarFoco("VentanaMonumento", Cerrar);
        }

        public static void Cerrar()
        {
            // Update, OnDisable, Esc and the button can all call this, so the guard keeps the
            // focus release and click block to one per close.
            if (_monumento == null) return;
            _monumento = null;
            PRIRONOR.Core.UI.MediadorFocoUI.LiberarFoco("VentanaMonumento");
            // Absorbe el clic o tecla “Usar” remanente.
            BloqueoClic.Bloquear(0.35f);
        }

        private void OnDisable()
        {
            // Because the state is static, disabling any instance closes the shared window.
            Cerrar();
        }

        private void Update()
        {
            if (_monumento == null) return;
            var p = Player.m_localPlayer;
            // The Use check waits 0.3 s after opening to ignore the press that opened it.
            if (p == null || p.IsDead()
                || Vector3.Distance(p.transform.position, _monumento.position) > 6f
                || InventoryGui.IsVisible() || Menu.IsVisible() || global::Console.IsVisible()
                || (Time.time - _abiertaEn > 0.3f && ZInput.GetButtonDown("Use")))
                Cerrar();
        }

        /// <summary>
        /// Returns null for a missing sprite so callers fall back to flat drawing.
        /// </summary>
        private static Texture2D Tex(string nombre)
        {
            var s = Iconos.Get(nombre);
            return s != null ? s.texture : null;
        }

        private void OnGUI()
        {
            if (_monumento == null) return;
            var e = Event.current;
            // Escape is handled and consumed before anything is drawn.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { Cerrar(); VentanasEsc.EscUsado(); e.Use(); return; }
            int prevD = GUI.depth;
            var prevC = GUI.color;
            try
            {
            GUI.depth = -50;

            var arte = Tex("ui_monumento_losa_v2");
            float ui = MTGui.Scale;
            // With a 1080-pixel screen and a scale of 1, the height is min(1056, 900) = 900,
            // giving a width of 675.
            float alto = Mathf.Min(Screen.height - 24f, 900f * ui);
            float ancho = alto / Proporcion;
            var marco = new Rect((Screen.width - ancho) / 2f, (Screen.height - alto) / 2f, ancho, alto);
            if (arte != null) GUI.DrawTexture(marco, arte, ScaleMode.StretchToFill, true);
            else MTGui.Panel(marco);

            var tarima = new Rect(marco.x + marco.width * InX, marco.y + marco.height * InY,
                marco.width * InAncho, marco.height * InAlto);
            // Ratio to the 900-high design; every fixed size below is multiplied by it, and font
            // sizes are also divided by ui.
            float baseAlto = alto / 900f;
            var cerrarRect = new Rect(tarima.xMax - 36f * baseAlto, tarima.y, 36f * baseAlto, 36f * baseAlto);
            MTGui.Label(cerrarRect, "×", Mathf.RoundToInt(22f * baseAlto / ui), MTGui.Texto, TextAnchor.MiddleCenter, false);
            // An invisible button over the × label. Returning early still runs finally, which
            // restores the depth and color.
            if (GUI.Button(cerrarRect, GUIContent.none, GUIStyle.none)) { Cerrar(); return; }
            MTGui.LabelWrap(new Rect(tarima.x, tarima.y, tarima.width - 46f * baseAlto, 52f * baseAlto), Tr.Get("potencias_monumento_name"),
                Mathf.RoundToInt(22f * baseAlto / ui), MTGui.Texto, TextAnchor.MiddleLeft, true);
            MTGui.LabelWrap(new Rect(tarima.x, tarima.y + 54f * baseAlto, tarima.width, 38f * baseAlto),
                Tr.Get("potencias_monumento_sub"), Mathf.RoundToInt(14f * baseAlto / ui), MTGui.Gris, TextAnchor.MiddleLeft, false);

            // Rangos 1-7, de menor a superior.
            const float restoTitulo = 104f;
            const float restoPie = 36f;
            float filasY = tarima.y + restoTitulo * baseAlto;
            // Rows share the space between the 104-unit header and the 36-unit footer. For
            // example, a height of 630 at ratio 1 gives (630 - 104 - 36) / 7 = 70 per row, each
            // drawn at 96% to leave gaps.
            float filaAlto = (tarima.yMax - filasY - restoPie * baseAlto) / 7f;
            float filaAncho = tarima.width;
            for (int r = 1; r <= 7; r++)
                Fila(new Rect(tarima.center.x - filaAncho / 2f,
                    filasY + (r - 1) * filaAlto, filaAncho, filaAlto * 0.96f), r, baseAlto, ui);
            MTGui.Label(new Rect(tarima.x, tarima.yMax - 18f * baseAlto, tarima.width, 16f * baseAlto),
                Tr.Get("potencias_monumento_close"), Mathf.RoundToInt(11f * baseAlto / ui), MTGui.Gris, TextAnchor.MiddleCenter, false);
            }
            finally
            {
                // Los colores de este overlay no deben contaminar al juego ni a otros mods.
                GUI.depth = prevD;
                GUI.color = prevC;
            }
        }

        private static void Fila(Rect f, int rango, float k, float s)
        {
            // A true result means the rank is claimed, and it fills in the player and the day.
            string jugador; int dia; bool claim = RankingPotencias.LeerClave(rango, out jugador, out dia);
            var arte = Tex("ui_monumento_fila_lite_v2");
            if (arte != null) GUI.DrawTexture(f, arte, ScaleMode.StretchToFill, true);
            else { GUI.color = new Color(1, 1, 1, 0.08f); GUI.DrawTexture(f, Texture2D.whiteTexture); GUI.color = Color.white; }
            // A gold overlay marks claimed ranks, and the color is reset to white afterwards.
            if (claim) { GUI.color = new Color(0.95f, 0.78f, 0.40f, 0.16f); GUI.DrawTexture(f, Texture2D.whiteTexture); GUI.color = Color.white; }

            // The emblem is a square whose side is 13.5% of the row width, centered vertically.
            float skoll = f.width * CirculoAncho;
            EmblemasMonumento.Dibujar(new Rect(f.x + f.width * CirculoX, f.center.y - skoll/2f, skoll, skoll), rango);
            float x = f.x + f.width * TextoX, w = f.width * TextoAncho;
            MTGui.Label(new Rect(x, f.y + f.height*0.12f, w, f.height*0.38f),
                rango + " · " + RankingPotencias.Titulo(rango), Mathf.RoundToInt(18f * k / s), new Color(.87f,.74f,.48f), TextAnchor.MiddleLeft, true);
            string linea;
            Color col;
            // The text is the claimant and day in green, else a default holder in blue, else an
            // unclaimed notice in gray.
            if (claim) { linea = jugador + "  " + Tr.Get("potencias_rank_day", dia); col = new Color(.5f,1f,.5f); }
            else
            {
                string def = RankingPotencias.PortadorPorDefecto(rango);
                if (!string.IsNullOrEmpty(def)) { linea = def + "  " + Tr.Get("potencias_rank_default"); col = new Color(.65f,.80f,.94f); }
                else { linea = Tr.Get("potencias_rank_unclaimed"); col = MTGui.Gris; }
            }
            MTGui.LabelWrap(new Rect(x, f.y + f.height*0.52f, w, f.height*0.44f), linea, Mathf.RoundToInt(14f * k / s), col, TextAnchor.MiddleLeft, false);
        }
    }
}
