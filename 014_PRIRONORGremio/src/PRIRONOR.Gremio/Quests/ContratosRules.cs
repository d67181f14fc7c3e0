using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Gremio.Quests
{
    /// <summary>
    /// Contratos activos — naturaleza.
    /// Hasta tres a la vez, con pruebas o sin ellas. El contrato con pruebas paga más:
    /// tienes contrincantes carteados y un gremio que se entera.
    /// Todo a nivel de función, por tests y headless.
    /// </summary>
    public static class ContratosRules
    {
        /// <summary>Lo que paga a quien aguanta a los carteados.</summary>
        public const float BonoOro = 1.4f;
        /// <summary>
        /// Contracts with proofs pay 25% more points; 200 base points become 250.
        /// </summary>
        public const float BonoPuntos = 1.25f;
        /// <summary>
        /// Leer never keeps more than this many entries, and Maximo never returns more than this.
        /// </summary>
        public const int MaximoGuardados = 3;

        /// <summary>
        /// Cuántos pueden llevarse a la vez. Contratos de 2-3 piezas y un techo fijo en
        /// 3 llegan al llenarse: el personaje se quedaba bloqueado, con mercancía encima
        /// y cuatro horas de enfriamiento que no le dejaban salir. Subir con el rango
        /// recompensa al que investiga y al que aguanta; el techo duro de 3 se queda.
        /// </summary>
        public static int Maximo(int rango) => rango <= 2 ? 1
            : rango <= 4 ? 2
            : MaximoGuardados;

        /// <summary>
        /// Con pruebas se decide UNA vez, y deja de moverse: re-tirarla cada día permitía
        /// cerrarlo sin el contrincante — y cobrar el bono por menos esfuerzo.
        /// </summary>
        public static bool PidePruebas(string id, long dia, int probabilidad)
        {
            // Zero or negative odds, or an empty id, never ask for proofs. These are settled
            // before hashing, so an empty id never reaches the mix.
            if (probabilidad <= 0 || string.IsNullOrEmpty(id)) return false;
            if (probabilidad >= 100) return true;
            uint mezcla = 2166136261u; // FNV-1a: la misma cifra en cualquier máquina
            foreach (var c in id) mezcla = (mezcla ^ c) * 16777619u;
            // The day is cut to 32 bits and the product wraps modulo 2^32. The same id on another
            // day gives an unrelated result.
            mezcla ^= (uint)dia * 2654435761u;
            // Folds the high bits into the low ones before the modulo, since % 100 depends mostly
            // on the low bits.
            mezcla ^= mezcla >> 15;
            // The value falls in 0..99, so odds of 30 return true for about 30 out of every 100
            // id/day pairs.
            return mezcla % 100u < (uint)probabilidad;
        }

        /// <summary>
        /// 1.4f is stored just under 1.4, so 100 * 1.4f lands just under 140; Math.Round brings it
        /// back to 140.
        /// </summary>
        public static int Oro(int oroBase, bool conPruebas) => conPruebas ? (int)Math.Round(oroBase * BonoOro) : oroBase;
        public static int Puntos(int puntosBase, bool conPruebas) => conPruebas ? (int)Math.Round(puntosBase * BonoPuntos) : puntosBase;

        /// <summary>
        /// Coste de dar uno a medias. «Abandona a la tercera y deja el rango» nunca
        /// llegaba a escribirse: el que quería irse se iba igual. Sí juega la cabeza:
        /// con pocos puntos apenas duele, o incluso tienta a dejarlo hecho todo.
        /// </summary>
        public static int Multa(int puntosContrato, int puntosTuyos) =>
            Math.Max(0, Math.Min(puntosTuyos, puntosContrato / 2));

        /// <summary>
        /// A null contract never counts as done.
        /// </summary>
        public static bool BajasHechas(Activo c, int objetivo) => c != null && c.Bajas >= objetivo;
        /// <summary>
        /// A contract without proofs is ready as soon as its kills are done.
        /// </summary>
        public static bool PruebasListas(Activo c, int pedidas) => c != null && (!c.ConPruebas || c.Recogidas >= pedidas);

        /// <summary>Devuelve cuánto entró de verdad: así no se recoge más de lo castigado.</summary>
        public static int SumarPruebas(Activo c, int cantidad, int pedidas)
        {
            // The total is capped at the amount asked for. With 4 of 5 collected and 3 more
            // brought, it becomes 5 and returns 1.
            if (c == null || !c.ConPruebas || cantidad <= 0) return 0;
            int antes = c.Recogidas;
            c.Recogidas = Math.Min(pedidas, c.Recogidas + cantidad);
            return c.Recogidas - antes;
        }

        public sealed class Activo
        {
            public string Id = "";
            public int Bajas;
            public bool ConPruebas;
            /// <summary>Prueba en sitio apuntada de verdad — el destajo que no se podía hacer en casa.</summary>
            public int Recogidas;
        }

        /// <summary>
        /// Each entry is written as id:kills:0|1:collected, and entries are joined by ';'. Entries
        /// with an empty id are dropped.
        /// </summary>
        public static string Escribir(List<Activo> lista)
        {
            var sb = new StringBuilder();
            foreach (var a in lista)
            {
                if (string.IsNullOrEmpty(a.Id)) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(Limpio(a.Id)).Append(':')
                  .Append(a.Bajas.ToString(CultureInfo.InvariantCulture)).Append(':')
                  .Append(a.ConPruebas ? '1' : '0').Append(':')
                  .Append(a.Recogidas.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Malformed entries are skipped. A repeated id keeps its first entry, and anything past
        /// three is ignored. Negative counts read as 0, and any proofs flag other than "1" reads as
        /// false.
        /// </summary>
        public static List<Activo> Leer(string datos)
        {
            var lista = new List<Activo>();
            if (string.IsNullOrEmpty(datos)) return lista;
            foreach (var tramo in datos.Split(';'))
            {
                var campos = tramo.Split(':');
                if (campos.Length < 4 || string.IsNullOrEmpty(campos[0])) continue;
                if (!int.TryParse(campos[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int bajas)) continue;
                if (!int.TryParse(campos[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pruebas)) continue;
                bool yaEsta = false;
                // A linear scan is enough, because the list never holds more than three.
                foreach (var a in lista) yaEsta |= a.Id == campos[0];
                if (yaEsta || lista.Count >= MaximoGuardados) continue;
                lista.Add(new Activo { Id = campos[0], Bajas = Math.Max(0, bajas), ConPruebas = campos[2] == "1", Recogidas = Math.Max(0, pruebas) });
            }
            return lista;
        }

        private static string Limpio(string s)
        {
            var sb = new StringBuilder(s.Length);
            // Strips the two separators and control characters, so an id can't split its own entry
            // into extra fields.
            foreach (var c in s) if (c != ':' && c != ';' && !char.IsControl(c)) sb.Append(c);
            return sb.ToString();
        }
    }
}
