/*
 * Draws the guild ranking tab on the notice board. Abrir takes a snapshot of the combined ranking.
 * Dibujar runs every GUI frame: it looks up the player's own place, draws a caption, a header row
 * and up to twenty rows inside a scroll view. When the player ranks below the top twenty, it adds
 * an ellipsis row followed by the player's own row. Fila lays out one row, or the header when
 * given null.
 */
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Gremio.Ranking;

namespace PRIRONOR.Gremio.Quests
{
    // Pestaña de clasificación: el ranking de miembros.
    internal sealed class HojaClasificacion : IPestanaTablon
    {
        /// <summary>
        /// Height in unscaled units; Px scales it by s.
        /// </summary>
        private const float AltoFila = 22f;

        /// <summary>
        /// Reused across openings; a capacity of 32 avoids regrowth for small rankings.
        /// </summary>
        private readonly List<GuildMemberEntry> _lista = new List<GuildMemberEntry>(32);
        private Vector2 _scroll;
        /// <summary>
        /// The player's 1-based place in _lista; 0 means not found yet, so the search is repeated
        /// each frame until a match appears.
        /// </summary>
        private int _tuPuesto;

        public string Etiqueta => Core.I18n.Tr.Get("gremio_ui_ranking");
        public string Titulo => Core.I18n.Tr.Get("gremio_ranking_hoja");
        public string Icono => "UI/ventana_clasificacion.png";
        public string Subtitulo(Player p) => null;

        /// <summary>
        /// Must run each time the tab opens, before Dibujar: it refreshes the snapshot and resets
        /// both the scroll and the player's place.
        /// </summary>
        public void Abrir(Player p)
        {
            _lista.Clear();
            _lista.AddRange(GuildRankingManager.GetCombinedRanking(p));
            _scroll = Vector2.zero;
            _tuPuesto = 0;
        }

        public void Dibujar(Player p, Vector3 tablon, Rect zona, Rect acciones, float s)
        {
            Rect sobre = UiPergamino.Hoja(zona, s);
            if (_tuPuesto == 0 && p != null)
            {
                for (int i = 0; i < _lista.Count; i++)
                {
                    // A match needs IsPlayer and an equal name, so a non-player entry with the
                    // same name is skipped; the first match wins.
                    if (_lista[i].IsPlayer && _lista[i].Name == p.GetPlayerName()) { _tuPuesto = i + 1; break; }
                }
            }

            float y = sobre.y;
            UiPergamino.Escribir(new Rect(sobre.x, y, sobre.width, UiPergamino.Px(15f, s)), Core.I18n.Tr.Get("gremio_ranking_subtitle"), Letra.Suave, s, TextAnchor.MiddleCenter);
            y += UiPergamino.Px(23f, s);

            float fila = UiPergamino.Px(AltoFila, s);
            Fila(new Rect(sobre.x, y, sobre.width, fila), s, null, 0);                                       // cabecera
            y += fila;
            Rect cuerpo = new Rect(sobre.x, y, sobre.width, sobre.yMax - y);

            // With an empty list, the empty-state art fills the body and no scroll view is
            // started.
            if (_lista.Count == 0)
            { EstadoListaVacia.Dibujar(cuerpo, Core.I18n.Tr.Get("gremio_ranking_vacia"), s, Letra.Suave, IconosListaVacia.Clasificacion); return; }

            int visibles = Mathf.Min(20, _lista.Count);
            // Example: 35 entries with the player at 27 gives visibles 20 and filas 22, counting
            // the ellipsis and own row; with the player at 5, filas stays 20.
            int filas = visibles + (_tuPuesto > visibles ? 2 : 0);
            // When the rows are taller than the body, the content is narrowed by 14 scaled pixels,
            // leaving room for the scroll bar.
            float ancho = filas * fila > cuerpo.height ? cuerpo.width - UiPergamino.Px(14f, s) : cuerpo.width;
            // The content height is at least the body height, so short lists do not scroll.
            _scroll = GUI.BeginScrollView(cuerpo, _scroll, new Rect(0f, 0f, ancho, Mathf.Max(cuerpo.height, filas * fila)));
            for (int i = 0; i < visibles; i++)
                Fila(new Rect(0f, i * fila, ancho, fila), s, _lista[i], i, i + 1 == _tuPuesto);
            if (_tuPuesto > visibles)
            {
                UiPergamino.Escribir(new Rect(0f, visibles * fila, ancho, fila), "⋯", Letra.Suave, s, TextAnchor.MiddleCenter);
                // The player's real entry is drawn with its true index, so its number shows
                // _tuPuesto and it is highlighted.
                Fila(new Rect(0f, (visibles + 1) * fila, ancho, fila), s, _lista[_tuPuesto - 1], _tuPuesto - 1, true);
            }
            GUI.EndScrollView();
        }

        private static void Fila(Rect f, float s, GuildMemberEntry m, int i, bool tuya = false)
        {
            // A null entry means the header: column captions replace the values.
            bool cab = m == null;
            if (tuya) UiPergamino.Relleno(f, PaletaPergamino.BarraFondo);
            Letra l = cab ? Letra.Columna : Letra.HojaPeque;
            float margen = UiPergamino.Px(6f, s);
            float x = f.x + margen;
            float anchoPuesto = UiPergamino.Px(28f, s);
            // Example with width 400, margin 6 and place column 28: the name gets (400-28-12)*0.46
            // = 165.6, and each of the three other columns gets (400-28-165.6-12)/3 = 64.8.
            float anchoNombre = (f.width - anchoPuesto - margen * 2f) * 0.46f;
            float columnas = (f.width - anchoPuesto - anchoNombre - margen * 2f) / 3f;

            UiPergamino.Escribir(new Rect(x, f.y, anchoPuesto, f.height), cab ? "#" : (i + 1).ToString(), l, s, TextAnchor.MiddleLeft);
            x += anchoPuesto;
            UiPergamino.Escribir(new Rect(x, f.y, anchoNombre, f.height), cab ? Core.I18n.Tr.Get("gremio_ranking_col_nombre") : m.Name, l, s, TextAnchor.MiddleLeft);
            x += anchoNombre;
            UiPergamino.Escribir(new Rect(x, f.y, columnas, f.height), cab ? Core.I18n.Tr.Get("gremio_ranking_col_rango") : m.Rank.ToString(), l, s, TextAnchor.MiddleLeft);
            UiPergamino.Escribir(new Rect(x + columnas, f.y, columnas, f.height), cab ? Core.I18n.Tr.Get("gremio_ranking_col_puntos") : m.Points.ToString(), l, s, TextAnchor.MiddleLeft);
            UiPergamino.Escribir(new Rect(x + columnas * 2f, f.y, columnas, f.height), cab ? Core.I18n.Tr.Get("gremio_ranking_col_bajas") : m.QuestsCompleted.ToString(), l, s, TextAnchor.MiddleLeft);
            // A thin rule along the bottom edge separates each row from the next.
            UiPergamino.Relleno(new Rect(f.x, f.yMax - UiPergamino.Linea(s), f.width, UiPergamino.Linea(s)), PaletaPergamino.RayaTabla);
        }
    }
}
