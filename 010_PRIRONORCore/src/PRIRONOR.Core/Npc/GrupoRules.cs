/*
 * Keeps a group as a list of nonzero, unique numeric ids that round-trips through a
 * comma-separated string, with a separate storage key per world. Callers parse with Leer or
 * LeerEn, change the list with Entrar, Salir or Purgar, and store it again with Escribir.
 * IndiceHueco and Hueco turn a member's place in the list into one of four position offsets.
 */
using System.Collections.Generic;
using System.Globalization;

namespace PRIRONOR.Core.Npc
{
    public static class GrupoRules
    {
        public const int Maximo = 4;
        public const float Gracia = 60f;
        public const string ClaveAntigua = "mt_grupo";

        public static string Clave(string mundo)
        {
            // A null or empty world gives the bare key; "norte" gives "mt_grupo_norte".
            return string.IsNullOrEmpty(mundo) ? ClaveAntigua : "mt_grupo_" + mundo;
        }

        public static List<long> Leer(string datos)
        {
            var lista = new List<long>();
            LeerEn(datos, lista);
            return lista;
        }

        public static void LeerEn(string datos, List<long> lista)
        {
            // The list is cleared first so it can be reused, and empty input leaves it empty.
            lista.Clear();
            if (string.IsNullOrEmpty(datos)) return;
            foreach (var a in datos.Split(','))
            {
                long id;
                // Entries are trimmed and parsed with the invariant culture; zero, duplicate and
                // unparsable entries are dropped, so "5, 0,5,x,7" reads as [5, 7].
                if (long.TryParse(a.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                    && id != 0L && !lista.Contains(id))
                    lista.Add(id);
            }
        }

        public static string Escribir(List<long> lista)
        {
            // An empty result reads back through LeerEn as an empty list, so null and empty lists
            // round-trip the same way.
            if (lista == null || lista.Count == 0) return "";
            var p = new string[lista.Count];
            for (int i = 0; i < lista.Count; i++)
                p[i] = lista[i].ToString(CultureInfo.InvariantCulture);
            return string.Join(",", p);
        }

        public static bool PuedeEntrar(List<long> lista, long id, int maximo)
        {
            if (id == 0L) return false;
            if (lista == null) return maximo > 0;
            // A current member is accepted even when the list is full: with four entries and
            // maximo 4, a listed id gives true and a new one gives false.
            return lista.Contains(id) || lista.Count < maximo;
        }

        public static bool Entrar(List<long> lista, long id, int maximo)
        {
            if (lista == null || !PuedeEntrar(lista, id, maximo)) return false;
            // Returns true both when the id is added and when it was already there.
            if (!lista.Contains(id)) lista.Add(id);
            return true;
        }

        public static bool Salir(List<long> lista, long id)
        {
            return lista != null && lista.Remove(id);
        }

        public static int Purgar(List<long> lista, Dictionary<long, float> vistos,
                                 float desde, float ahora, float gracia)
        {
            if (lista == null) return 0;
            int quitados = 0;
            // Walking backwards keeps RemoveAt from shifting entries not yet checked.
            for (int i = lista.Count - 1; i >= 0; i--)
            {
                float visto;
                // An id with no recorded time counts from desde. With desde 0, ahora 70 and gracia
                // 60 it is removed; an id seen at 20 is kept (50 is not over 60).
                if (vistos == null || !vistos.TryGetValue(lista[i], out visto)) visto = desde;
                if (ahora - visto > gracia)
                {
                    lista.RemoveAt(i);
                    quitados++;
                }
            }
            return quitados;
        }

        // Cuadro 2x2: dos adelantados, dos atrás. Estable mientras nadie se vaya.
        public static int IndiceHueco(List<long> lista, long id)
        {
            int i = lista != null ? lista.IndexOf(id) : -1;
            // An id not in the list takes a slot from its low two bits, so id 6 gets slot 2.
            if (i < 0) return (int)(id & 3L);
            return i % 4;
        }

        public static void Hueco(int indice, float separacion, out float x, out float z)
        {
            // The double modulo maps negative indices into range, so -1 becomes 3.
            switch (((indice % 4) + 4) % 4)
            {
                // Slots 0 and 1 sit one separation to each side and 0.6 back; slots 2 and 3 sit
                // half a separation to each side and 1.4 back. With separacion 2, slot 0 is (-2,
                // -1.2) and slot 3 is (1, -2.8).
                case 0: x = -separacion; z = -separacion * 0.6f; break;
                case 1: x = separacion; z = -separacion * 0.6f; break;
                case 2: x = -separacion * 0.5f; z = -separacion * 1.4f; break;
                default: x = separacion * 0.5f; z = -separacion * 1.4f; break;
            }
        }
    }
}
