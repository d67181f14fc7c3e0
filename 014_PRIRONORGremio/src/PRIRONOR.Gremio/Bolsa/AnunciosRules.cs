/*
 * Holds the rules and text formats behind the job board, with no game types: bounds for a valid
 * listing, the per-author count, the split of a deposit, name cleaning, and the serialisation of
 * listings and of player-to-number maps. Listings are stored as ';'-separated records of
 * '|'-separated fields, and maps as player=value pairs. Readers skip any record that fails to
 * parse, and writers leave out what readers would drop. Reputation packs two counters into one int
 * so it fits the same map format as balances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Gremio.Bolsa
{
    // Las reglas del tablon de anuncios, sin motor: validar, guardar y leer anuncios y saldos,
    // repartir el deposito y llevar la reputacion.
    public static class AnunciosRules
    {
        /// <summary>
        /// Trades are numbered 0 to Oficios-1, and OficioCompania is the company trade;
        /// MaxPorJugador and MaxTotal cap listings per author and in total.
        /// </summary>
        public const int Oficios = 6;
        public const int MaxPorJugador = 3;
        public const int MaxTotal = 40;
        /// <summary>
        /// PrecioMax also serves as the base of the reputation packing in Rep.
        /// </summary>
        public const int PrecioMax = 1000;
        public const int DiasMax = 7;
        public const int OficioCompania = 5;

        // Un anuncio de la compañía puede pedir uno de estos roles.
        public const int Roles = 5;

        /// <summary>
        /// Returns the role only for the company trade and only in 0..Roles-1, otherwise -1, so a
        /// role on any other trade is dropped.
        /// </summary>
        public static int RolValido(int oficio, int rol)
        {
            return oficio == OficioCompania && rol >= 0 && rol < Roles ? rol : -1;
        }

        public enum Tipo { BuscoTrabajo = 0, Contrato = 1 }
        public enum Estado { Abierto = 0, EnCurso = 1, Cerrado = 2 }

        /// <summary>
        /// The explicit type check rejects any number cast to Tipo other than 0 or 1; a contract at
        /// 1000 a day for 7 days passes, while 0 days, price 1001 or trade 6 fail.
        /// </summary>
        public static bool Valido(Tipo tipo, int oficio, int precioDia, int dias)
        {
            return (tipo == Tipo.BuscoTrabajo || tipo == Tipo.Contrato)
                   && oficio >= 0 && oficio < Oficios
                   && precioDia >= 1 && precioDia <= PrecioMax
                   && dias >= 1 && dias <= DiasMax;
        }

        /// <summary>
        /// Counts an author's open or running listings; closed ones waiting for ratings or purge do
        /// not count toward MaxPorJugador.
        /// </summary>
        public static int DelJugador(List<Anuncio> l, long jugador)
        {
            int n = 0;
            foreach (Anuncio a in l) if (a.Autor == jugador && a.Estado != Estado.Cerrado) n++;
            return n;
        }

        // Con queja el trabajador pierde la mitad; lo que queda vuelve a quien paga.
        public static int AlTrabajador(Anuncio a)
        {
            return a.Queja ? a.Deposito / 2 : a.Deposito;
        }

        /// <summary>
        /// Takes whatever the worker does not get, so integer division leaves the odd coin with the
        /// payer: a deposit of 15 with a complaint gives 7 to the worker and 8 back.
        /// </summary>
        public static int AlQuePaga(Anuncio a)
        {
            return a.Deposito - AlTrabajador(a);
        }

        // Quita los separadores del formato y recorta a 24 caracteres.
        public static string Limpio(string s)
        {
            // Null or empty gives an empty string; besides the field separators it drops '<', '>',
            // '=' and control characters, and the cut to 24 comes after removal.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            foreach (char c in s)
                if (c != '|' && c != ';' && c != ',' && c != '<' && c != '>' && c != '=' && !char.IsControl(c))
                    sb.Append(c);
            return sb.Length > 24 ? sb.ToString(0, 24) : sb.ToString();
        }

        // id|tipo|oficio|precioDia|dias|autor|nombre|otro|nombre|estado|fin|deposito|queja*3[|rol]
        public static string Escribir(List<Anuncio> l)
        {
            var sb = new StringBuilder();
            CultureInfo c = CultureInfo.InvariantCulture;
            foreach (Anuncio a in l)
            {
                // Names pass through Limpio again on write, Fin is rounded to whole seconds, and
                // the three flags share one three-character field.
                if (sb.Length > 0) sb.Append(';');
                sb.Append(a.Id.ToString(c)).Append('|').Append((int)a.Tipo).Append('|').Append(a.Oficio)
                  .Append('|').Append(a.PrecioDia.ToString(c)).Append('|').Append(a.Dias)
                  .Append('|').Append(a.Autor.ToString(c)).Append('|').Append(Limpio(a.NombreAutor))
                  .Append('|').Append(a.Otro.ToString(c)).Append('|').Append(Limpio(a.NombreOtro))
                  .Append('|').Append((int)a.Estado).Append('|').Append(a.Fin.ToString("0", c))
                  .Append('|').Append(a.Deposito.ToString(c))
                  .Append('|').Append(a.Queja ? '1' : '0').Append(a.ValoroAutor ? '1' : '0')
                  .Append(a.ValoroOtro ? '1' : '0');
                // The role field is appended only when set, giving 14 fields instead of 13.
                if (a.Rol >= 0) sb.Append('|').Append(a.Rol);
            }
            return sb.ToString();
        }

        public static List<Anuncio> Leer(string s)
        {
            var l = new List<Anuncio>();
            if (string.IsNullOrEmpty(s)) return l;
            CultureInfo c = CultureInfo.InvariantCulture;
            foreach (string raw in s.Split(';'))
            {
                string[] t = raw.Split('|');
                // Records of any other length are skipped, and once MaxTotal records are accepted
                // the rest are ignored.
                if (t.Length != 13 && t.Length != 14) continue;
                int id, tipo, oficio, precio, dias, estado, deposito, rol;
                long autor, otro;
                double fin;
                // A record is dropped unless every number parses, the flags field has three
                // characters, the state is 0..2, the deposit is non-negative and Valido passes;
                // names are taken as they are.
                if (l.Count >= MaxTotal
                    || t[12].Length != 3
                    || !int.TryParse(t[0], NumberStyles.Integer, c, out id)
                    || !int.TryParse(t[1], out tipo)
                    || !int.TryParse(t[2], out oficio)
                    || !int.TryParse(t[3], NumberStyles.Integer, c, out precio)
                    || !int.TryParse(t[4], out dias)
                    || !long.TryParse(t[5], NumberStyles.Integer, c, out autor)
                    || !long.TryParse(t[7], NumberStyles.Integer, c, out otro)
                    || !int.TryParse(t[9], out estado) || estado < 0 || estado > 2
                    || !double.TryParse(t[10], NumberStyles.Float, c, out fin) || double.IsNaN(fin)
                    || !int.TryParse(t[11], NumberStyles.Integer, c, out deposito) || deposito < 0
                    || !Valido((Tipo)tipo, oficio, precio, dias)) continue;
                l.Add(new Anuncio
                {
                    Id = id, Tipo = (Tipo)tipo, Oficio = oficio, PrecioDia = precio, Dias = dias,
                    Autor = autor, NombreAutor = t[6], Otro = otro, NombreOtro = t[8],
                    Estado = (Estado)estado, Fin = fin, Deposito = deposito,
                    Queja = t[12][0] == '1', ValoroAutor = t[12][1] == '1', ValoroOtro = t[12][2] == '1',
                    Rol = t.Length == 14 && int.TryParse(t[13], out rol) ? RolValido(oficio, rol) : -1
                });
            }
            return l;
        }

        /// <summary>
        /// One more than the highest id, or 1 for an empty list.
        /// </summary>
        public static int SiguienteId(List<Anuncio> l)
        {
            int id = 0;
            foreach (Anuncio a in l) if (a.Id > id) id = a.Id;
            return id + 1;
        }

        // jugador=numero;... para saldos y para reputacion.
        public static Dictionary<long, int> LeerNumeros(string s)
        {
            var d = new Dictionary<long, int>();
            if (string.IsNullOrEmpty(s)) return d;
            foreach (string raw in s.Split(';'))
            {
                int eq = raw.IndexOf('=');
                long j;
                int v;
                // An entry needs a key before '=' and a nonzero value; zeros are dropped here and
                // never written by EscribirNumeros, so a balance spent down to 0 vanishes from the
                // text.
                if (eq > 0
                    && long.TryParse(raw.Substring(0, eq), NumberStyles.Integer, CultureInfo.InvariantCulture, out j)
                    && int.TryParse(raw.Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)
                    && v != 0)
                    d[j] = v;
            }
            return d;
        }

        public static string EscribirNumeros(Dictionary<long, int> d)
        {
            var sb = new StringBuilder();
            foreach (KeyValuePair<long, int> kv in d)
            {
                if (kv.Value == 0) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append('=')
                  .Append(kv.Value.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // La reputacion se guarda codificada: trabajos valorados y de ellos los que se dieron por
        // cumplidos. Asi se leen en el mundo sin guardar una tabla aparte.
        public static int Rep(int trabajos, int cumplidos)
        {
            // Each counter is capped at 999 and packed in base 1000: 4 jobs with 3 fulfilled give
            // 4003, which Trabajos reads as 4 and Cumplidos as 3.
            return Math.Min(999, trabajos) * PrecioMax + Math.Min(999, cumplidos);
        }

        public static int Trabajos(int rep) { return rep / PrecioMax; }
        public static int Cumplidos(int rep) { return rep % PrecioMax; }

        /// <summary>
        /// One listing; Paga and Trabaja work out roles from the type: in a contract the author
        /// pays and Otro works, and in a job search it is the other way round.
        /// </summary>
        public sealed class Anuncio
        {
            public int Id;
            public Tipo Tipo;
            public int Oficio;
            public int PrecioDia;
            public int Dias;
            public long Autor;       // busca trabajo o paga el contrato
            public long Otro;        // cumple o contrata; 0 mientras el anuncio sigue abierto
            public Estado Estado;
            public double Fin;       // segundos de partida en que vence
            public int Deposito;     // el total una vez depositado
            public bool Queja;
            public bool ValoroAutor;
            public bool ValoroOtro;
            public int Rol = -1;     // -1 sin rol; solo para la compañía
            public string NombreAutor = "";
            public string NombreOtro = "";

            /// <summary>
            /// Full price of the job, e.g. 50 a day for 3 days is 150; it is the deposit expected
            /// for a job search.
            /// </summary>
            public int Total { get { return PrecioDia * Dias; } }
            public long Paga { get { return Tipo == Tipo.Contrato ? Autor : Otro; } }
            public long Trabaja { get { return Tipo == Tipo.Contrato ? Otro : Autor; } }
        }
    }
}
