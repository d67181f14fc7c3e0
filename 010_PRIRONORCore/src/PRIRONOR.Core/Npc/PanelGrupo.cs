/*
 * Draws a compact on-screen list of up to four companions following the local player, each with
 * name, role line and health bar. Update refreshes the cached names, roles and header every 0.5 s
 * of unscaled time. OnGUI only paints from those caches on Repaint events, reading health live.
 * The panel hides when the group window is open, the config flag is off, no player exists, or any
 * menu, map, console, loading screen, teleport or sleep is active.
 */
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.UI;

namespace PRIRONOR.Core.Npc
{
    // Lista de los NPC que siguen al jugador, aparte de la ventana G.
    // Salud y mochila resumida, sin tener que abrir nada.
    public class PanelGrupo : MonoBehaviour
    {
        private const float Refresco = 0.5f;

        private readonly List<Character> _siguen = new List<Character>();
        /// <summary>
        /// Four fixed slots, matching the row cap applied in Update.
        /// </summary>
        private readonly string[] _nombres = new string[4];
        private readonly string[] _cargos = new string[4];
        /// <summary>
        /// Number of rows to draw; 0 hides the panel.
        /// </summary>
        private int _filas;
        /// <summary>
        /// Total used for the cached header, which is rebuilt only when the count changes.
        /// </summary>
        private int _usados;
        private string _cabecera;
        private float _siguiente;

        private void Update()
        {
            // Uses unscaled time so the refresh keeps going when game time is paused.
            if (Time.unscaledTime < _siguiente) return;
            _siguiente = Time.unscaledTime + Refresco;
            Player j = Player.m_localPlayer;
            // Reset first so any early return leaves the panel hidden.
            _filas = 0;
            if (j == null || !CoreConfig.PanelGrupo.Value) return;
            Companeros.Siguiendo(j, _siguen);
            _filas = Mathf.Min(_siguen.Count, 4);
            for (int i = 0; i < _filas; i++)
            {
                _nombres[i] = _siguen[i].GetHoverName();
                _cargos[i] = FichaNpc.CargoDe(_siguen[i]);
            }
            // The header shows the total from Contar against the cap of 4, which may differ from
            // the rows drawn.
            int total = Companeros.Contar(j);
            if (_cabecera == null || total != _usados)
                _cabecera = Tr.Get("core_party_panel", total, 4);
            _usados = total;
        }

        private static bool Oculto()
        {
            Player j = Player.m_localPlayer;
            return InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || Console.IsVisible()
                   || Hud.IsUserHidden() || j == null || j.IsTeleporting() || j.IsSleeping() || j.InBed()
                   || (Hud.instance != null && Hud.instance.m_loadingScreen != null && Hud.instance.m_loadingScreen.alpha > 0.01f);
        }

        private void OnGUI()
        {
            if (VentanaGrupo.Abierta || _filas == 0 || Event.current.type != EventType.Repaint || Oculto()) return;
            float s = MTGui.Scale / 1.5f * 1.1f;
            float pad = UiPergamino.Px(8f, s);
            float w = UiPergamino.Px(210f, s);
            float fila = UiPergamino.Px(54f, s);
            float sep = UiPergamino.Px(5f, s);
            // The height covers padding at top and bottom, a 20-unit header band, and each row
            // plus its gap, minus the gap after the last row.
            Rect marco = new Rect(16f * MTGui.Scale, Screen.height * 0.32f, w, pad * 2f + UiPergamino.Px(20f, s) + _filas * (fila + sep) - sep);
            UiPergamino.Caja(marco, PaletaPergamino.Madera, PaletaPergamino.BordeMadera, UiPergamino.Linea(s), UiPergamino.Px(4f, s));
            UiPergamino.Escribir(new Rect(marco.x + pad, marco.y + pad, w - 2f * pad, UiPergamino.Px(14f, s)),
                _cabecera, Letra.Titulo, s * 0.75f, TextAnchor.MiddleLeft);
            float y = marco.y + pad + UiPergamino.Px(20f, s);
            for (int i = 0; i < _filas; i++, y += fila + sep)
            {
                Character c = _siguen[i];
                // A character destroyed since the refresh leaves an empty slot, because y still
                // advances.
                if (c == null) continue;
                Rect celda = new Rect(marco.x + pad, y, w - 2f * pad, fila);
                UiPergamino.Relleno(celda, PaletaPergamino.Hoja);
                float tx = celda.x + UiPergamino.Px(7f, s);
                float ancho = celda.width - UiPergamino.Px(14f, s);
                float t = celda.y + UiPergamino.Px(5f, s);
                UiPergamino.Escribir(new Rect(tx, t, ancho, UiPergamino.Px(15f, s)), _nombres[i], Letra.HojaPeque, s, TextAnchor.MiddleLeft);
                if (!string.IsNullOrEmpty(_cargos[i]))
                    UiPergamino.Escribir(new Rect(tx, t + UiPergamino.Px(15f, s), ancho, UiPergamino.Px(13f, s)), _cargos[i], Letra.Suave, s * 0.9f, TextAnchor.MiddleLeft);
                // Health is read at each paint, and the bar colour follows the percentage through
                // PaletaPergamino.Vida.
                UiPergamino.Barra(new Rect(tx, celda.yMax - UiPergamino.Px(15f, s), ancho, UiPergamino.Px(9f, s)),
                    c.GetHealthPercentage(), s, PaletaPergamino.Vida(c.GetHealthPercentage()));
            }
        }
    }
}
