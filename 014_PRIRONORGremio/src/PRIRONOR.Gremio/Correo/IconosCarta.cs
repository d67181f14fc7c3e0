using UnityEngine;
using PRIRONOR.Core; using PRIRONOR.Core.I18n;

namespace PRIRONOR.Gremio.Correo
{
    /// <summary>Los gráficos de la carta, cerrada y abierta, en dos tonos: el de la bandeja y el del oro.</summary>
    internal static class IconosCarta
    {
        // [tono], 0 la bandeja / 1 el oro — [0 cerrada / 1 abierta]
        private static readonly string[,] Nombres = { { "correo_cerrada", "correo_abierta" }, { "correo_cerrada_oro", "correo_abierta_oro" } };

        public static Sprite Obtener(CorreoRules.Carta c) =>
            Iconos.Get(Nombres[c.OroPendiente ? 1 : 0, c.Estado != CorreoRules.Estado.Nueva ? 1 : 0]);
    }
}
