using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // Lo aprendido se guarda en customData del jugador. Un pergamino enseña un hechizo que
    // aun no se sepa; los grimorios y el pergamino de gravedad enseñan varios a la vez.
    public static class Pergaminos
    {
        private const string Key = "PRIRONOR.Magia.Aprendidos";
        public const int PergaminoMax = 4;
        public const int GrimorioMin = 5;
        public const float GranGrimorioGravedad = 0.25f;

        // cache del conjunto: solo se reparsea cuando el customData del jugador cambia.
        private static readonly HashSet<string> _cachedKnown = new HashSet<string>();
        private static Player _cachedP;
        private static string _cachedRaw;

        public static HashSet<string> Known(Player p)
        {
            if (p == null) { _cachedKnown.Clear(); _cachedP = null; _cachedRaw = null; return _cachedKnown; }
            if (p.m_customData.TryGetValue(Key, out string raw) && !string.IsNullOrEmpty(raw))
            {
                if (ReferenceEquals(p, _cachedP) && ReferenceEquals(raw, _cachedRaw)) return _cachedKnown;
                _cachedP = p; _cachedRaw = raw;
                _cachedKnown.Clear();
                int pos = 0;
                while (pos < raw.Length)
                {
                    int c = raw.IndexOf(',', pos);
                    if (c < 0) c = raw.Length;
                    if (c > pos)
                        _cachedKnown.Add(raw.Substring(pos, c - pos));
                    pos = c + 1;
                }
                return _cachedKnown;
            }
            if (!ReferenceEquals(_cachedP, p) || _cachedRaw != null) { _cachedP = p; _cachedRaw = null; _cachedKnown.Clear(); }
            return _cachedKnown;
        }

        public static bool Knows(Player p, string id)
        {
            return Known(p).Contains(id);
        }

        public static void Learn(Player p, string id)
        {
            if (p == null || string.IsNullOrEmpty(id)) return;
            HashSet<string> set = Known(p);
            if (set.Add(id))
            {
                List<string> list = new List<string>(set); list.Sort(StringComparer.Ordinal);
                string raw = string.Join(",", list);
                p.m_customData[Key] = raw;
                _cachedP = p; _cachedRaw = raw;   // el HashSet cacheado acaba de confirmar el set real
            }
        }

        // ¿Puede este jugador lanzarlo ya?
        public static bool CanCast(Player p, Spell s)
        {
            int rSeg = RangoSegunda(s);
            return Escuelas.Rank(p, s.School) >= s.Rank && (!s.School2.HasValue || Escuelas.Rank(p, s.School2.Value) >= rSeg);
        }

        // Rango exigido en la segunda escuela: Cumulonimbus no exige ninguno; el resto, uno
        // menos que el del hechizo.
        public static int RangoSegunda(Spell s)
        {
            return s.Id == "cumulonimbus" ? 0 : Math.Max(0, s.Rank - 1);
        }

        // Hechizo conocible por este jugador dentro de un rango ([min..max]).
        public static Spell Pick(Player p, int minRank, int maxRank)
        {
            HashSet<string> known = Known(p);
            List<Spell> pool = SpellBook.All
                .Where(s => !known.Contains(s.Id) && s.School != Escuela.Gravedad && s.Rank >= minRank && s.Rank <= maxRank)
                .ToList();
            if (pool.Count == 0) return null;
            float total = pool.Sum(Weight(p));
            float r = UnityEngine.Random.value * total;
            foreach (Spell s in pool)
            {
                r -= Weight(p)(s);
                if (r <= 0f) return s;
            }
            return pool[pool.Count - 1];
        }

        // los que ya se pueden lanzar son 4x mas probables
        private static Func<Spell, float> Weight(Player p)
        {
            return s => CanCast(p, s) ? 4f : 1f;
        }

        // Pergamino de gravedad: enseña todos los hechizos de gravedad que aun no se sepan.
        public static bool ReadGravity(Player p)
        {
            List<Spell> left = SpellBook.All.Where(s => s.School == Escuela.Gravedad && !Knows(p, s.Id)).ToList();
            if (left.Count == 0)
            {
                p.Message(MessageHud.MessageType.Center, Tr.Get("magia_already_master_everything_this_scroll"));
                return false;
            }
            foreach (Spell s in left)
            {
                Learn(p, s.Id);
                DiarioMagia.HechizoAprendido(p, s);
            }
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_understand_gravity_magic", string.Join(", ", left.Select(s => s.Name))) + "\n" + Tr.Get("magia_raise_gravity_rank_by_casting"));
            return true;
        }

        // Gran grimorio: todos los hechizos que falten (los de gravedad solo a veces) y todas
        // las demas escuelas al rango maestro.
        public static bool ReadGran(Player p)
        {
            bool gravedad = UnityEngine.Random.value < GranGrimorioGravedad;   // el gravedad se lee aparte, pero el gran grimorio te da algo
            List<Spell> left = SpellBook.All.Where(s => !Knows(p, s.Id) && (gravedad || s.School != Escuela.Gravedad)).ToList();
            int mejoradas = 0;
            foreach (Escuela esc in (Escuela[])Enum.GetValues(typeof(Escuela)))
            {
                if (esc == Escuela.Gravedad) continue;
                if (Escuelas.Rank(p, esc) < 4) { Escuelas.SetRank(p, esc, 4); mejoradas++; }
            }
            if (left.Count == 0 && mejoradas == 0)
            {
                p.Message(MessageHud.MessageType.Center, Tr.Get("magia_gran_grimorio_nada"));
                return false;
            }
            foreach (Spell s in left) Learn(p, s.Id);
            Cronica.Anotar(p, "magia_gran_grimorio_leido", left.Count.ToString(), mejoradas.ToString());
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_gran_grimorio_leido", left.Count, mejoradas));
            if (left.Any(s => s.School == Escuela.Gravedad))
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_gran_grimorio_gravedad"));
            return true;
        }

        // Reading consumes the item (the caller removes it).
        public static bool Read(Player p, bool grimorio = false)
        {
            if (grimorio) return ReadGrimorio(p);
            Spell s = Pick(p, 0, 4);
            if (s == null)
            {
                p.Message(MessageHud.MessageType.Center, Tr.Get("magia_already_know_every_spell_scrolls"));
                return false;
            }
            p.Message(MessageHud.MessageType.TopLeft, Teach(p, s));
            return true;
        }

        // Grimorio runico: hasta tres a la vez — uno de rango alto (5-6), uno de rango medio
        // (3-4, si no de 0-4) y uno de rango bajo (0-2, si no de 0-4).
        private static bool ReadGrimorio(Player p)
        {
            List<string> granted = new List<string>();

            Spell first = Pick(p, 5, 6);
            if (first != null) granted.Add(Teach(p, first));

            Spell second = Pick(p, 3, 4) ?? Pick(p, 0, 4);
            if (second != null) granted.Add(Teach(p, second));

            Spell third = Pick(p, 0, 2) ?? Pick(p, 0, 4);
            if (third != null) granted.Add(Teach(p, third));

            if (granted.Count == 0)
            {
                p.Message(MessageHud.MessageType.Center, Tr.Get("magia_already_know_all_emperor_god"));
                return false;
            }
            foreach (string msg in granted) p.Message(MessageHud.MessageType.TopLeft, msg);
            return true;
        }

        private static string Teach(Player p, Spell s)
        {
            Learn(p, s.Id);
            DiarioMagia.HechizoAprendido(p, s);
            string sch = Escuelas.Name(s.School) + (s.School2.HasValue ? " + " + Escuelas.Name(s.School2.Value) : "");
            string rank = Escuelas.RankNames[s.Rank];
            string msg = Tr.Get("magia_learned", s.Name, sch, rank);
            if (!CanCast(p, s)) msg += " " + Tr.Get("magia_can_cast_once_reach", rank);
            return msg;
        }
    }

    // Al usar un pergamino/grimorio se aprende al instante, se consume y se recitan los
    // hechizos nuevos.
    [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    public static class PergaminoUsePatch
    {
        private static bool Prefix(Humanoid __instance, Inventory __0, ItemDrop.ItemData __1)
        {
            string prefab = __1?.m_dropPrefab != null ? __1.m_dropPrefab.name : null;
            if (prefab != "MT_PergaminoMagiaRara" && prefab != "MT_PergaminoGravedad" && prefab != "MT_GrimorioRunico" && prefab != "MT_GranGrimorio")
                return true;

            Player p = __instance as Player;
            if (p == null || p != Player.m_localPlayer) return false;   // solo lee el jugador local

            Inventory pinv = __0 ?? p.GetInventory();

            HashSet<string> antes = new HashSet<string>(Pergaminos.Known(p));   // copia: Known devuelve el set
                                                                                 // cacheado por referencia
            bool ok = prefab == "MT_PergaminoGravedad" ? Pergaminos.ReadGravity(p)
                     : prefab == "MT_GranGrimorio" ? Pergaminos.ReadGran(p)
                     : Pergaminos.Read(p, prefab == "MT_GrimorioRunico");
            if (ok)
            {
                pinv.RemoveOneItem(__1);
                RecitarLetras.Leer(SpellBook.All.Where(x => !antes.Contains(x.Id) && Pergaminos.Knows(p, x.Id)).ToList(),
                    prefab == "MT_GranGrimorio" ? 5.5f : (prefab == "MT_PergaminoMagiaRara" ? 2.5f : 3.5f));
            }
            return false;
        }
    }
}
