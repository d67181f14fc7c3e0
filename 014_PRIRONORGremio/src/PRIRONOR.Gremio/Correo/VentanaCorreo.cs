/*
 * Immediate-mode mail window opened from a mailbox piece, keeping all its state in static fields
 * so that only one window exists at a time. Abrir stores the mailbox transform and claims UI
 * focus, and the window counts as open while that transform is set. Update closes it when the
 * player dies, walks away or another menu appears. OnGUI draws a scaled parchment frame with five
 * tabs above a shared content panel and a button row, then passes both rects to the sheet of the
 * selected tab. Cerrar is the single exit path.
 */
using System.Collections.Generic;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.UI;
using PRIRONOR.Gremio.Bolsa;
using PRIRONOR.Gremio.Quests;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PRIRONOR.Gremio.Correo
{
    public sealed class VentanaCorreo : MonoBehaviour
    {
        /// <summary>
        /// Loaded in Awake and shared by every instance through this static field.
        /// </summary>
        private static Texture2D _icono;
        private const float Ancho = 720f;
        private const float Alto = 430f;
        /// <summary>
        /// How far the player may move from the mailbox before Update closes the window.
        /// </summary>
        private const float Distancia = 6f;
        private static Transform _buzon;
        private enum Pestana { Cartas, Contratos, Pedir, Anuncios, Noticias }

        private static Pestana _pestana;
        private static readonly PestanaAnuncios Anuncios = new PestanaAnuncios();
        private static readonly PestanaNoticias Noticias = new PestanaNoticias();
        private static readonly HojaCartas Cartas = new HojaCartas();
        private static List<GuildQuestDef> _contratos = new List<GuildQuestDef>();
        private static GuildQuestDef _contratoElegido;
        private static readonly HojaContrato Hoja = new HojaContrato();
        private static Vector2 _scroll;
        private static string _mensaje;
        private static readonly HojaReclutar Reclutar = new HojaReclutar();
        private static readonly PestanaAventureros AquiAhora = new PestanaAventureros();
        /// <summary>
        /// Abrir does not reset this, so the recruit mode chosen last time is kept when the window
        /// reopens.
        /// </summary>
        private static bool _porCorreo;

        public static bool Abierta { get { return _buzon != null; } }

        private void Awake() { _icono = Iconos.Textura("UI/ventana_correo.png"); }

        public static void Abrir(Transform buzon)
        {
            Player p = Player.m_localPlayer;
            // The window only opens for a local player who passes Afiliacion.Comprobar.
            if (p == null || !Afiliacion.Comprobar(p))
            {
                return;
            }

            Cartas.Abrir(p);
            SonidosVanilla.AbrirCofre(buzon);
            // Each opening starts on the letters tab with no selection, scroll or message, and the
            // contract list is rebuilt.
            _buzon = buzon;
            _contratoElegido = null;
            _pestana = Pestana.Cartas;
            _scroll = Vector2.zero;
            _mensaje = null;
            Recargar(p);
            // Cerrar is passed as the callback, so losing focus closes the window through the same
            // path.
            MediadorFocoUI.SolicitarFoco(nameof(VentanaCorreo), true, Cerrar);
        }

        public static void Cerrar()
        {
            // Once _buzon is null, later calls return here, so focus is released only once.
            if (_buzon == null)
            {
                return;
            }

            _buzon = null;
            MediadorFocoUI.LiberarFoco(nameof(VentanaCorreo));
            BloqueoClic.Bloquear(0.35f);
        }

        private static void Recargar(Player p)
        {
            PestanaContratos.Rellenar(_contratos, p);
        }

        /// <summary>
        /// Disabling the component also closes the window and releases focus.
        /// </summary>
        private void OnDisable() { Cerrar(); }

        private void Update()
        {
            if (_buzon == null)
            {
                return;
            }

            Player p = Player.m_localPlayer;
            // Closes on death, on moving more than 6 m from the mailbox, or when the inventory,
            // menu or console is shown.
            if (p == null || p.IsDead() || Vector3.Distance(p.transform.position, _buzon.position) > Distancia || InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible())
            {
                Cerrar();
            }
        }

        private void OnGUI()
        {
            if (_buzon == null)
            {
                return;
            }

            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }

            Event ev = Event.current;
            // Escape is handled before any drawing and marked as consumed through VentanasEsc and
            // ev.Use.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                Cerrar();
                VentanasEsc.EscUsado();
                ev.Use();
                return;
            }

            // The previous GUI.depth is restored in finally, even when a branch returns early or
            // throws.
            int depth = GUI.depth;
            try
            {
                GUI.depth = -50;
                float ancho = UiPergamino.Px(Ancho, 1f), alto = UiPergamino.Px(Alto, 1f);
                float s = PanelServicio.Escala(ancho, alto);
                Rect ventana = UiPergamino.Ventana(PanelServicio.Centrado(ancho, alto, s), s);
                float y0 = ventana.y + UiPergamino.Cabecera(ventana, s, _icono, Tr.Get("gremio_correo_titulo"));
                Pestanas(ventana.x + UiPergamino.Px(6f, s), y0, s, p);
                // The content panel starts just below the tabs and ends 36 scaled pixels above the
                // bottom, leaving room for the button row.
                float y = y0 + UiPergamino.Px(25f, s) - UiPergamino.Linea(s);
                float desde = UiPergamino.Px(36f, s);
                Rect marco = UiPergamino.Panel(new Rect(ventana.x, y, ventana.width, ventana.yMax - desde - y), s);
                Rect botones = new Rect(ventana.x, ventana.yMax - desde + UiPergamino.Px(10f, s), ventana.width, UiPergamino.Px(26f, s));
                float derecha = botones.xMax;
                // The close button is placed first from the right edge; the row is then narrowed
                // to the space left for the tab's own buttons.
                if (UiPergamino.BotonDerecha(ref derecha, botones.y, Tr.Get("core_ui_cerrar"), s))
                {
                    Cerrar();
                    return;
                }
                botones.width = derecha - botones.x;
                if (_pestana == Pestana.Cartas)
                {
                    Cartas.Dibujar(p, marco, botones, s);
                }
                else if (_pestana == Pestana.Contratos)
                {
                    Contratos(p, marco, botones, s);
                }
                else if (_pestana == Pestana.Pedir)
                {
                    Pedir(p, marco, botones, s);
                }
                else if (_pestana == Pestana.Noticias)
                {
                    Noticias.Dibujar(p, _buzon.position, marco, botones, s);
                }
                else
                {
                    // Anuncios is the fallback for any tab not matched above.
                    Anuncios.Dibujar(p, _buzon.position, marco, botones, s);
                }

                if (!string.IsNullOrEmpty(_mensaje))
                {
                    // The status message is drawn over the left 45% of the button row.
                    UiPergamino.Escribir(new Rect(ventana.x, botones.y, ventana.width * .45f, botones.height), _mensaje, Letra.Madera, s, TextAnchor.MiddleLeft);
                }
            }
            finally { GUI.depth = depth; }
        }

        private static void Pestanas(float x, float y, float s, Player p)
        {
            int nuevas = Cartas.Nuevas;
            ElegirPestana(ref x, y, s, Pestana.Cartas, Tr.Get("gremio_correo_cartas") + (nuevas > 0 ? " (" + nuevas + ")" : ""));
            ElegirPestana(ref x, y, s, Pestana.Contratos, Tr.Get("gremio_ui_contracts"));
            ElegirPestana(ref x, y, s, Pestana.Pedir, Tr.Get("gremio_pedido_tab"));
            ElegirPestana(ref x, y, s, Pestana.Anuncios, Anuncios.Etiqueta);
            ElegirPestana(ref x, y, s, Pestana.Noticias, Noticias.Etiqueta);
        }

        private static void ElegirPestana(ref float x, float y, float s, Pestana pestana, string texto)
        {
            // Nothing happens unless a different tab is clicked, so clicking the active tab again
            // keeps the scroll and the message.
            if (!UiPergamino.Pestana(ref x, y, texto, _pestana == pestana, s) || _pestana == pestana)
            {
                return;
            }

            _pestana = pestana;
            // Letters, news and the recruit-here sheet are reopened when selected; contracts and
            // announcements are not.
            if (pestana == Pestana.Cartas)
            {
                Cartas.Abrir(Player.m_localPlayer);
            }
            if (pestana == Pestana.Noticias)
            {
                Noticias.Abrir(Player.m_localPlayer);
            }
            if (pestana == Pestana.Pedir)
            {
                AquiAhora.Abrir(Player.m_localPlayer);
            }

            _scroll = Vector2.zero;
            _mensaje = null;
        }

        private static void Contratos(Player p, Rect zona, Rect acciones, float s)
        {
            if (_contratos.Count == 0)
            {
                EstadoListaVacia.Dibujar(zona, Tr.Get("core_ui_list_empty"), s, null, IconosListaVacia.Contratos);
                return;
            }

            // Keeps the selection while it is still in the list; otherwise it falls back to the
            // first contract.
            if (_contratoElegido == null || !_contratos.Contains(_contratoElegido))
            {
                _contratoElegido = _contratos.Count > 0 ? _contratos[0] : null;
            }

            Rect derecha = DisposicionCorreo.Columnas(zona, s, out Rect lista);
            Rect fila = DisposicionCorreo.EmpezarFilas(lista, s, _contratos.Count, ref _scroll);
            for (int i = 0; i < _contratos.Count; i++)
            {
                GuildQuestDef quest = _contratos[i];
                // A bullet marks contracts the player has active.
                string etiqueta = (Quests.Contratos.Activo(p, quest.QuestId) != null ? "• " : "") + Tr.Get(quest.TitleKey);
                if (UiPergamino.Fila(fila, s, etiqueta, (string)null, quest == _contratoElegido, false, IconosComunicacion.Contrato))
                {
                    _contratoElegido = quest;
                }
                fila.y += fila.height;
            }

            // Closes the scroll view that DisposicionCorreo.EmpezarFilas must have opened, so the
            // two calls have to stay paired.
            GUI.EndScrollView();

            if (_contratoElegido == null)
            {
                UiPergamino.Escribir(derecha, Tr.Get("gremio_correo_aceptar_casa"), Letra.MaderaSuave, s, TextAnchor.UpperLeft, true);
                return;
            }

            // When the contract sheet returns true, the list is rebuilt so its entries and markers
            // reflect the change.
            if (Hoja.Dibujar(p, _contratoElegido, derecha, acciones, s, true))
            {
                PestanaContratos.Rellenar(_contratos, p);
            }
        }

        private static void Pedir(Player p, Rect zona, Rect acciones, float s)
        {
            float x = zona.x, y = zona.y;
            // The first option only acts when switching back from mail mode, and it reopens the
            // recruit-here sheet.
            if (UiPergamino.Opcion(ref x, y, Tr.Get("gremio_reclutar_aqui"), !_porCorreo, s) && _porCorreo)
            {
                _porCorreo = false;
                AquiAhora.Abrir(p);
            }

            if (UiPergamino.Opcion(ref x, y, Tr.Get("gremio_reclutar_correo"), _porCorreo, s))
            {
                _porCorreo = true;
            }

            float fila = UiPergamino.Px(34f, s);
            Rect aviso = new Rect(zona.x, zona.y + fila, zona.width, zona.height - fila);
            if (!_porCorreo)
            {
                AquiAhora.Dibujar(p, _buzon.position, aviso, acciones, s);
                return;
            }

            // Only a non-null notice from the letter sheet replaces _mensaje, and it then stays
            // until the tab changes or the window reopens.
            string aviso_carta = Reclutar.Dibujar(p, _buzon.position, aviso, acciones, s);
            if (aviso_carta != null)
            {
                _mensaje = aviso_carta;
            }
        }
    }
}
