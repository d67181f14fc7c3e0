using System;
using System.Collections.Generic;
using System.Text;

namespace PRIRONOR.Core.Registro
{
    // Noticias del mundo guardadas en el servidor; cada cliente las detalla en su idioma (I18n).
    // Forma: tipo|día|A|B — y la lista completa en el valor «noticias» (las más recientes primero, máx. 20).
    public static class Noticias
    {
        public struct Noticia
        {
            public string Tipo;
            public int Dia;
            public string A;
            public string B;
        }

        const string Clave = "noticias";
        const string Operacion = "noticia";
        public const int Maximo = 20;

        static string _leido;
        static readonly List<Noticia> Cache = new List<Noticia>();
        static readonly HashSet<string> Tipos = new HashSet<string>
        {
            "exp_ok", "exp_mal", "barato", "caro", "anuncio", "rango",
            "orsted", "recluta", "circulo", "jefe",
        };

        internal static void Registrar()
        {
            RegistroMundo.RegistrarOperacion(Operacion, delegate(long remitente, string datos, RegistroMundo.Escritor r)
            {
                var p = datos.Split('|');
                // Only payloads with exactly three fields are accepted. A stray '|' in any field
                // would add a field, so `Pedir` strips it first; anything else is dropped without
                // a reply.
                if (p.Length == 3) Agregar(r, p[0], p[1], p[2]);
            });
        }

        /// <summary>Pide al servidor registrar una noticia. Cada campo se limpia y acota antes de salir.</summary>
        public static void Pedir(string tipo, string a, string b)
        {
            RegistroMundo.Pedir(Operacion, Limpio(tipo) + "|" + Limpio(a) + "|" + Limpio(b));
        }

        /// <summary>Añade una noticia al frente del valor (lado servidor). Día = día del juego actual.</summary>
        public static void Agregar(RegistroMundo.Escritor r, string tipo, string a, string b)
        {
            if (r == null || !Tipos.Contains(tipo)) return;
            // The game day is game seconds divided by 1800. For example, 5400 s gives day 3.
            // Without a ZNet instance the day is 0.
            var dia = ZNet.instance != null ? (int)(ZNet.instance.GetTimeSeconds() / 1800.0) : 0;
            var partes = new List<string>((r.Leer(Clave) ?? "").Split(';'));
            // Splitting an empty or missing value yields one empty entry; removing it keeps blanks
            // from counting toward `Maximo`.
            partes.RemoveAll(string.IsNullOrEmpty);
            partes.Insert(0, tipo + "|" + dia.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + Limpio(a) + "|" + Limpio(b));
            // The newest entry is at index 0, so trimming the tail drops the oldest. A 21st insert
            // leaves 20.
            if (partes.Count > Maximo) partes.RemoveRange(Maximo, partes.Count - Maximo);
            r.Escribir(Clave, string.Join(";", partes.ToArray()));
        }

        /// <summary>Lista de noticias (caché; releída solo si el valor cambió). Orden: más recientes primero.</summary>
        public static List<Noticia> Lista()
        {
            var s = RegistroMundo.Leer(Clave);
            // This is string value equality, so the cache is rebuilt only when the stored text
            // changes. A null value on the first call returns the empty cache.
            if (s == _leido) return Cache;
            _leido = s;
            Cache.Clear();
            if (string.IsNullOrEmpty(s)) return Cache;
            foreach (var t in s.Split(';'))
            {
                var p = t.Split('|');
                if (p.Length != 4 || !Tipos.Contains(p[0])) continue;
                int dia;
                if (!int.TryParse(p[1], out dia)) continue;
                Cache.Add(new Noticia { Tipo = p[0], Dia = dia, A = p[2], B = p[3] });
            }
            return Cache;
        }

        /// <summary>Acota y neutraliza el carácter de separación antes de guardar.</summary>
        static string Limpio(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            foreach (var c in s)
                if (c != '|' && c != ';' && c != '<' && c != '>' && !char.IsControl(c)) sb.Append(c);
            // Filtering happens before the cut, so the 40-character limit counts only kept
            // characters.
            return sb.Length > 40 ? sb.ToString(0, 40) : sb.ToString();
        }
    }
}
