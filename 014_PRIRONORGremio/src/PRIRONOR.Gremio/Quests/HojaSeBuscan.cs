/*
 * Draws the wanted-poster tab: a scrollable grid with three columns and one poster for each bounty
 * in `BountyHumanoManager.Catalogo`, each with its own button. `Abrir` caches the player's active
 * bounty id in `_activa` and resets the scroll. `Dibujar` lays out the grid and calls `Cartel` for
 * each entry. `Cartel` draws the poster and hands its lower area to `Accion`, which shows a rank
 * notice, accepts the bounty or, for the active one, spawns the outlaw. `_activa` is only re-read
 * in `Abrir` or set after a successful accept, not every frame.
 */
using System.Collections.Generic;
using PRIRONOR.Comercio;
using PRIRONOR.Core;
using Diario = PRIRONOR.Core.Diario;
using I18n = PRIRONOR.Core.I18n;
using PRIRONOR.Gremio.Bounties;
using UnityEngine;

namespace PRIRONOR.Gremio.Quests
{
    /// <summary>
    /// SE BUSCAN: los carteles de recompensa, tres por fila.
    ///
    /// <para>El cartel es la operación: cada uno lleva su propio botón, para
    /// aceptar el bounty o, si ya está activo, rastrear al forajido.</para>
    /// </summary>
    internal sealed class HojaSeBuscan : IPestanaTablon
    {
        const float AltoCartel = 150f, Retrato = 46f, Hueco = 8f;

        /// <summary>
        /// Id of the player's active bounty, compared case-insensitively in `Cartel`; null when
        /// `Abrir` got no player.
        /// </summary>
        string _activa;
        Vector2 _scroll;

        public string Etiqueta { get { return I18n.Tr.Get("gremio_bounties_hoja"); } }
        public string Titulo { get { return I18n.Tr.Get("gremio_bounties_hoja"); } }
        public string Icono { get { return "UI/ventana_se_buscan.png"; } }
        public string Subtitulo(Player p) { return null; }

        public void Abrir(Player p)
        {
            _activa = p != null ? BountyHumanoManager.GetActiveBountyId(p) : null;
            _scroll = Vector2.zero;
        }

        public void Dibujar(Player p, Vector3 tablon, Rect zona, Rect acciones, float s)
        {
            Rect hoja = UiPergamino.Hoja(zona, s);
            List<BountyHumanoDef> cartas = BountyHumanoManager.Catalogo;

            // With an empty catalogue only the placeholder is drawn and no scroll view is opened.
            if (cartas.Count == 0)
            {
                EstadoListaVacia.Dibujar(hoja, I18n.Tr.Get("core_ui_list_empty"), s, Letra.Suave, IconosListaVacia.Contratos);
                return;
            }

            float hueco = UiPergamino.Px(Hueco, s);
            float col = UiPergamino.Px(AltoCartel, s);
            // `(Count + 2) / 3` is the row count rounded up, and the trailing gap is removed; e.g.
            // 7 posters at scale 1 give 3 rows, 3 × (150 + 8) − 8 = 466 px.
            float fondoCosas = (cartas.Count + 2) / 3 * (col + hueco) - hueco;
            bool racha = fondoCosas > hoja.height;
            // When the grid is taller than the sheet, 14 scaled px are kept free for the vertical
            // scrollbar, and the rest, minus two gaps, is split into three columns; e.g. width 600
            // with no scroll: (600 − 16) / 3 ≈ 194.7.
            float anchoCol = (hoja.width - (racha ? UiPergamino.Px(14f, s) : 0f) - 2f * hueco) / 3f;

            _scroll = GUI.BeginScrollView(hoja, _scroll,
                new Rect(0f, 0f, hoja.width - (racha ? UiPergamino.Px(14f, s) : 0f),
                    Mathf.Max(hoja.height, fondoCosas)));

            for (int i = 0; i < cartas.Count; i++)
            {
                // Poster `i` goes to column `i % 3` and row `i / 3`, in scroll-view coordinates.
                Cartel(p, cartas[i],
                    new Rect((i % 3) * (anchoCol + hueco), (i / 3) * (col + hueco), anchoCol, col),
                    s);
            }
            GUI.EndScrollView();
        }

        void Cartel(Player p, BountyHumanoDef b, Rect r, float s)
        {
            bool activa = string.Equals(b.Id, _activa, System.StringComparison.OrdinalIgnoreCase);
            bool alcanza = BountyHumanoManager.PuedeCazar(p, b);
            Color antes = GUI.color;
            // Posters the player can neither hunt nor has active are drawn at 60% alpha; the saved
            // colour is restored before `Accion`, so the action area is drawn at full opacity.
            if (!activa && !alcanza)
            {
                GUI.color = new Color(antes.r, antes.g, antes.b, antes.a * 0.6f);
            }

            // The active poster gets a thicker 2 px border in warning ink.
            float borde = activa ? UiPergamino.Px(2f, s) : UiPergamino.Linea(s);
            UiPergamino.Caja(r, PaletaPergamino.Hoja, activa ? PaletaPergamino.TintaAviso : PaletaPergamino.BordeHoja, borde, 0f);

            float m = UiPergamino.Px(8f, s);
            float y = r.y + m, ancho = r.width - 2f * m;

            // El retrato: un hueco en la hoja, dentro del que va el icono.
            Rect retrato = new Rect(r.x + m, y, ancho, UiPergamino.Px(Retrato, s));
            UiPergamino.Relleno(retrato, PaletaPergamino.Hueco);
            // The portrait icon is chosen by the required rank; if none is found the portrait
            // stays an empty slot.
            Sprite icon = Diario.Arte.Icono("gremio_" + b.RangoRequerido);
            if (icon != null)
            {
                // The icon is a square 80% of the portrait's height, centred horizontally with a
                // 10% top margin.
                MTGui.Icon(new Rect(retrato.center.x - retrato.height * 0.4f,
                            retrato.y + retrato.height * 0.1f,
                            retrato.height * 0.8f, retrato.height * 0.8f),
                        icon, 1f);
            }

            y = retrato.yMax + UiPergamino.Px(6f, s);
            UiPergamino.Escribir(new Rect(r.x + m, y, ancho, UiPergamino.Px(17f, s)),
                I18n.Tr.Get(b.NombreKey), Letra.Hoja, s, TextAnchor.MiddleCenter, false);

            y += UiPergamino.Px(17f, s);
            UiPergamino.Escribir(new Rect(r.x + m, y, ancho, UiPergamino.Px(15f, s)),
                I18n.Tr.Get("gremio_bounties_linea", b.RangoRequerido, b.RecompensaOro),
                Letra.Suave, s, TextAnchor.MiddleCenter, false);

            // Skips the 15 px reward line plus 6 px of spacing; the action area then runs to the
            // bottom margin of the poster.
            y += UiPergamino.Px(21f, s);
            GUI.color = antes;
            Accion(p, b, activa, alcanza, new Rect(r.x + m, y, ancho, r.yMax - m - y), s);
        }

        void Accion(Player p, BountyHumanoDef b, bool activa, bool alcanza, Rect zona, float s)
        {
            // Out-of-reach posters get only the notice text, so no button can be pressed.
            if (!activa && !alcanza)
            {
                UiPergamino.Escribir(zona, I18n.Tr.Get("gremio_rank_too_low"),
                    Letra.Suave, s, TextAnchor.UpperCenter, true);
                return;
            }

            string texto = I18n.Tr.Get(activa ? "gremio_bounties_rastrear" : "gremio_bounties_aceptar");
            float ancho = UiPergamino.AnchoBoton(texto, s);
            float alto = UiPergamino.Px(26f, s);
            if (activa)
            {
                UiPergamino.Escribir(new Rect(zona.x, zona.y, zona.width, UiPergamino.Px(15f, s)),
                    I18n.Tr.Get("gremio_bounties_activa"), Letra.Aviso, s, TextAnchor.MiddleCenter, false);
                // On the active poster the "active" banner takes the top 17 px and the button
                // moves below it.
                zona.yMin += UiPergamino.Px(17f, s);
            }
            if (!UiPergamino.Boton(new Rect(zona.center.x - ancho / 2f, zona.y, ancho, alto), texto, s)) return;

            // Clicking the active poster spawns the outlaw instead of accepting again; `_activa`
            // changes only when `AceptarBounty` returns true, so the next frame draws that poster
            // as active.
            if (activa) { BountyHumanoManager.SpawnForajido(p, b.Id); return; }
            if (BountyHumanoManager.AceptarBounty(p, b.Id)) _activa = b.Id;
        }
    }
}
