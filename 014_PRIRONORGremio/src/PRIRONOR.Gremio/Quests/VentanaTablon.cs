/*
 * Shows the guild board as an IMGUI window with seven tabs. Abrir checks affiliation, remembers
 * the board's transform, opens every tab so each one refreshes, and takes UI focus with Cerrar as
 * its release callback. Update closes the window when the player dies, moves more than 6 units
 * away, or the inventory, menu or console appear. OnGUI handles Escape and draws the header and a
 * tab row scaled to fit. It also draws the active tab's content with its action strip, a back
 * button and a hint footer.
 */
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Mapa;
using PRIRONOR.Core.Registro;
using PRIRONOR.Core.UI;
using PRIRONOR.Gremio.Correo;
using UnityEngine;

namespace PRIRONOR.Gremio.Quests
{
    /// El tablón del gremio: una ventana con una pestaña por cada sección.
    public sealed class VentanaTablon : MonoBehaviour
    {
        private const float Ancho = 720f;
        private const float Alto = 500f;
        private const float Distancia = 6f;
        // Índice de la clasificación dentro de las pestañas: se abre de un salto
        // sin pasar por los contratos.
        private const int Clasificacion = 5;

        private static readonly IPestanaTablon[] Pestanas =
        {
            new PestanaContratos(), new PRIRONOR.Gremio.Bolsa.PestanaAnuncios(), new HojaSeBuscan(), new PRIRONOR.Gremio.Expediciones.PestanaExpediciones(),
            new PestanaNoticias(), new HojaClasificacion(), new PestanaCorreo()
        };
        /// <summary>
        /// One texture per tab, indexed like Pestanas and filled in Awake.
        /// </summary>
        private static readonly Texture2D[] IconosPestana = new Texture2D[Pestanas.Length];
        private static Transform _tablon;
        private static bool _abierta;
        private static int _pestana;

        public static bool Abierta { get { return _abierta; } }
        /// Dónde está el tablón abierto; null si la ventana está cerrada.
        internal static Vector3? Ubicacion { get { return _abierta && _tablon != null ? (Vector3?)_tablon.position : null; } }

        private void Awake()
        {
            for (int i = 0; i < Pestanas.Length; i++) { IconosPestana[i] = Iconos.Textura(Pestanas[i].Icono); }
        }

        public static void Abrir(Transform tablon, bool clasificacion)
        {
            Player p = Player.m_localPlayer;
            // Without a local player, or if the affiliation check fails, the window stays closed.
            if (p == null || !Afiliacion.Comprobar(p)) { return; }
            _tablon = tablon;
            _abierta = true;
            _pestana = clasificacion ? Clasificacion : 0;
            // Every tab is opened, not only the visible one, and the tab row opens a tab again
            // when it is switched to.
            for (int i = 0; i < Pestanas.Length; i++) { Pestanas[i].Abrir(p); }
            MediadorFocoUI.TomarFoco("VentanaTablon", Cerrar);
        }

        public static void Cerrar()
        {
            // Repeated calls are harmless, since Update, OnDisable, Escape and the focus mediator
            // may all call it.
            if (!_abierta) { return; }
            _abierta = false;
            _tablon = null;
            MediadorFocoUI.LiberarFoco("VentanaTablon");
            // Clicks are blocked for 0.35 seconds after closing.
            BloqueoClic.Bloquear(0.35f);
        }

        public static void VolverOCerrar()
        {
            Cerrar();
        }

        private void OnDisable()
        {
            Cerrar();
        }

        private void Update()
        {
            if (!Abierta) { return; }
            Player p = Player.m_localPlayer;
            // For example, a player standing 6.5 units from the board closes the window.
            if (_tablon == null || p == null || p.IsDead()
                || Vector3.Distance(p.transform.position, _tablon.position) > Distancia
                || InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible())
            {
                Cerrar();
            }
        }

        private void OnGUI()
        {
            if (!Abierta || Player.m_localPlayer == null) { return; }
            Event ev = Event.current;
            // Escape is reported to VentanasEsc and consumed, so nothing else in this GUI pass
            // handles it.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                VolverOCerrar();
                PRIRONOR.Core.VentanasEsc.EscUsado();
                ev.Use();
                return;
            }
            // The previous GUI depth is restored in finally, even after an early return or an
            // exception.
            int prev = GUI.depth;
            try
            {
                GUI.depth = -50;
                Player p = Player.m_localPlayer;
                IPestanaTablon pestana = Pestanas[_pestana];
                float anchoIdeal = UiPergamino.Px(Ancho, 1f);
                float altoIdeal = UiPergamino.Px(Alto, 1f);
                float s = PanelServicio.Escala(anchoIdeal, altoIdeal);
                Rect ventana = UiPergamino.Ventana(PanelServicio.Centrado(anchoIdeal, altoIdeal, s), s);
                float cy = ventana.y + UiPergamino.Cabecera(ventana, s, IconosPestana[_pestana], pestana.Titulo, pestana.Subtitulo(p), null);
                float tancho = 0f;
                for (int i = 0; i < Pestanas.Length; i++)
                {
                    tancho += UiPergamino.Ancho(Pestanas[i].Etiqueta, Letra.Pestana, s) + UiPergamino.Px(25f, s);
                }
                // Tabs shrink only when their total width exceeds the window; for example, 900 px
                // of tabs in a 720 px window scale by 0.8.
                float tu = s * Mathf.Min(1f, ventana.width / Mathf.Max(1f, tancho));
                float tx = ventana.x + UiPergamino.Px(6f, s);
                for (int i = 0; i < Pestanas.Length; i++)
                {
                    // Clicking a different tab selects it and opens it again; clicking the current
                    // tab does nothing.
                    if (UiPergamino.Pestana(ref tx, cy, Pestanas[i].Etiqueta, i == _pestana, tu) && i != _pestana)
                    {
                        _pestana = i;
                        Pestanas[i].Abrir(p);
                    }
                }
                cy += UiPergamino.Px(25f, tu) - UiPergamino.Linea(tu);
                float abajo = UiPergamino.Px(56f, s);
                Rect zona = UiPergamino.Panel(new Rect(ventana.x, cy, ventana.width, ventana.yMax - abajo - cy), s);
                Rect acciones = new Rect(ventana.x, ventana.yMax - abajo + UiPergamino.Px(10f, s),
                    ventana.width, UiPergamino.Px(26f, s));
                float bx = acciones.xMax;
                // The back button is laid out from the right edge and moves bx left. The action
                // strip passed to the tab is then cut to end where the button begins.
                if (UiPergamino.BotonDerecha(ref bx, acciones.y, Tr.Get("gremio_ui_back"), s))
                {
                    Cerrar();
                    return;
                }
                acciones.width = bx - acciones.x;
                pestana.Dibujar(p, _tablon.position, zona, acciones, s);
                UiPergamino.Pie(new Rect(ventana.x, ventana.yMax - UiPergamino.Px(14f, s), ventana.width, UiPergamino.Px(14f, s)),
                    Tr.Get("gremio_ui_hint"), s);
            }
            finally
            {
                GUI.depth = prev;
            }
        }
    }
}
