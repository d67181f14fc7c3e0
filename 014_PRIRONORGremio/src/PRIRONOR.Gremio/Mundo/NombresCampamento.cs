using UnityEngine;

namespace PRIRONOR.Gremio.Mundo
{
    /// <summary>
    /// El nombre de un campamento de gremio: un tipo de puesto y el nombre de un guardia,
    /// ambos derivados de la posición del puesto, así que no hace falta guardar nada.
    /// </summary>
    public static class NombresCampamento
    {
        private const int TiposDePuesto = 5;

        public static string Nombre(Vector3 pos)
        {
            // Coordinates are truncated to whole metres before hashing. Two positions inside the
            // same metre square therefore get the same name.
            int hash = System.Math.Abs((int)pos.x * 73856093 ^ (int)pos.z * 19349663);
            // The uint modulo keeps tipo in 0..4, which selects keys gremio_tipo_puesto_0 to
            // gremio_tipo_puesto_4.
            int tipo = (int)((uint)hash % (uint)TiposDePuesto);
            string guardia = Guardias.AventureroNombres.Nombre(hash);
            return PRIRONOR.Core.I18n.Tr.Get("gremio_tipo_puesto_" + tipo, guardia);
        }
    }
}
