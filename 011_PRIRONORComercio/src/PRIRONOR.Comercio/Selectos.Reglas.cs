using System;
using System.Collections.Generic;

namespace PRIRONOR.Comercio
{
    public static class SelectosRules
    {
        /// <summary>Rango del gremio que exigen las ofertas selectas.</summary>
        public const int RangoSelecto = 3;
        /// <summary>Ofertas extra en las casas del área de peligro.</summary>
        public const int ExtraPeligro = 3;

        /// <summary>Jefes en orden de aparición; la etapa 0 son las ofertas sin jefe.</summary>
        public static readonly string[] Etapas =
        {
            "", // ofertas sin jefe
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        public static int Etapa(string jefe) => Math.Max(0, Array.IndexOf(Etapas, jefe ?? ""));

        /// <summary>El jefe más temprano que aún bloquea alguna oferta; null si no queda.</summary>
        public static string Siguiente(List<OfertaComercio> ofertas, Func<string, bool> desbloqueado)
        {
            string mejor = null;
            int mejorEtapa = int.MaxValue;
            foreach (var o in ofertas)
                if (!desbloqueado(o.JefeRequerido))
                {
                    var e = Etapa(o.JefeRequerido);
                    if (e < mejorEtapa) { mejorEtapa = e; mejor = o.JefeRequerido; }
                }
            return mejor;
        }

        /// <summary>Rango exigido: 3 a secas; uno menos dentro del área de peligro.</summary>
        public static int RangoPara(bool zonaPeligrosa) => zonaPeligrosa ? RangoSelecto - 1 : RangoSelecto;

        public static int Extra(bool zonaPeligrosa) => zonaPeligrosa ? ExtraPeligro : 0;
    }
}
