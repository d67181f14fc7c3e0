/*
 * Keeps the state of the selected item's sheet on the right of the trade screen and draws that
 * sheet with immediate-mode GUI calls. The state covers the selection key, the quantity, the
 * proposed price with its editable text, and the description scroll position. Elegir and Reiniciar
 * reset that state, and it otherwise carries over between frames. Dibujar shows a fixed unit price
 * and a total supplied by the caller. DibujarVenta adds an editable price field, keeps only its
 * digits, and computes the total itself as the proposed price times the quantity.
 */
using System.Globalization;
using System.Text;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Comercio
{
    /// <summary>Ficha genérica del lado derecho: cantidad y total.</summary>
    internal sealed class FichaOperacion
    {
        /// <summary>
        /// Current selection. Elegir compares it with Equals, so passing an equal key again keeps
        /// the user's input.
        /// </summary>
        object _clave;
        /// <summary>
        /// -1 means no price has been proposed yet. DibujarVenta then seeds it from the merchant's
        /// base price.
        /// </summary>
        int _precioPropuesto = -1;
        string _textoPrecio = "";
        public int Cantidad { get; private set; } = 1;
        /// <summary>
        /// The getter never returns less than 1. The setter also rewrites the field text, leaving
        /// it empty for values of 0 or below, which DibujarVenta then replaces with the base price.
        /// </summary>
        public int PrecioPropuesto { get { return _precioPropuesto < 1 ? 1 : _precioPropuesto; } set { _precioPropuesto = value; _textoPrecio = value > 0 ? value.ToString() : ""; } }

        public void Elegir(object clave)
        {
            // The sheet is drawn every frame, so an unchanged selection must not reset the
            // quantity, price or scroll.
            if (Equals(clave, _clave)) return;
            _clave = clave;
            Cantidad = 1;
            _precioPropuesto = -1;
            _textoPrecio = "";
            _descripcion = Vector2.zero;
        }

        public void Reiniciar()
        {
            _clave = null;
            Cantidad = 1;
            _precioPropuesto = -1;
            _textoPrecio = "";
            _descripcion = Vector2.zero;
        }

        /// <summary>
        /// Scroll offset of the description box. It is reset whenever the selection changes.
        /// </summary>
        Vector2 _descripcion;

        /// <summary>Dibuja la ficha: nombre, precio unitario, cantidad, total y el motivo.</summary>
        public void Dibujar(Rect zona, float s, string nombre, string sub, string descripcion,
            int unidad, int total, int maximo, string motivo)
        {
            // If stock or funds fall below the chosen quantity, the quantity drops to the new
            // maximum. A maximo of 0 or less still leaves 1.
            Cantidad = Mathf.Clamp(Cantidad, 1, Mathf.Max(1, maximo));
            var hoja = UiPergamino.Hoja(zona, s, false);
            var y = hoja.y;
            UiPergamino.TituloHoja(ref y, hoja, nombre, sub, s);
            if (!string.IsNullOrEmpty(descripcion))
            {
                // The description box is at most 64 scaled pixels tall, and longer text scrolls
                // inside it.
                var alto = Mathf.Min(UiPergamino.Px(64f, s), UiPergamino.Alto(descripcion, Letra.Hoja, s, hoja.width - UiPergamino.Px(14f, s)));
                UiPergamino.TextoDesplazable(new Rect(hoja.x, y, hoja.width, alto), ref _descripcion, descripcion, Letra.Hoja, s);
                y += alto + UiPergamino.Px(8f, s);
            }
            UiPergamino.DatoOro(ref y, hoja, Tr.Get("com_unit"), unidad, s);
            var fila = UiPergamino.Px(20f, s);
            UiPergamino.Escribir(new Rect(hoja.x, y, hoja.width * 0.5f, fila), Tr.Get("com_qty"), Letra.Hoja, s, TextAnchor.MiddleLeft, false);
            Cantidad = UiPergamino.Cantidad(new Rect(hoja.xMax - UiPergamino.Px(78f, s), y, UiPergamino.Px(78f, s), fila), Cantidad, maximo, s);
            y += fila + UiPergamino.Px(6f, s);
            UiPergamino.Raya(new Rect(hoja.x, y, hoja.width, UiPergamino.Linea(s)));
            y += UiPergamino.Px(6f, s);
            UiPergamino.Escribir(new Rect(hoja.x, y, hoja.width * 0.5f, UiPergamino.Px(20f, s)), Tr.Get("com_total"), Letra.Hoja, s, TextAnchor.MiddleLeft, false);
            // The total is whatever the caller passes and is not derived here from unidad and
            // Cantidad.
            UiPergamino.Oro(new Rect(hoja.x, y, hoja.width, UiPergamino.Px(20f, s)), total, Letra.HojaTitulo, s, TextAnchor.MiddleRight);
            y += UiPergamino.Px(28f, s);
            if (!string.IsNullOrEmpty(motivo))
                UiPergamino.Escribir(new Rect(hoja.x, y, hoja.width, UiPergamino.Px(30f, s)), motivo, Letra.Aviso, s, envolver: true);
        }

        /// <summary>Ficha de venta: precio unitario negociable, cantidad y total.</summary>
        public void DibujarVenta(Rect zona, float s, string nombre, string sub, string descripcion,
            int unidadBase, int maximo, string motivo)
        {
            Cantidad = Mathf.Clamp(Cantidad, 1, Mathf.Max(1, maximo));
            // On the first draw after a new selection or reset, the proposal starts at the base
            // price, or 1 if the base is 0 or less.
            if (_precioPropuesto < 1)
            {
                _precioPropuesto = Mathf.Max(1, unidadBase);
                _textoPrecio = _precioPropuesto.ToString();
            }

            var hoja = UiPergamino.Hoja(zona, s, false);
            var y = hoja.y;
            UiPergamino.TituloHoja(ref y, hoja, nombre, sub, s);
            
            if (!string.IsNullOrEmpty(descripcion))
            {
                var alto = Mathf.Min(UiPergamino.Px(50f, s), UiPergamino.Alto(descripcion, Letra.Hoja, s, hoja.width - UiPergamino.Px(14f, s)));
                UiPergamino.TextoDesplazable(new Rect(hoja.x, y, hoja.width, alto), ref _descripcion, descripcion, Letra.Hoja, s);
                y += alto + UiPergamino.Px(6f, s);
            }

            UiPergamino.DatoOro(ref y, hoja, Tr.Get("com_unit_offer"), unidadBase, s, margen: 4f); // El precio del mercader queda como referencia
            var fila = UiPergamino.Px(20f, s);
            
            var msgPrecio = Tr.Get("com_haggle_your_price");
            if (_precioPropuesto > unidadBase)
            {
                // Markup is shown as a rounded percentage over the base. For example, base 80 and
                // proposal 100 give (100-80)/80*100 = 25. No note appears when the proposal is at
                // or below the base.
                int aum = Mathf.RoundToInt((float)(_precioPropuesto - unidadBase) / Mathf.Max(1, unidadBase) * 100f);
                msgPrecio += $" ({Tr.Get("com_haggle_markup", aum)})";
            }
            
            // Fila de precio propuesto
            UiPergamino.Escribir(new Rect(hoja.x, y, hoja.width * 0.6f, fila), msgPrecio, Letra.Hoja, s, TextAnchor.MiddleLeft, false);
            var ancho = UiPergamino.Px(78f, s);
            // The control name must match the focus check below. Input is limited to 8 characters.
            var nuevoTexto = UiPergamino.CampoTextoHoja(new Rect(hoja.xMax - ancho, y, ancho, fila), "com_precio_propuesto", _textoPrecio, 8, s, TextAnchor.MiddleCenter);
            if (nuevoTexto != _textoPrecio)
            {
                // Any character that is not a digit is removed, so typing "1.2a5" leaves "125".
                var sb = new StringBuilder(nuevoTexto.Length);
                for (int i = 0; i < nuevoTexto.Length; i++)
                    if (char.IsDigit(nuevoTexto[i])) sb.Append(nuevoTexto[i]);
                _textoPrecio = sb.ToString();
                
                // NumberStyles.None rejects signs and separators. Parsed values are clamped to
                // 1..9999999. An emptied field sets the price to 1 while the user is still typing.
                if (int.TryParse(_textoPrecio, NumberStyles.None, CultureInfo.InvariantCulture, out int val))
                    _precioPropuesto = Mathf.Clamp(val, 1, 9999999);
                else if (string.IsNullOrEmpty(_textoPrecio))
                    _precioPropuesto = 1;
            }
            // Si pierde el foco y lo dejó vacío, restaura el precio base
            if (GUI.GetNameOfFocusedControl() != "com_precio_propuesto" && (string.IsNullOrEmpty(_textoPrecio) || _precioPropuesto < 1))
            {
                // Once the field loses focus with no usable value, the base price comes back, so a
                // blank field never stays in place.
                _precioPropuesto = Mathf.Max(1, unidadBase);
                _textoPrecio = _precioPropuesto.ToString();
            }

            y += fila + UiPergamino.Px(4f, s);
            
            // Fila de cantidad
            UiPergamino.Escribir(new Rect(hoja.x, y, hoja.width * 0.5f, fila), Tr.Get("com_qty"), Letra.Hoja, s, TextAnchor.MiddleLeft, false);
            // This is the same quantity control as in Dibujar, placed below the price row.
            Cantidad = UiPergamino.Cantidad(new Rect(hoja.xMax - UiPergamino.Px(78f, s), y, UiPergamino.Px(78f, s), fila), Cantidad, maximo, s);
            y += fila + UiPergamino.Px(4f, s);
            
            // Total
            int totalPropuesto = _precioPropuesto * Cantidad;
            
            // Unlike Dibujar, the total comes from the proposed price times the quantity, not from
            // a value the caller passes in.
            UiPergamino.Raya(new Rect(hoja.x, y, hoja.width, UiPergamino.Linea(s)));
            y += UiPergamino.Px(4f, s);
            UiPergamino.Escribir(new Rect(hoja.x, y, hoja.width * 0.5f, UiPergamino.Px(20f, s)), Tr.Get("com_total"), Letra.Hoja, s, TextAnchor.MiddleLeft, false);
            UiPergamino.Oro(new Rect(hoja.x, y, hoja.width, UiPergamino.Px(20f, s)), totalPropuesto, Letra.HojaTitulo, s, TextAnchor.MiddleRight);
            y += UiPergamino.Px(24f, s);
            if (!string.IsNullOrEmpty(motivo))
                UiPergamino.Escribir(new Rect(hoja.x, y, hoja.width, UiPergamino.Px(30f, s)), motivo, Letra.Aviso, s, envolver: true);
        }
    }
}
