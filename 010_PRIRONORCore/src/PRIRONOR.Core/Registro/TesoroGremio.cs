using System.Globalization;

namespace PRIRONOR.Core.Registro
{
    // El tesoro del Gremio: las entregas suman al registro común del servidor,
    // así que todos los jugadores del mundo ven el mismo total.
    public static class TesoroGremio
    {
        private const string Clave = "tesoro";
        private const string Operacion = "tesoro";
        private const int MaximoPorPeticion = 1000000;

        // El servidor valida: solo suma cantidades positivas, con su tope, y
        // solo en su clave.
        internal static void Registrar()
        {
            RegistroMundo.RegistrarOperacion(Operacion, delegate(long remitente,
                string datos, RegistroMundo.Escritor r)
            {
                int oro;
                if (!int.TryParse(datos, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out oro)) return;
                if (oro <= 0 || oro > MaximoPorPeticion) return;
                long actual = Leer(r.Leer(Clave)) + oro;
                // Tope para no desbordar nunca.
                r.Escribir(Clave, System.Math.Min(4611686018427387903L, actual)
                    .ToString(CultureInfo.InvariantCulture));
            });
        }

        public static void Sumar(int oro)
        {
            if (oro <= 0) return;
            RegistroMundo.Pedir(Operacion, oro.ToString(CultureInfo.InvariantCulture));
        }

        // Lo que va el tesoro - para mostrárselo a quien contribuye y al que lo gasta.
        public static long Total()
        {
            return Leer(RegistroMundo.Leer(Clave));
        }

        private static long Leer(string s)
        {
            long v;
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)
                && v > 0 ? v : 0L;
        }
    }
}
