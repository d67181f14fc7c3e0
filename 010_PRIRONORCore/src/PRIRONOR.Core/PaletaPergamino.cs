/*
 * Holds a fixed palette of opaque colors built from 24-bit hex RGB values, grouped into wood and
 * lists, sheets and ink, coins and bars, and health-bar bands. Vida picks one of the three health
 * colors from the fraction of health left.
 */
using UnityEngine;

namespace PRIRONOR.Core
{
    public static class PaletaPergamino
    {
        /// <summary>
        /// Splits the value into bytes: 0x3B2A1C gives r = 59/255 ≈ 0.231, g = 42/255 ≈ 0.165, b =
        /// 28/255 ≈ 0.110. Alpha is always 1, and any bits above the low 24 are masked off.
        /// </summary>
        static Color Hex(int rgb) => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);

        // Madera y listas
        public static readonly Color Madera      = Hex(0x3B2A1C);
        public static readonly Color BordeMadera = Hex(0x6B4D30);
        public static readonly Color Lista       = Hex(0x2C1F14);
        public static readonly Color RayaLista   = Hex(0x4A3523);
        public static readonly Color FilaElegida = Hex(0x5A3F27);

        // Hojas y tinta
        public static readonly Color Boton       = Hex(0x5A3F27);
        /// <summary>
        /// Boton, defined just above, has the same value as FilaElegida, so buttons and the
        /// selected list row share one color.
        /// </summary>
        public static readonly Color BordeBoton  = Hex(0x8D6A40);
        public static readonly Color Hoja        = Hex(0xECDCB4);
        public static readonly Color BordeHoja   = Hex(0xA88A5A);
        public static readonly Color Raya        = Hex(0xB89A68);
        public static readonly Color RayaTabla   = Hex(0xC4A874);   // más clara que Raya
        public static readonly Color Hueco       = Hex(0xD6C296);
        public static readonly Color Tinta       = Hex(0x2B1D10);
        public static readonly Color TintaSuave  = Hex(0x6A4C2A);
        public static readonly Color Encabezado  = Hex(0x5A3D1E);
        public static readonly Color TintaAviso  = Hex(0x7A3B22);
        public static readonly Color TextoClaro     = Hex(0xF0DFB4);
        public static readonly Color TextoMadera    = Hex(0xE9D9B8);
        public static readonly Color TextoClaroSuave = Hex(0xD6BF93);
        public static readonly Color ListaApagada    = Hex(0x8A7558);
        public static readonly Color Pie          = Hex(0xD2BD94);
        public static readonly Color Resalte      = Hex(0xE0B86A);
        public static readonly Color BarraFondo   = Hex(0xC9B48A);

        // Monedas y barras
        public static readonly Color MonedaOro    = Hex(0xE2B13C);
        public static readonly Color MonedaBorde  = Hex(0x9A6F1E);
        /// <summary>
        /// Has the same value as TintaAviso.
        /// </summary>
        public static readonly Color BarraRelleno = Hex(0x7A3B22);

        // Tiras de la barra de vida
        public static readonly Color VidaAlta    = Hex(0x5F8F3A);
        public static readonly Color VidaMedia   = Hex(0xC9A227);
        public static readonly Color VidaBaja    = Hex(0xA8321F);

        /// <summary>Color de la barra de vida según la fracción que queda.</summary>
        public static Color Vida(float fraccion) =>
            fraccion > 0.6f ? VidaAlta : fraccion > 0.3f ? VidaMedia : VidaBaja;
    }
}
