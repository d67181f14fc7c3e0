/*
 * IMGUI window listing the local player's companions. Update opens and closes it with the hotkey,
 * closes it when other game UI appears or the player dies, and every half second rebuilds the
 * member list, its text lines and the count of absent companions. OnGUI draws only from those
 * cached lists. Its buttons call companion methods and set _refresco to 0 so the next Update
 * rebuilds at once. Abierta is static and shared through the lambdas registered in Awake.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Modelos;
using PRIRONOR.Core.UI;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    // La ventana de tu grupo: un papel con una hoja por companero.
    public sealed class VentanaGrupo : MonoBehaviour
    {
        /// <summary>
        /// Base sizes that pass through UiPergamino.Px with the panel scale before use.
        /// </summary>
        private const float Ancho = 720f;
        private const float Alto = 516f;
        private const float AltoHoja = 206f;
        private const float Hueco = 10f;

        /// <summary>
        /// The hotkey is off while this is null or set to KeyCode.None.
        /// </summary>
        internal static ConfigEntry<KeyCode> Tecla;

        public static bool Abierta { get; private set; }

        private Texture2D _icono;
        /// <summary>
        /// Unscaled time of the next rebuild; 0 forces a rebuild on the next Update.
        /// </summary>
        private float _refresco;
        /// <summary>
        /// Companion waiting for a second click to be dismissed; it is cleared once that companion
        /// drops out of the list.
        /// </summary>
        private CompaneroNpc _confirmar;
        private Vector2 _scroll;
        /// <summary>
        /// Message returned by Seguir; it takes the footer text and is cleared only when the window
        /// is opened again.
        /// </summary>
        private string _mensaje;
        private int _ausentes;

        private readonly List<CompaneroNpc> _miembros = new List<CompaneroNpc>();
        /// <summary>
        /// Kept index-aligned with _miembros, one array of up to three lines per member.
        /// </summary>
        private readonly List<string[]> _lineas = new List<string[]>();

        private void Awake()
        {
            // The header texture is loaded once per component and may be null if the resource is
            // missing.
            _icono = new IconosEmbebidos(typeof(VentanaGrupo).Assembly, "PRIRONOR.Core")
                .Textura("UI/ventana_grupo.png");
            CapturaRaton.Registrar(() => Abierta);
            VentanasEsc.Registrar(() => Abierta, Cerrar);
        }

        /// <summary>
        /// Closing here keeps focus from staying claimed if the component is disabled while the
        /// window is open.
        /// </summary>
        private void OnDisable()
        {
            if (Abierta) Cerrar();
        }

        /// <summary>
        /// Static and guarded so it can run twice harmlessly, since the Esc registry and the focus
        /// request both receive it as a callback. The flag is cleared before LiberarFoco, so a
        /// callback re-entering Cerrar returns at the guard.
        /// </summary>
        private static void Cerrar()
        {
            if (!Abierta) return;
            Abierta = false;
            MediadorFocoUI.LiberarFoco(nameof(VentanaGrupo));
            BloqueoClic.Bloquear(0.35f);
            BloqueoClic.VaciarCola(Player.m_localPlayer);
        }

        private void Update()
        {
            var p = Player.m_localPlayer;
            bool otra = InventoryGui.IsVisible() || Menu.IsVisible() ||
                        Minimap.IsOpen() || Console.IsVisible();

            // Otra ventana abierta o el jugador muerto: sin papel.
            if (Abierta && ((p == null || p.IsDead()) || otra))
            {
                Cerrar();
                return;
            }

            bool escribiendo = Chat.instance != null && Chat.instance.HasFocus();
            // While chat has focus, another window is open or there is no player, the hotkey is
            // ignored.
            if (p == null || otra || escribiendo) return;

            if (Tecla != null && Tecla.Value != KeyCode.None &&
                ZInput.GetKeyDown(Tecla.Value))
            {
                if (Abierta) Cerrar();
                else if (!CapturaRaton.Activa && !DiarioVentana.Abierto &&
                         !Barra.VentanaPacks.Abierta && !StoreGui.IsVisible())
                {
                    Abierta = true;
                    _confirmar = null;
                    _mensaje = null;
                    // Resetting _refresco makes the list fill during this same Update, before the
                    // first OnGUI draws it.
                    _refresco = 0f;
                    MediadorFocoUI.SolicitarFoco(nameof(VentanaGrupo), true, Cerrar);
                    BloqueoClic.VaciarCola(p);
                }
            }

            if (!Abierta || Time.unscaledTime < _refresco) return;
            _refresco = Time.unscaledTime + 0.5f;    // lo que llevan va cambiando solo

            _miembros.Clear();
            _lineas.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                var n = Companeros.De(c);
                // Only live companions whose LiderId equals the local player's ID are kept.
                if (n == null || c.IsDead() || n.LiderId != p.GetPlayerID()) continue;
                _miembros.Add(n);
                _lineas.Add(Linea(c));
            }
            if (!_miembros.Contains(_confirmar)) _confirmar = null;

            int siguiendo = 0;
            for (int i = 0; i < _miembros.Count; i++)
                if (_miembros[i].Siguiendo) siguiendo++;
            // Absent means counted for the player but not following. For example, Contar 3 with 2
            // following gives 1; the result is clamped so it never goes negative.
            _ausentes = Mathf.Max(0, Companeros.Contar(p) - siguiendo);
        }

        // Cargo, lo que lleva y jornada, una vez cada medio segundo.
        private static string[] Linea(Character c)
        {
            var mochila = c.GetComponent<MochilaNpc>();
            return new[]
            {
                FichaNpc.CargoDe(c),
                mochila != null ? mochila.Resumen() : null,
                mochila != null ? mochila.Jornada() : null,
            };
        }

        private void OnGUI()
        {
            if (!Abierta) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;

            Event ev = Event.current;
            // Esc is handled before drawing; EscUsado reports it to VentanasEsc and Use stops
            // other GUI code from seeing the key.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                Cerrar();
                VentanasEsc.EscUsado();
                ev.Use();
                return;
            }

            // The previous depth is restored in finally, so an exception while drawing cannot
            // leave -60 in place.
            int profundidad = GUI.depth;
            try
            {
                GUI.depth = -60;

                float ancho = UiPergamino.Px(Ancho, 1f);
                float alto = UiPergamino.Px(Alto, 1f);
                float s = PanelServicio.Escala(ancho, alto);
                Rect hoja = UiPergamino.Ventana(PanelServicio.Centrado(ancho, alto, s), s);

                float manos = UiPergamino.Cabecera(hoja, s, _icono,
                    Tr.Get("core_party_panel", Companeros.Contar(p), 4),
                    null, null, false);

                float alturaPie = UiPergamino.Px(58f, s);
                // The body runs from the bottom of the header to the top of the footer band.
                Rect cuerpo = new Rect(hoja.x, hoja.y + manos,
                    hoja.width, hoja.yMax - alturaPie - (hoja.y + manos));

                if (_miembros.Count == 0)
                    EstadoListaVacia.Dibujar(cuerpo, Tr.Get("core_party_empty"), s, null, IconosListaVacia.Soldados);
                else
                    Hojas(p, cuerpo, s);

                Rect pie = new Rect(hoja.x, cuerpo.yMax + UiPergamino.Px(Hueco, s),
                    hoja.width, alturaPie - UiPergamino.Px(Hueco, s));
                // Pie returns true only when its close button was clicked.
                if (Pie(p, pie, s)) Cerrar();
            }
            finally
            {
                GUI.depth = profundidad;
            }
        }

        // Una hoja por companero, de dos en dos, y todas a la misma altura: se ven todas
        // de una y, si llegan a no caber, la lista se arrastra entera.
        private void Hojas(Player p, Rect zona, float s)
        {
            float hueco = UiPergamino.Px(Hueco, s);
            float alturaHoja = UiPergamino.Px(AltoHoja, s);
            // Rounding up gives the row count, so 3 members need 2 rows; at base size that is
            // 2×206+10 = 422 tall.
            int filas = (_miembros.Count + 1) / 2;
            float alto = filas * alturaHoja + (filas - 1) * hueco;

            // A scrollbar is needed only when the rows are taller than the zone, and 14 units are
            // then taken from the width for it.
            bool barra = alto > zona.height;
            float ancho = ((barra ? zona.width - UiPergamino.Px(14f, s) : zona.width) - hueco) / 2f;
            float visible = barra ? zona.width - UiPergamino.Px(14f, s) : zona.width;

            _scroll = GUI.BeginScrollView(zona, _scroll, new Rect(0f, 0f, visible, Mathf.Max(zona.height, alto)));
            for (int i = 0; i < _miembros.Count; i++)
            {
                // The even index goes in the left column and the odd one in the right; i/2 picks
                // the row.
                Rect f = new Rect(i % 2 * (ancho + hueco), i / 2 * (alturaHoja + hueco),
                    ancho, alturaHoja);
                // A member whose character is gone is skipped but keeps its slot, so later cards
                // do not shift.
                if (_miembros[i].Personaje == null) continue;
                // Bounds-checked because the two lists are filled together and should match, but
                // the check tolerates a mismatch.
                Hoja(p, _miembros[i], i < _lineas.Count ? _lineas[i] : null, f, s);
            }
            GUI.EndScrollView();
        }

        private void Hoja(Player p, CompaneroNpc m, string[] lineas, Rect r, float s)
        {
            Character c = m.Personaje;
            Rect h = UiPergamino.Hoja(r, s, false);
            float y = h.y;
            float fila = UiPergamino.Px(16f, s);

            UiPergamino.Escribir(new Rect(h.x, y, h.width, UiPergamino.Px(20f, s)),
                c.GetHoverName(), Letra.HojaTitulo, s, TextAnchor.MiddleLeft, false);
            y += UiPergamino.Px(22f, s);

            if (lineas != null)
                foreach (string l in lineas)
                    if (!string.IsNullOrEmpty(l))
                    {
                        UiPergamino.Escribir(new Rect(h.x, y, h.width, fila),
                            l, Letra.Suave, s, TextAnchor.MiddleLeft, false);
                        y += fila;
                    }
            y += UiPergamino.Px(6f, s);

            // Su vida, en cifras y en barra.
            UiPergamino.Escribir(new Rect(h.x, y, h.width, fila), Tr.Get("core_party_vida"),
                Letra.Suave, s, TextAnchor.MiddleLeft, false);
            // The label and the figures share one rect, anchored left and right; health 12.3 of 50
            // shows as "13 / 50".
            UiPergamino.Escribir(
                new Rect(h.x, y, h.width, fila),
                $"{Mathf.CeilToInt(c.GetHealth())} / {Mathf.CeilToInt(c.GetMaxHealth())}",
                Letra.Suave, s, TextAnchor.MiddleRight, false);
            y += fila + UiPergamino.Px(3f, s);
            UiPergamino.Barra(new Rect(h.x, y, h.width, UiPergamino.Px(9f, s)),
                c.GetHealthPercentage(), s, PaletaPergamino.Vida(c.GetHealthPercentage()));
            y += UiPergamino.Px(19f, s);

            bool antes = GUI.enabled;
            // Orders are greyed out unless PuedeMandar allows them; the earlier state is restored
            // at the end so later GUI is unaffected.
            GUI.enabled = antes && m.PuedeMandar(p);

            float x = h.x;
            if (UiPergamino.BotonIzquierda(ref x, y, Tr.Get(m.Siguiendo ? "core_party_regroup" : "core_party_follow"), s))
            {
                // Reagrupar runs after Seguir whatever its outcome, and Seguir's message is stored
                // for the footer.
                if (!m.Siguiendo) m.Seguir(p, out _mensaje);
                m.Reagrupar(p);
                _refresco = 0f;
            }
            if (UiPergamino.BotonIzquierda(ref x, y, Tr.Get("core_party_wait"), s))
            {
                m.Esperar(p);
                _refresco = 0f;
            }

            x = h.x;
            y += UiPergamino.Px(32f, s);
            // Despedir no se repite a ciegas: el primer clic pregunta y el segundo va.
            if (UiPergamino.BotonIzquierda(ref x, y, Tr.Get(_confirmar == m ? "core_party_unlink_confirm" : "core_party_unlink"), s))
            {
                if (_confirmar == m)
                {
                    m.Despedir();
                    _confirmar = null;
                    _refresco = 0f;
                }
                else _confirmar = m;
            }

            GUI.enabled = antes;
        }

        // El pie: cerrar y los dos mandos.
        private bool Pie(Player p, Rect pie, float s)
        {
            // Buttons are laid out right to left from xMax, and each call moves x further left.
            float x = pie.xMax;
            if (UiPergamino.BotonDerecha(ref x, pie.y, Tr.Get("core_ui_cerrar"), s)) return true;

            bool panel = CoreConfig.PanelGrupo.Value;
            if (UiPergamino.BotonDerecha(ref x, pie.y, Tr.Get(panel ? "core_party_panel_on" : "core_party_panel_off"), s))
                CoreConfig.PanelGrupo.Value = !panel;

            // The free-absent button appears only while the last rebuild found absent companions.
            if (_ausentes > 0 && UiPergamino.BotonDerecha(ref x, pie.y, Tr.Get("core_party_free_away"), s))
            {
                Companeros.LiberarAusentes(p);
                _refresco = 0f;
            }

            // A stored message takes priority over the absent count.
            string texto = !string.IsNullOrEmpty(_mensaje) ? _mensaje
                : _ausentes > 0 ? Tr.Get("core_party_away", _ausentes) : null;
            if (texto != null)
                UiPergamino.Escribir(new Rect(pie.x, pie.y, x - pie.x, UiPergamino.Px(26f, s)),
                    texto, Letra.MaderaPeque, s, TextAnchor.MiddleLeft, true);

            return false;
        }
    }
}
