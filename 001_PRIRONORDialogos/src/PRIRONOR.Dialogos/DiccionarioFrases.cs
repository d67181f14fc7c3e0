/*
 * El diccionario de frases: las claves dialogo_* del catálogo, repartidas por
 * perfil, situación y matiz.
 *
 * Forma de una frase: dialogo_<perfil>_<situacion>[_<matiz>]_<n>
 *   perfil    un perfil dado de alta (gen, orsted, maestro, guardia…)
 *   situacion el nombre de la Situacion en minúsculas (saludo, lidermuerto, bioma…)
 *   matiz     opcional, una o más palabras (noche, amigo, nivel2, blackforest…)
 *   n         el número de la frase
 * Las claves dialogo_* de otros textos (dialogo_ask_*, dialogo_talk_*) no empiezan por
 * un perfil y no cuentan. Las de un perfil que no encajan en la forma se apartan.
 */

using System;
using System.Collections.Generic;

namespace PRIRONOR.Dialogos
{
    public sealed class DiccionarioFrases
    {
        public const string Prefijo = "dialogo_";

        private static readonly Dictionary<string, Situacion> PorNombre = Nombres();

        // perfil|situacion|matiz → claves
        private readonly Dictionary<string, List<string>> _frases = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, int> _porPerfil = new Dictionary<string, int>();

        /// <summary>Cuántas frases hay en total.</summary>
        public int Total { get; private set; }

        /// <summary>Las claves de un perfil que no encajan en la forma (situación desconocida, sin número).</summary>
        public readonly List<string> Rechazadas = new List<string>();

        private DiccionarioFrases() { }

        private static Dictionary<string, Situacion> Nombres()
        {
            var d = new Dictionary<string, Situacion>(StringComparer.Ordinal);
            foreach (Situacion s in Enum.GetValues(typeof(Situacion)))
                d[s.ToString().ToLowerInvariant()] = s;
            return d;
        }

        /// <summary>Reparte las claves entre los perfiles dados.</summary>
        public static DiccionarioFrases Construir(IEnumerable<string> claves, HashSet<string> perfiles)
        {
            var dic = new DiccionarioFrases();
            if (claves == null) return dic;

            foreach (string clave in claves)
            {
                if (string.IsNullOrEmpty(clave) || !clave.StartsWith(Prefijo, StringComparison.Ordinal)) continue;

                string[] partes = clave.Substring(Prefijo.Length).Split('_');
                if (perfiles == null || !perfiles.Contains(partes[0])) continue;   // otro texto, no una frase

                Situacion s;
                if (partes.Length < 3 || !PorNombre.TryGetValue(partes[1], out s) || !Numero(partes[partes.Length - 1]))
                {
                    dic.Rechazadas.Add(clave);
                    continue;
                }

                string matiz = partes.Length > 3 ? string.Join("_", partes, 2, partes.Length - 3) : null;
                string id = Id(partes[0], s, matiz);
                List<string> lista;
                if (!dic._frases.TryGetValue(id, out lista)) dic._frases[id] = lista = new List<string>();
                lista.Add(clave);

                int n;
                dic._porPerfil.TryGetValue(partes[0], out n);
                dic._porPerfil[partes[0]] = n + 1;
                dic.Total++;
            }

            return dic;
        }

        /// <summary>Las frases de esas fuentes para la situación y el matiz (sin matiz: solo las que no llevan).</summary>
        public List<string> De(string[] fuentes, Situacion s, string matiz)
        {
            var claves = new List<string>();
            if (fuentes == null) return claves;
            foreach (string f in fuentes)
            {
                List<string> lista;
                if (_frases.TryGetValue(Id(f, s, string.IsNullOrEmpty(matiz) ? null : matiz.ToLowerInvariant()), out lista))
                    claves.AddRange(lista);
            }
            return claves;
        }

        /// <summary>Cuántas frases propias tiene un perfil.</summary>
        public int DePerfil(string perfil)
        {
            int n;
            return perfil != null && _porPerfil.TryGetValue(perfil, out n) ? n : 0;
        }

        private static string Id(string perfil, Situacion s, string matiz)
        {
            return perfil + "|" + (int)s + "|" + matiz;
        }

        private static bool Numero(string texto)
        {
            if (texto.Length == 0) return false;
            foreach (char c in texto)
                if (c < '0' || c > '9') return false;
            return true;
        }
    }
}
