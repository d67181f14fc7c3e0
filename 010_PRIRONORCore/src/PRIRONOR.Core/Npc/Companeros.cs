/*
 * Keeps a registry of the companions currently loaded, and a per-world party list of companion ids
 * stored in the player's custom data. Alta and Baja maintain the registry, which the proximity,
 * ownership and following queries scan. The party list is read through Lista, which caches the
 * local player's parsed list, and is written back through Guardar, which keeps that cache in step.
 * Entrar and Salir add and remove one slot. LiberarAusentes and Vaciar prune the list. A routed
 * RPC lets any peer tell the leader's client to free a slot when a companion leaves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    public static class Companeros
    {
        private const string RpcBaja = "MT_GrupoBaja";

        /// <summary>
        /// The list is what every scan iterates over. The dictionary gives O(1) lookup by
        /// character, but Alta only indexes a companion whose Personaje is already set, and it
        /// skips duplicates.
        /// </summary>
        private static readonly List<CompaneroNpc> Cargados = new List<CompaneroNpc>();
        private static readonly Dictionary<Character, CompaneroNpc> PorPersonaje = new Dictionary<Character, CompaneroNpc>();

        internal static void Alta(CompaneroNpc c)
        {
            if (c == null || Cargados.Contains(c)) return;
            Cargados.Add(c);
            if (c.Personaje != null) PorPersonaje[c.Personaje] = c;
        }

        internal static void Baja(CompaneroNpc c)
        {
            Cargados.Remove(c);
            if (c != null && c.Personaje != null) PorPersonaje.Remove(c.Personaje);
        }

        public static int Cerca(Vector3 punto, float radio)
        {
            int n = 0;
            // Comparing squared distances avoids a square root per companion. For example, radio 3
            // gives r2 9, so a companion at (2,0,2) from the point (sqrMagnitude 8) counts and one
            // at (3,0,1) (sqrMagnitude 10) does not.
            float r2 = radio * radio;
            for (int i = 0; i < Cargados.Count; i++)
            {
                CompaneroNpc c = Cargados[i];
                if (c == null || c.Personaje == null || c.Personaje.IsDead()) continue;
                if ((c.Personaje.transform.position - punto).sqrMagnitude > r2) continue;
                n++;
            }
            return n;
        }

        public static CompaneroNpc De(Character c)
        {
            CompaneroNpc r;
            // A null character or one that was never registered yields null rather than throwing.
            return c != null && PorPersonaje.TryGetValue(c, out r) ? r : null;
        }

        /// <summary>
        /// La clave del grupo deriva del UID del mundo: cada mundo guarda su propio grupo en los datos del jugador.
        /// </summary>
        private static long _mundoUid = -1;

        private static string ClaveMundo()
        {
            long uid = 0;
            // A missing ZNet or any exception leaves uid at 0, which is passed to GrupoRules.Clave
            // as null.
            try { if (ZNet.instance != null) uid = ZNet.instance.GetWorldUID(); }
            catch { uid = 0; }
            // The key is rebuilt only when the world UID changes. Because _mundoUid starts at -1,
            // the first call always computes it.
            if (uid != _mundoUid) { _mundoUid = uid; _clave = GrupoRules.Clave(uid != 0 ? uid.ToString(CultureInfo.InvariantCulture) : null); }
            return _clave;
        }

        private static string _clave = "mt_grupo";

        private static readonly List<long> Cache = new List<long>();

        // Lo que se llevó el último GetCustomString del jugador local: si es la misma cadena que ahora,
        // nadie ha tocado su grupo y se devuelve la misma lista sin reparsearla.
        private static Player _cacheJugador;
        private static string _cacheClave;
        private static string _cacheDatos;

        /// <summary>La lista del grupo guardada en el jugador; la del jugador local se mantiene en caché.</summary>
        private static List<long> Lista(Player p)
        {
            string clave = ClaveMundo();
            string datos;
            // Players other than the local one are parsed fresh on every call, with no caching and
            // no migration of the fixed key.
            if (p != Player.m_localPlayer) return GrupoRules.Leer(p.m_customData.TryGetValue(clave, out datos) ? datos : null);
            // A different local player or a world change invalidates the cache and forces a
            // reparse below.
            if (p != _cacheJugador || clave != _cacheClave)
            {
                _cacheJugador = p;
                _cacheClave = clave;
                _cacheDatos = null;
                Cache.Clear();
                // La lista guardada con la clave fija "mt_grupo" pasa a la clave del mundo actual.
                if (clave != "mt_grupo" && p.m_customData.TryGetValue("mt_grupo", out string heredado))
                {
                    // If the world key already has data it is kept and the fixed-key entry is
                    // simply dropped.
                    if (!p.m_customData.ContainsKey(clave)) p.m_customData[clave] = heredado;
                    p.m_customData.Remove("mt_grupo");
                }
            }
            p.m_customData.TryGetValue(clave, out datos);
            // The comparison is by string instance, not content: the cache is reparsed only when
            // the stored string object differs. Guardar stores the string it writes in
            // _cacheDatos, so the player's own edits do not trigger a reparse.
            if (!ReferenceEquals(datos, _cacheDatos))
            {
                _cacheDatos = datos;
                GrupoRules.LeerEn(datos, Cache);
            }
            return Cache;
        }

        private static void Guardar(Player p, List<long> lista)
        {
            string datos = GrupoRules.Escribir(lista);
            string clave = ClaveMundo();
            // An empty serialization removes the key instead of storing an empty string, which is
            // why the cache records null in that case.
            if (datos.Length == 0) p.m_customData.Remove(clave);
            else p.m_customData[clave] = datos;
            if (p == _cacheJugador) _cacheDatos = datos.Length == 0 ? null : datos;
        }

        /// <summary>
        /// Grupo hands out a copy so callers cannot mutate the cached list. Contar and HayCupo read
        /// the cache directly, and HayCupo allows a new member only while fewer than 4 slots are
        /// used.
        /// </summary>
        public static List<long> Grupo(Player p) => p == null ? new List<long>() : new List<long>(Lista(p));
        public static int Contar(Player p) => p == null ? 0 : Lista(p).Count;
        public static bool HayCupo(Player p) => p != null && Contar(p) < 4;

        internal static bool Entrar(Player p, long id)
        {
            if (p == null) return false;
            List<long> l = Lista(p);
            // Already being a member counts as success and writes nothing. When GrupoRules.Entrar
            // returns false, nothing is saved.
            if (l.Contains(id)) return true;
            if (!GrupoRules.Entrar(l, id, 4)) return false;
            Guardar(p, l);
            return true;
        }

        internal static void Salir(Player p, long id)
        {
            if (p == null) return;
            List<long> l = Lista(p);
            if (GrupoRules.Salir(l, id)) Guardar(p, l);
        }

        internal static int IndiceHueco(Player p, long id) => GrupoRules.IndiceHueco(p != null ? Lista(p) : null, id);

        /// <summary>
        /// Libera las plazas de los compañeros que no están cargados, vivos y siguiendo a este jugador como líder.
        /// </summary>
        public static void LiberarAusentes(Player p)
        {
            if (p == null) return;
            List<long> l = Lista(p);
            long propio = p.GetPlayerID();
            int antes = l.Count;
            // The loop walks backwards so that RemoveAt does not skip the following entry.
            // Example: with list [7, 9] and only companion 7 loaded, alive and led by this player,
            // 9 is removed and the list is saved once.
            for (int i = l.Count - 1; i >= 0; i--)
            {
                bool vivo = false;
                for (int j = 0; j < Cargados.Count && !vivo; j++)
                {
                    CompaneroNpc c = Cargados[j];
                    vivo = c != null && c.Personaje != null && !c.Personaje.IsDead()
                        && c.Id == l[i] && c.LiderId == propio;
                }
                if (!vivo) l.RemoveAt(i);
            }
            if (l.Count != antes) Guardar(p, l);
        }

        /// <summary>Libera las plazas del grupo entero.</summary>
        public static void Vaciar(Player p)
        {
            if (p == null) return;
            List<long> l = Lista(p);
            l.Clear();
            Guardar(p, l);
        }

        public static void Siguiendo(Player p, List<Character> resultado)
        {
            resultado.Clear();
            if (p == null) return;
            long id = p.GetPlayerID();
            for (int i = 0; i < Cargados.Count; i++)
            {
                CompaneroNpc c = Cargados[i];
                if (c == null || c.Personaje == null || c.Personaje.IsDead()) continue;
                if (!c.Siguiendo || c.LiderId != id) continue;
                resultado.Add(c.Personaje);
            }
        }

        /// <summary>
        /// Los compañeros vivos de este jugador, le estén siguiendo o no.
        /// </summary>
        public static void Mios(Player p, List<Character> resultado)
        {
            resultado.Clear();
            if (p == null) return;
            long id = p.GetPlayerID();
            for (int i = 0; i < Cargados.Count; i++)
            {
                CompaneroNpc c = Cargados[i];
                if (c == null || c.Personaje == null || c.Personaje.IsDead() || c.LiderId != id) continue;
                resultado.Add(c.Personaje);
            }
        }

        public static bool EsDe(Character c, Player p)
        {
            CompaneroNpc npc = De(c);
            // A LiderId of 0 never counts as owned, even by a player whose ID compares equal.
            return npc != null && p != null && npc.LiderId != 0 && npc.LiderId == p.GetPlayerID();
        }

        /// <summary>
        /// Tier del mundo a partir del último jefe derrotado según las claves globales. Tier 0 = inicio.
        /// </summary>
        public static int TierMundo()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return 0;
            int nivel = 0;
            for (int i = 0; i < FuerzaRules.ClavesJefes.Length; i++)
                if (zs.GetGlobalKey(FuerzaRules.ClavesJefes[i])) nivel = i + 1;
            return FuerzaRules.Tier(nivel);
        }

        private static readonly Skills.SkillType[] Armas =
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs, Skills.SkillType.Polearms,
            Skills.SkillType.Spears, Skills.SkillType.Axes, Skills.SkillType.Bows,
            Skills.SkillType.Unarmed, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic, Skills.SkillType.Crossbows
        };

        public static float Maestria(Player p)
        {
            if (p == null) return 0f;
            Skills sk = ((Character)p).GetSkills();
            if (sk == null) return 0f;
            float maestria = 0f;
            for (int i = 0; i < Armas.Length; i++)
                maestria = Mathf.Max(maestria, sk.GetSkillLevel(Armas[i]));
            return maestria;
        }

        internal static void AvisarBaja(long liderId, long npcId)
        {
            // The RPC is sent to target 0. Without a routed RPC instance, the handler runs
            // directly so the local game still frees the slot.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcBaja, liderId, npcId);
            else RecibirBaja(0L, liderId, npcId);
        }

        private static void RecibirBaja(long remitente, long liderId, long npcId)
        {
            Player p = Player.m_localPlayer;
            // Every receiver ignores the message unless its local player is the leader named in
            // it.
            if (p != null && p.GetPlayerID() == liderId) Salir(p, npcId);
        }

        internal static void RegistrarRpc()
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Register<long, long>(RpcBaja, RecibirBaja);
        }
    }
}
