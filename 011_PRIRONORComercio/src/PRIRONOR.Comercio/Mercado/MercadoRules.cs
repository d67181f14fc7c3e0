using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PRIRONOR.Comercio.Mercado
{
    /// <summary>
    /// Índice de precio por objeto: baja con las ventas y se repone con el tiempo (MEJORA MERCADO).
    /// La serialización se hace a mano (culture fija) porque el SAVE es declarativo: no
    /// depende del formato por omisión del runtime ni de la cultura de la máquina.
    /// </summary>
    public static class MercadoRules
    {
        public const float Minimo = 0.65f; // suelo: el mercado nunca se desploma
        public const float Maximo = 1.75f; // techo
        public const float VidaMediaDias = 2.5f;
        public const int MaxEntradas = 400; // techo de SAVE

        public static float Paso(float volumenDia, float elasticidad)
        {
            return elasticidad / Math.Max(1f, volumenDia);
        }

        public static float Mover(float indice, int unidadesVendidas, float volumenDia,
            float elasticidad)
        {
            // el índice cae de forma exponencial con las unidades vendidas;
            // exp evita el efecto bisagra de multiplicar repetidamente un stack enorme.
            double factor = Math.Exp(-unidadesVendidas * Paso(volumenDia, elasticidad));
            return Limitar((float)(indice * factor));
        }

        public static float Reponer(float indice, float dias)
        {
            if (dias <= 0f)
            {
                return indice;
            }
            double restante = Math.Pow(0.5, dias / VidaMediaDias);
            double n = Math.Log(Math.Max(0.001, indice)) * restante;
            return Limitar((float)Math.Exp(n));
        }

        public static float Limitar(float i)
        {
            if (float.IsNaN(i) || float.IsInfinity(i))
            {
                return 1f;
            }
            return Math.Max(Minimo, Math.Min(Maximo, i));
        }

        public static string Escribir(Dictionary<string, Entrada> m)
        {
            StringBuilder b = new StringBuilder();
            int n = 0;
            foreach (KeyValuePair<string, Entrada> kv in m)
            {
                if (Math.Abs(kv.Value.Indice - 1f) < 0.01f || n >= MaxEntradas)
                {
                    continue; // no merece ocupar espacio: casi neutral
                }
                if (b.Length > 0)
                {
                    b.Append(';');
                }
                b.Append(kv.Key).Append('=').Append(kv.Value.Indice.ToString("0.###",
                    CultureInfo.InvariantCulture)).Append('@')
                    .Append(kv.Value.Dia.ToString("0.##", CultureInfo.InvariantCulture));
                n++;
            }
            return b.ToString();
        }

        public static Dictionary<string, Entrada> Leer(string s)
        {
            Dictionary<string, Entrada> m = new Dictionary<string, Entrada>();
            if (string.IsNullOrEmpty(s))
            {
                return m;
            }
            foreach (string lin in s.Split(';'))
            {
                int i1 = lin.IndexOf('=');
                int i2 = lin.IndexOf('@');
                float ind;
                double dia;
                if (i1 <= 0 || i2 <= i1 || m.Count >= MaxEntradas
                    || !float.TryParse(lin.Substring(i1 + 1, i2 - i1 - 1),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out ind)
                    || !double.TryParse(lin.Substring(i2 + 1),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out dia)
                    || double.IsNaN(dia))
                {
                    continue; // puede venir corrupto/vacío: no rompe el SAVE
                }
                m[lin.Substring(0, i1)] = new Entrada { Indice = Limitar(ind), Dia = dia };
            }
            return m;
        }

        /// <summary>Indice efectivo a día <paramref name="hoy"/> (con reposición aplicada).</summary>
        public static float Hoy(Entrada e, double hoy)
        {
            return e == null ? 1f : Reponer(e.Indice, (float)Math.Max(0, hoy - e.Dia));
        }

        public sealed class Entrada
        {
            public float Indice = 1f;
            public double Dia;
        }
    }
}
