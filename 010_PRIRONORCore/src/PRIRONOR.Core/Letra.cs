/*
 * Defines a fixed set of text styles, each an unscaled pixel size, a color from PaletaPergamino
 * and an italic flag. The constructor is private, so only the static instances declared here
 * exist. Callers such as the height cache in EstadoListaVacia compare them by reference, so each
 * instance works as the identity of its style.
 */
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Estilo de un texto del pergamino: el tamaño sin escalar, su color y si va en cursiva.
    /// </summary>
    public sealed class Letra
    {
        /// <summary>
        /// This is the size before scaling, and callers supply the scale factor separately.
        /// </summary>
        public readonly float Px;
        public readonly Color Color;
        public readonly bool Cursiva;

        /// <summary>
        /// The italic flag defaults to false, and only SuaveCursiva sets it.
        /// </summary>
        private Letra(float px, Color color, bool cursiva = false)
        {
            Px = px;
            Color = color;
            Cursiva = cursiva;
        }

        // Sobre la madera.
        public static readonly Letra Titulo = new Letra(16f, PaletaPergamino.TextoClaro);
        public static readonly Letra Subtitulo = new Letra(12f, PaletaPergamino.TextoClaroSuave);
        public static readonly Letra Madera = new Letra(13f, PaletaPergamino.TextoMadera);
        public static readonly Letra MaderaSuave = new Letra(13f, PaletaPergamino.TextoClaroSuave);
        public static readonly Letra MaderaPeque = new Letra(12f, PaletaPergamino.TextoClaroSuave);
        public static readonly Letra Pie = new Letra(11f, PaletaPergamino.Pie);
        // Filas de las listas.
        public static readonly Letra Lista = new Letra(12f, PaletaPergamino.TextoMadera);
        public static readonly Letra ListaApagada = new Letra(12f, PaletaPergamino.ListaApagada);
        // Botones y pestañas.
        public static readonly Letra Boton = new Letra(12f, PaletaPergamino.TextoClaro);
        public static readonly Letra Pestana = new Letra(12f, PaletaPergamino.TextoClaroSuave);
        /// <summary>
        /// PestanaActiva uses the ink color instead of the light tone of Pestana, so the active tab
        /// stands out at the same size.
        /// </summary>
        public static readonly Letra PestanaActiva = new Letra(12f, PaletaPergamino.Tinta);
        // Impreso del pergamino.
        public static readonly Letra HojaTitulo = new Letra(16f, PaletaPergamino.Tinta);
        public static readonly Letra Hoja = new Letra(13f, PaletaPergamino.Tinta);
        public static readonly Letra HojaPeque = new Letra(12f, PaletaPergamino.Tinta);
        public static readonly Letra Suave = new Letra(12f, PaletaPergamino.TintaSuave);
        /// <summary>
        /// SuaveCursiva differs from Suave only in italics, but as a separate instance it gets its
        /// own entry in reference-keyed caches.
        /// </summary>
        public static readonly Letra SuaveCursiva = new Letra(12f, PaletaPergamino.TintaSuave, true);
        public static readonly Letra Encabezado = new Letra(13f, PaletaPergamino.Encabezado);
        public static readonly Letra Columna = new Letra(12f, PaletaPergamino.Encabezado);
        public static readonly Letra Aviso = new Letra(12f, PaletaPergamino.TintaAviso);
        /// <summary>
        /// Cifra is the largest style, at 20 unscaled pixels.
        /// </summary>
        public static readonly Letra Cifra = new Letra(20f, PaletaPergamino.Tinta);

    }
}
