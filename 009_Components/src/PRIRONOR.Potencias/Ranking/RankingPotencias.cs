using System.Globalization;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Registro;

namespace PRIRONOR.Potencias.Ranking
{
    /// <summary>
    /// Las Siete Grandes Potencias: quién ha reclamado cada rango en este mundo. Se guarda en el
    /// registro del mundo (servidor), clave «potencia_N» = «jugador|día».
    /// </summary>
    public static class RankingPotencias
    {
        public const int Rangos = 7;
        private const string Operacion = "potencia";

        /// <summary>El servidor apunta la derrota; desde el arranque del plugin.</summary>
        public static void Registrar()
        {
            RegistroMundo.RegistrarOperacion(Operacion, (remitente, datos, r) =>
            {
                // The payload must be "rank|name". Null, an empty name, a rank outside 1..7, or a
                // name containing '|' (which gives more than two parts) is dropped silently.
                var p = (datos ?? "").Split('|');
                if (p.Length != 2 || !int.TryParse(p[0], out int rango) || !Valido(rango) || p[1].Length == 0) return;
                // The day is taken where the handler runs, at write time, and is 0 if there is no
                // EnvMan.
                int dia = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
                // The result is stored as "name|day", for example key "potencia_3" with value
                // "Jugador|42".
                r.Escribir(Clave(rango), p[1].Replace("|", "") + "|" + dia.ToString(CultureInfo.InvariantCulture));
            });
        }

        public static bool Valido(int rango) => rango >= 1 && rango <= Rangos;

        private static string Clave(int rango) => "potencia_" + rango.ToString(CultureInfo.InvariantCulture);

        /// <summary>Título del rango: «Dios Dragón», «Dios del Norte»…</summary>
        public static string Titulo(int rango) => Valido(rango) ? Tr.Get("potencias_titulo_" + rango) : "?";

        /// <summary>Quien lo tiene en la historia, mientras ningún jugador lo reclame.</summary>
        public static string PortadorPorDefecto(int rango) => Valido(rango) ? Tr.GetOr("potencias_portador_" + rango, "") : "";

        /// <summary>El jugador vence al portador del rango: el rango pasa a ser suyo.</summary>
        public static void RegistrarDerrota(int rango, Player jugador)
        {
            if (!Valido(rango) || jugador == null) return;
            // This only sends the request; the key is written by the handler registered in
            // Registrar.
            RegistroMundo.Pedir(Operacion, rango.ToString(CultureInfo.InvariantCulture) + "|" + jugador.GetPlayerName());
        }

        public static bool ReclamadoPorJugador(int rango) => LeerClave(rango, out _, out _);

        /// <summary>Reclamado: quién y qué día. False si nadie lo ha reclamado.</summary>
        public static bool LeerClave(int rango, out string jugador, out int dia)
        {
            jugador = null; dia = 0;
            if (!Valido(rango)) return false;
            string v = RegistroMundo.Leer(Clave(rango));
            // The split uses the last '|', so the name is everything before it. If i <= 0, the
            // value is missing, has no '|', or has an empty name.
            int i = string.IsNullOrEmpty(v) ? -1 : v.LastIndexOf('|');
            if (i <= 0) return false;
            jugador = v.Substring(0, i);
            // A day that fails to parse leaves dia at 0, but the rank still counts as claimed.
            int.TryParse(v.Substring(i + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out dia);
            return true;
        }
    }
}
