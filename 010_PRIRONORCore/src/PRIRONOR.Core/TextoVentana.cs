/*
 * Draws wrapped, clipped text inside a scroll view. One shared style and one shared `GUIContent`
 * are reused for measuring, and each call overwrites their font, colour, alignment and size.
 */
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Texto libre de ventanas (Codex, tutorial) con desplazamiento propio.
    /// </summary>
    public static class TextoVentana
    {
        private static GUIStyle _estilo;

        /// <summary>Dibuja <paramref name="texto"/> dentro de <paramref name="zona"/> y actualiza el scroll propio.</summary>
        public static void Dibujar(Rect zona, ref Vector2 scroll, string texto, int tamano,
            float escala, Color? color = null, TextAnchor alineacion = TextAnchor.UpperLeft)
        {
            var basee = MTGui.Style(tamano, MTGui.Texto);
            if (_estilo == null)
                _estilo = new GUIStyle(basee) { wordWrap = true, clipping = TextClipping.Clip };
            _estilo.font = basee.font;
            _estilo.normal.textColor = color ?? MTGui.Texto;
            _estilo.alignment = alineacion;
            // Floor of 11: size 14 at scale 0.5 gives 7, which is raised to 11.
            _estilo.fontSize = Mathf.Max(11, Mathf.RoundToInt(tamano * escala));
            // Reserves 22 scaled pixels for the vertical scrollbar; the width is kept at least 1.
            float ancho = Mathf.Max(1f, zona.width - 22f * escala);
            // The content is at least as tall as the zone, so short text does not shrink the view.
            float alto = Mathf.Max(zona.height, _estilo.CalcHeight(Contenido(texto), ancho));
            scroll = GUI.BeginScrollView(zona, scroll, new Rect(0f, 0f, ancho, alto));
            GUI.Label(new Rect(0f, 0f, ancho, alto), texto, _estilo);
            GUI.EndScrollView();
        }

        private static GUIContent Contenido(string texto)
        {
            Medida.text = texto;
            return Medida;
        }

        private static readonly GUIContent Medida = new GUIContent();
    }
}
