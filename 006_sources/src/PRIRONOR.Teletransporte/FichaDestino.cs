/*
 * Draws the detail panel for one teleport destination and reports the player's choice back to the
 * caller. Dibujar stacks its rows from top to bottom by advancing a running y offset, with every
 * size multiplied by the scale s. Labelled rows go through Dato and the price row goes through
 * Coste. It returns true only when the travel button was clicked and no blocking reason was given.
 * It sets verMapa separately, and the caller acts on each.
 */
using PRIRONOR.Core;
using PRIRONOR.Core.Economia;
using UnityEngine;
using I18n = PRIRONOR.Core.I18n;
using MapaMundo = PRIRONOR.Core.Mapa.MapaMundo;

namespace PRIRONOR.Teletransporte
{
    /// <summary>
    /// El panel derecho de la ventana de teletransporte: nombre y bioma del destino, distancia, dueño,
    /// con qué se paga, y los botones de viajar y de ver el mapa. Devuelve si se ha pulsado el botón de
    /// viajar con el destino disponible.
    /// </summary>
    internal static class FichaDestino
    {
        private static readonly Color Runa = new Color(0.45f, 0.85f, 1f, 1f);
        private static readonly Color Verde = new Color(0.62f, 0.83f, 0.54f);
        /// <summary>
        /// Cached scroll icon. It stays null until IconoPergamino finds it, and it is looked up
        /// again on each call until then.
        /// </summary>
        private static Sprite _pergamino;

        public static bool Dibujar(Rect zona, float s, DestinoCirculo d, int tarifa, bool pergamino,
            string motivo, Vector3 desde, Player p, out bool verMapa)
        {
            verMapa = false;

            float y = zona.y;
            float icono = 64f * s;
            MTGui.Icon(new Rect(zona.x, y, icono, icono), Iconos.Get("mapa_circulo") ?? Iconos.Get("portal_gremio"), 1f);
            MTGui.LabelWrap(new Rect(zona.x + icono + 12f * s, y, zona.width - icono - 12f * s, 40f * s),
                d.Nombre, 20, MTGui.Oro, TextAnchor.MiddleLeft, true);
            MTGui.Label(new Rect(zona.x + icono + 12f * s, y + 40f * s, zona.width - icono - 12f * s, 22f * s),
                RedCirculos.ObtenerNombreBioma(d.Bioma), 14, RedCirculos.ColorBioma(d.Bioma), TextAnchor.MiddleLeft);
            y += icono + 16f * s;

            // Only x and z count, so height differences are ignored. Example: 1530 gives "1.5 km"
            // and 850.4 gives "850 m".
            Vector2 entre = new Vector2(d.Posicion.x - desde.x, d.Posicion.z - desde.z);
            float dist = entre.magnitude;
            Dato(new Rect(zona.x, y, zona.width, 26f * s), I18n.Tr.Get("tele_ficha_distancia"),
                dist >= 1000f ? string.Format("{0:F1} km", dist / 1000f) : string.Format("{0:0} m", dist));
            y += 30f * s;

            string dueno = CirculoTeletransporte.TextoDueno(d.Dueno, d.Vendedor, p);
            // When TextoDueno returns nothing, the owner row is left out and takes no space.
            if (dueno.Length > 0)
            {
                Dato(new Rect(zona.x, y, zona.width, 26f * s), I18n.Tr.Get("tele_ficha_dueno"), dueno);
                y += 30f * s;
            }

            y += 10f * s;
            Coste(new Rect(zona.x, y, zona.width, 34f * s), s, tarifa, pergamino);
            y += 50f * s;

            // The previous enabled state is saved so that only the travel button greys out while a
            // blocking reason exists, and it is restored before the map button is drawn.
            bool habilitado = GUI.enabled;
            GUI.enabled = habilitado && motivo == null;
            bool viajar = BotonesJuego.Dibujar(new Rect(zona.x, y, zona.width, 46f * s),
                I18n.Tr.Get("tele_circulo_ui_travel").ToUpperInvariant() + "  »", true, VentanaDestinosCirculo.Piedra);
            GUI.enabled = habilitado;

            // El botón del mapa queda activo aunque no se pueda viajar al destino.
            y += 54f * s;
            verMapa = BotonesJuego.Dibujar(new Rect(zona.x, y, zona.width, 34f * s),
                I18n.Tr.Get("tele_ver_mapa"), false, VentanaDestinosCirculo.Piedra);

            y += 42f * s;
            if (motivo != null)
            {
                MTGui.LabelWrap(new Rect(zona.x, y, zona.width, 40f * s), motivo, 14, MTGui.Naranja, TextAnchor.UpperCenter);
            }

            // motivo is checked again so that a blocked destination never returns true.
            return viajar && motivo == null;
        }

        private static void Dato(Rect fila, string etiqueta, string valor)
        {
            MTGui.Label(new Rect(fila.x, fila.y, fila.width * 0.45f, fila.height), etiqueta, 14, MTGui.Gris);
            MTGui.Label(new Rect(fila.x + fila.width * 0.45f, fila.y, fila.width * 0.55f, fila.height), valor, 15, MTGui.Texto, TextAnchor.MiddleRight);
        }

        private static void Coste(Rect fila, float s, int tarifa, bool pergamino)
        {
            MTGui.Label(new Rect(fila.x, fila.y, fila.width * 0.45f, fila.height),
                I18n.Tr.Get("tele_ficha_coste"), 16, MTGui.Texto);

            float lado = 30f * s;
            // The same three cases pick the icon, text and colour, in this order. A scroll payment
            // wins over any fee, a positive fee shows coins, and a fee of zero or less shows the
            // free text in green with no icon.
            Sprite icono = pergamino ? IconoPergamino() : (tarifa > 0 ? Monedas.Icono : null);
            string valor = pergamino ? I18n.Tr.Get("tele_ficha_un_pergamino") : tarifa > 0 ? tarifa.ToString() : I18n.Tr.Get("tele_gratis");
            Color color = pergamino ? Runa : tarifa > 0 ? MTGui.Oro : Verde;
            // The value label starts at 40% of the row and ends before the icon slot when there is
            // an icon. Example: a 400-wide row at s = 1 with an icon gives 400 - 30 - 6 - 160 =
            // 204.
            float anchoValor = (icono != null ? fila.xMax - lado - 6f * s : fila.xMax) - fila.x - fila.width * 0.4f;
            MTGui.Label(new Rect(fila.x + fila.width * 0.4f, fila.y, anchoValor, fila.height), valor, 19, color, TextAnchor.MiddleRight, true);

            Rect rIcono = new Rect(fila.xMax - lado, fila.y + (fila.height - lado) * 0.5f, lado, lado);
            // A scroll draws its sprite and returns. A fee draws its coin through
            // UiPergamino.Moneda at 70% of the slot rather than from icono.
            if (pergamino && icono != null)
            {
                MTGui.Icon(rIcono, icono, 1f);
                return;
            }
            if (tarifa > 0)
            {
                UiPergamino.Moneda(Encoger(rIcono, 0.7f));
            }
        }

        /// <summary>
        /// Scales a rect about its centre. Example: a 30×30 rect at 100,100 with f = 0.7 becomes
        /// 21×21 at 104.5,104.5.
        /// </summary>
        private static Rect Encoger(Rect r, float f) =>
            new Rect(r.center.x - r.width * f / 2f, r.center.y - r.height * f / 2f, r.width * f, r.height * f);

        private static Sprite IconoPergamino()
        {
            // The lookup is only tried once ObjectDB exists. If the prefab, ItemDrop or icon is
            // missing, the cache stays null.
            if (_pergamino == null && ObjectDB.instance != null)
            {
                _pergamino = ObjectDB.instance.GetItemPrefab("MT_PergaminoGremio")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
            }
            return _pergamino;
        }
    }
}
