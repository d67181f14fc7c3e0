/*
 * Keeps a per-player journal as one string in Player.m_customData, one record per line as
 * day|key|arg|arg..., plus one-time flags stored under their own key prefix. Anotar is the single
 * write path: it re-reads the list, appends an entry stamped with the world day, passes the list
 * through CronicaHojas.Compactar with Max, saves it and raises HayNueva. AnotarVariado and
 * ResolverClaveVariada pick between translation keys suffixed _2 to _8 so repeated entries vary in
 * wording, and Texto renders an entry through Tr. Entries are re-parsed on every read; only
 * variant counts and the flag count are cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Core.I18n;

namespace PRIRONOR.Core.Diario
{
    public static class Cronica
    {
        private const string Key = "PRIRONOR.Core.Cronica";
        private const string UnaVezPrefix = "PRIRONOR.Core.Cronica.Una.";
        public const int Max = 60;

        public static bool HayNueva;

        public class Entrada { public int Dia; public string Clave; public string[] Args; }

        /// <summary>
        /// Cache for Hazanas, recomputed only when the player or the number of custom-data entries
        /// changes; -1 forces the first count.
        /// </summary>
        private static Player _hazanasDe;
        private static int _hazanasDatos = -1;
        private static int _hazanas;
        /// <summary>
        /// Variant count per base key, filled by VariantesDe and never cleared here.
        /// </summary>
        private static readonly Dictionary<string, int> CacheVariantes = new Dictionary<string, int>();

        public static void Anotar(Player p, string clave, params string[] args)
        {
            // Entries are written only for the local player; other players and empty keys return
            // silently.
            if (p == null || p != Player.m_localPlayer || string.IsNullOrEmpty(clave)) return;
            List<Entrada> lista = Leer(p);
            // A null args becomes an empty array because Guardar reads Args.Length.
            lista.Add(new Entrada { Dia = Dia(), Clave = clave, Args = args ?? new string[0] });
            lista = CronicaHojas.Compactar(lista, Max);
            Guardar(p, lista);
            HayNueva = true;
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("diario_new_entry", MTKeys.Diario.Value));
        }

        public static void AnotarVariado(Player p, string clave, int variantes, params string[] args)
        {
            List<Entrada> lista = Leer(p);
            // Rerolls while the pick equals the last stored key, at most ten rolls in total; with
            // variantes 3 and last key x_2, a roll of 2 is retried.
            string ultima = lista.Count > 0 ? lista[lista.Count - 1].Clave : "";
            int k = 1;
            string elegida;
            if (variantes > 1)
            {
                int intento = 0;
                do
                {
                    k = UnityEngine.Random.Range(1, variantes + 1);
                    elegida = k == 1 ? clave : clave + "_" + k;
                } while (elegida == ultima && intento++ <= 8);
            }
            // Recomputed after the loop so elegida is assigned when variantes is 1 or less, where
            // k stays 1 and the base key is used.
            elegida = k == 1 ? clave : clave + "_" + k;
            // A key whose translation is just itself has no text, so the base key is used instead.
            if (Tr.Get(elegida) == elegida) elegida = clave;
            Anotar(p, elegida, args);
        }

        /// <summary>
        /// Strips a trailing _number: "won_3" gives "won", while "won" and "a_b" stay as they are,
        /// and "_3" stays because the separator must not be the first character.
        /// </summary>
        public static string ClaveBase(string clave)
        {
            if (string.IsNullOrEmpty(clave)) return "";
            int sep = clave.LastIndexOf('_');
            int n;
            return sep > 0 && int.TryParse(clave.Substring(sep + 1), out n) ? clave.Substring(0, sep) : clave;
        }

        /// <summary>
        /// Counts contiguous variants _2 to _8 present in the English or current catalog, stopping
        /// at the first gap, so the result is 1 to 8.
        /// </summary>
        public static int VariantesDe(string baseKey)
        {
            if (CacheVariantes.TryGetValue(baseKey, out int c)) return c;
            int n = 1;
            for (int i = 2; i <= 8; i++)
            {
                string k = baseKey + "_" + i;
                if (!Tr.Catalog.TryGet("English", k, out _) && !Tr.Catalog.TryGet(Tr.Current, k, out _)) break;
                n = i;
            }
            CacheVariantes[baseKey] = n;
            return n;
        }

        public static string ResolverClaveVariada(string clave, int secuencia = 0)
        {
            string baseKey = ClaveBase(clave);
            int variantes = VariantesDe(baseKey);
            if (variantes <= 1) return clave;
            int actual = 1;
            int sep = clave.LastIndexOf('_');
            int parsed;
            if (sep > 0 && int.TryParse(clave.Substring(sep + 1), out parsed)) actual = parsed;
            // Shifts the stored variant by secuencia, wrapping both ways: with 3 variants, key k_2
            // and secuencia 2, (1 + 2 + 3) % 3 + 1 = 1 gives k; secuencia -1 from k gives (0 - 1 +
            // 3) % 3 + 1 = 3.
            actual = (actual - 1 + secuencia % variantes + variantes) % variantes + 1;
            string resultado = actual == 1 ? baseKey : baseKey + "_" + actual;
            return Tr.Get(resultado) != resultado ? resultado : clave;
        }

        public static int Hazanas(Player p)
        {
            if (p == null) return 0;
            int count = p.m_customData.Count;
            if (p == _hazanasDe && count == _hazanasDatos) return _hazanas;
            _hazanasDe = p; _hazanasDatos = count;
            int n = 0;
            // Counts one-time flags except those whose id starts with "gremio.".
            foreach (string k in p.m_customData.Keys)
                if (k.StartsWith(UnaVezPrefix, StringComparison.Ordinal)
                    && string.CompareOrdinal(k, UnaVezPrefix.Length, "gremio.", 0, 7) != 0)
                    n++;
            return _hazanas = n;
        }

        public static bool Hecho(Player p, string id)
        {
            return p != null && p.m_customData.ContainsKey(UnaVezPrefix + id);
        }

        public static void AnotarUnaVez(Player p, string id, string clave, params string[] args)
        {
            // The flag is stored before Anotar runs, so it stays set even when Anotar writes
            // nothing for a non-local player.
            if (p == null || p.m_customData.ContainsKey(UnaVezPrefix + id)) return;
            p.m_customData[UnaVezPrefix + id] = "1";
            Anotar(p, clave, args);
        }

        public static List<Entrada> Leer(Player p)
        {
            List<Entrada> lista = new List<Entrada>();
            if (p == null || !p.m_customData.TryGetValue(Key, out string raw) || string.IsNullOrEmpty(raw)) return lista;
            // Lines without a numeric day or with fewer than two fields are skipped; fields after
            // the key become Args.
            foreach (string linea in raw.Split('\n'))
            {
                string[] t = linea.Split('|');
                int d;
                if (t.Length >= 2 && int.TryParse(t[0], out d))
                    lista.Add(new Entrada { Dia = d, Clave = t[1], Args = t.Skip(2).ToArray() });
            }
            return lista;
        }

        public static bool Vacia(Player p) { return Leer(p).Count == 0; }

        /// <summary>Sustituye el diario entero.</summary>
        public static void Reemplazar(Player p, List<Entrada> lista) { Guardar(p, lista); }

        private static void Guardar(Player p, List<Entrada> lista)
        {
            // Arguments pass through Limpio so a | or newline inside them cannot split fields or
            // records; entries without arguments end after the key.
            p.m_customData[Key] = string.Join("\n", lista.Select(e =>
                e.Dia + "|" + e.Clave + (e.Args.Length > 0 ? "|" + string.Join("|", e.Args.Select(Limpio)) : "")));
        }

        private static string Limpio(string s) { return (s ?? "").Replace("|", "/").Replace("\n", " "); }

        public static string Texto(Entrada e, int secuencia = 0)
        {
            // Arguments starting with @ or $ are translated first, then formatted into the variant
            // chosen by secuencia.
            object[] argumentos = e.Args.Select(Resolver).Cast<object>().ToArray();
            return Tr.Get(ResolverClaveVariada(e.Clave, secuencia), argumentos);
        }

        private static string Resolver(string a)
        {
            if (string.IsNullOrEmpty(a)) return "";
            if (a[0] == '@') return Tr.Get(a.Substring(1));
            if (a[0] == '$') return Tr.Localize(a);
            return a;
        }

        public static int Dia()
        {
            return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        }
    }
}
