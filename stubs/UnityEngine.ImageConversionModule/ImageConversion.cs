// Stand-in for Unity's ImageConversion (assembly UnityEngine.ImageConversionModule, looked up by name): LoadImage decodes PNG files for real; other formats are refused.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }

        // Como Unity: la textura toma el tamaño y los píxeles de la imagen; false si no se puede leer.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // markNonReadable is never read, so the texture stays readable afterwards; in Unity,
            // passing true frees the CPU copy of the pixels and marks the texture as no longer
            // readable.
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            if (!Png.Leer(data, out int ancho, out int alto, out Color[] filasArribaAbajo)) return false;
            tex.Redimensionar(ancho, alto);
            // En Unity la fila 0 es la de abajo; en PNG, la de arriba.
            var px = new Color[ancho * alto];
            for (int y = 0; y < alto; y++)
                Array.Copy(filasArribaAbajo, (alto - 1 - y) * ancho, px, y * ancho, ancho);
            tex.SetPixels(px);
            tex.m_datosOriginales = data;
            return true;
        }

        // Lector de PNG: todos los tipos de color y profundidades, entrelazado Adam7 incluido.
        private static class Png
        {
            private static readonly byte[] Firma = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Adam7: fila inicial, columna inicial, paso de fila, paso de columna.
            private static readonly int[,] Pasadas = { { 0, 0, 8, 8 }, { 0, 4, 8, 8 }, { 4, 0, 8, 4 }, { 0, 2, 4, 4 }, { 2, 0, 4, 2 }, { 0, 1, 2, 2 }, { 1, 0, 2, 1 } };

            private static int Entero(byte[] d, int i) { return (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3]; }

            public static bool Leer(byte[] d, out int ancho, out int alto, out Color[] px)
            {
                ancho = alto = 0;
                px = null;
                if (d.Length < 8) return false;
                for (int i = 0; i < 8; i++) if (d[i] != Firma[i]) return false;

                int prof = 0, tipo = 0, entrelazado = 0;
                byte[] paleta = null, transp = null;
                var idat = new MemoryStream();
                int pos = 8;
                bool cabecera = false;
                while (pos + 8 <= d.Length)
                {
                    int largo = Entero(d, pos);
                    string nombre = System.Text.Encoding.ASCII.GetString(d, pos + 4, 4);
                    int datos = pos + 8;
                    if (largo < 0 || datos + largo > d.Length) return false;
                    switch (nombre)
                    {
                        case "IHDR":
                            if (largo < 13) return false;
                            ancho = Entero(d, datos);
                            alto = Entero(d, datos + 4);
                            prof = d[datos + 8];
                            tipo = d[datos + 9];
                            entrelazado = d[datos + 12];
                            cabecera = true;
                            break;
                        case "PLTE":
                            paleta = new byte[largo];
                            Array.Copy(d, datos, paleta, 0, largo);
                            break;
                        case "tRNS":
                            transp = new byte[largo];
                            Array.Copy(d, datos, transp, 0, largo);
                            break;
                        case "IDAT":
                            idat.Write(d, datos, largo);
                            break;
                    }
                    if (nombre == "IEND") break;
                    pos = datos + largo + 4;
                }
                if (!cabecera || ancho <= 0 || alto <= 0) return false;
                int canales;
                switch (tipo)
                {
                    case 0: canales = 1; break;
                    case 2: canales = 3; break;
                    case 3: canales = 1; if (paleta == null) return false; break;
                    case 4: canales = 2; break;
                    case 6: canales = 4; break;
                    default: return false;
                }
                if (prof != 1 && prof != 2 && prof != 4 && prof != 8 && prof != 16) return false;

                byte[] crudo;
                try
                {
                    idat.Position = 0;
                    using (var z = new ZLibStream(idat, CompressionMode.Decompress))
                    using (var salida = new MemoryStream())
                    {
                        z.CopyTo(salida);
                        crudo = salida.ToArray();
                    }
                }
                catch (InvalidDataException) { return false; }

                int bitsPixel = canales * prof;
                int bytesPixel = Math.Max(1, bitsPixel / 8);
                px = new Color[ancho * alto];
                int leido = 0;
                int pasadas = entrelazado == 1 ? 7 : 1;
                for (int p = 0; p < pasadas; p++)
                {
                    int f0 = entrelazado == 1 ? Pasadas[p, 0] : 0, c0 = entrelazado == 1 ? Pasadas[p, 1] : 0;
                    int df = entrelazado == 1 ? Pasadas[p, 2] : 1, dc = entrelazado == 1 ? Pasadas[p, 3] : 1;
                    int pw = (ancho - c0 + dc - 1) / dc, ph = (alto - f0 + df - 1) / df;
                    if (pw <= 0 || ph <= 0) continue;
                    int paso = (pw * bitsPixel + 7) / 8;
                    var previa = new byte[paso];
                    var fila = new byte[paso];
                    for (int y = 0; y < ph; y++)
                    {
                        if (leido + 1 + paso > crudo.Length) return false;
                        int filtro = crudo[leido];
                        Array.Copy(crudo, leido + 1, fila, 0, paso);
                        leido += 1 + paso;
                        if (!Desfiltrar(filtro, fila, previa, bytesPixel)) return false;
                        for (int x = 0; x < pw; x++)
                            px[(f0 + y * df) * ancho + c0 + x * dc] = Pixel(fila, x, prof, tipo, canales, paleta, transp);
                        var t = previa; previa = fila; fila = t;
                    }
                }
                return true;
            }

            private static bool Desfiltrar(int filtro, byte[] fila, byte[] previa, int bpp)
            {
                for (int i = 0; i < fila.Length; i++)
                {
                    int a = i >= bpp ? fila[i - bpp] : 0;
                    int b = previa[i];
                    int c = i >= bpp ? previa[i - bpp] : 0;
                    int suma;
                    switch (filtro)
                    {
                        case 0: suma = 0; break;
                        case 1: suma = a; break;
                        case 2: suma = b; break;
                        case 3: suma = (a + b) >> 1; break;
                        case 4:
                            int pp = a + b - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c);
                            suma = pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                            break;
                        default: return false;
                    }
                    fila[i] = (byte)(fila[i] + suma);
                }
                return true;
            }

            // Muestra "k" (en unidades de la profundidad) de la fila.
            private static int Muestra(byte[] fila, int k, int prof)
            {
                if (prof == 8) return fila[k];
                if (prof == 16) return (fila[2 * k] << 8) | fila[2 * k + 1];
                int bit = k * prof;
                int desplaza = 8 - prof - (bit & 7);
                return (fila[bit >> 3] >> desplaza) & ((1 << prof) - 1);
            }

            private static Color Pixel(byte[] fila, int x, int prof, int tipo, int canales, byte[] paleta, byte[] transp)
            {
                float max = (1 << prof) - 1;
                int k = x * canales;
                switch (tipo)
                {
                    case 0:
                        {
                            int g = Muestra(fila, k, prof);
                            float a = transp != null && transp.Length >= 2 && ((transp[0] << 8) | transp[1]) == g ? 0f : 1f;
                            float v = g / max;
                            return new Color(v, v, v, a);
                        }
                    case 2:
                        {
                            int r = Muestra(fila, k, prof), g = Muestra(fila, k + 1, prof), b = Muestra(fila, k + 2, prof);
                            float a = 1f;
                            if (transp != null && transp.Length >= 6 && ((transp[0] << 8) | transp[1]) == r
                                && ((transp[2] << 8) | transp[3]) == g && ((transp[4] << 8) | transp[5]) == b) a = 0f;
                            return new Color(r / max, g / max, b / max, a);
                        }
                    case 3:
                        {
                            int i = Muestra(fila, k, prof);
                            if (3 * i + 2 >= paleta.Length) return new Color(0f, 0f, 0f, 1f);
                            float a = transp != null && i < transp.Length ? transp[i] / 255f : 1f;
                            return new Color(paleta[3 * i] / 255f, paleta[3 * i + 1] / 255f, paleta[3 * i + 2] / 255f, a);
                        }
                    case 4:
                        {
                            float v = Muestra(fila, k, prof) / max;
                            return new Color(v, v, v, Muestra(fila, k + 1, prof) / max);
                        }
                    default:
                        return new Color(Muestra(fila, k, prof) / max, Muestra(fila, k + 1, prof) / max,
                            Muestra(fila, k + 2, prof) / max, Muestra(fila, k + 3, prof) / max);
                }
            }
        }
    }
}
