/*
 * Holds fixed values for the magic staves, grimoires and rare scroll. Fijar pushes each one into
 * the shared item-value table through ValorObjeto.Fijar.
 */
using System.Collections.Generic;
using PRIRONOR.Core.Economia;

namespace PRIRONOR.Magia
{
    internal static class PreciosMagia
    {
        /// <summary>
        /// Keys are item prefab names; each value is passed to ValorObjeto.Fijar unchanged.
        /// </summary>
        private static readonly Dictionary<string, float> Valores = new Dictionary<string, float>
        {
            // Bastones
            ["MT_BastonAgua"] = 550, ["MT_BastonRudeus"] = 550, ["MT_BastonSilfide"] = 550, ["MT_BastonTempestad"] = 550,
            ["MT_BastonAquaHeartia"] = 1800, ["MT_BastonAzurith"] = 1800, ["MT_BastonIgnivar"] = 1800, ["MT_BastonAurelia"] = 1800,
            ["MT_BastonNihilum"] = 1800, ["MT_BastonZefiria"] = 1800,

            // Grimorios y pergaminos
            ["MT_GrimorioRunico"] = 250, ["MT_GranGrimorio"] = 1200, ["MT_PergaminoMagiaRara"] = 120,

        };

        /// <summary>
        /// Fija el valor de bastones, grimorios y pergaminos.
        /// </summary>
        public static void Fijar()
        {
            foreach (var kv in Valores)
            {
                ValorObjeto.Fijar(kv.Key, kv.Value);
            }
        }
    }
}
