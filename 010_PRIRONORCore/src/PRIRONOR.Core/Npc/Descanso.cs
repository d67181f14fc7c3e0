/*
 * Keeps follower NPCs parked at a far-away Limbo point while their leader is offline, and wakes
 * them beside the leader when the leader is seen again. The client tracks its companions, stores
 * them per world in the player's custom data as a base64 ZPackage (count, then ZDOIDs), and
 * announces them to the server. The server keeps the announced ZDOIDs in Registro. Every two
 * seconds it refreshes where each player is, then puts companions to sleep, wakes them, brings
 * back distant ones or drops them from the list. RegistrarRpc must run at session start, and Tick
 * is meant to be called repeatedly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Core;

namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// Los compañeros duermen fuera del mundo (en Limbo) mientras su líder no
    /// está y despiertan a su lado cuando vuelve.
    ///
    /// El cliente recuerda sus compañeros en los datos del jugador y se los
    /// avisa al servidor, que los revisa cada poco.
    /// </summary>
    public static class Descanso
    {
        private const string RpcRegistro = "MT_NpcRegistro";
        public const string RpcDescansar = "MT_NpcDescanso";
        private const string ClaveLista = "mt_descanso";
        /// <summary>
        /// Seconds since a leader was last seen among the peers before the leader counts as gone.
        /// </summary>
        private const float Desconexion = 8f;
        private const float CadaRevision = 2f;

        /// <summary>
        /// Sleeping companions are moved here, far outside the playable area.
        /// </summary>
        public static readonly Vector3 Limbo = new Vector3(-40000f, 5000f, -40000f);

        /// <summary>
        /// Key under which a character's ZDO stores its player ID. It is used to map network peers
        /// to leaders.
        /// </summary>
        private static readonly int HPlayerId = "playerID".GetStableHashCode();

        // Lado cliente: los compañeros del jugador y los que aún hay que avisar
        // al servidor.
        private static readonly HashSet<ZDOID> Lista = new HashSet<ZDOID>();
        /// <summary>
        /// IDs loaded from saved data that the server has not yet been told about. Registrar
        /// removes an ID from this set after sending it directly.
        /// </summary>
        private static readonly HashSet<ZDOID> Pendientes = new HashSet<ZDOID>();
        private static Player _jugador;
        /// <summary>
        /// _avisarEn1 is a one-shot send time, set to 0 once used. _avisarEn2 repeats every 15
        /// seconds.
        /// </summary>
        private static float _avisarEn1;
        private static float _avisarEn2;

        // Lado servidor: los que hay que revisar y dónde está cada jugador.
        private static readonly HashSet<ZDOID> Registro = new HashSet<ZDOID>();
        private static readonly List<ZDOID> Recorrido = new List<ZDOID>();
        /// <summary>
        /// Presence per player ID. Entries are kept between passes, so Visto holds the last time
        /// the player was seen.
        /// </summary>
        private static readonly Dictionary<long, Presencia> Jugadores = new Dictionary<long, Presencia>();
        /// <summary>
        /// Remembers each peer's player ID. A peer whose character ZDO is momentarily unavailable
        /// still counts as present, although without a valid position.
        /// </summary>
        private static readonly Dictionary<long, long> JugadorDePeer = new Dictionary<long, long>();
        private static float _revisarEn;

        /// <summary>Huecos dados en la revisión, por líder.</summary>
        private static readonly Dictionary<long, int> HuecosUsados = new Dictionary<long, int>();

        private sealed class Presencia
        {
            public long Peer;
            public Vector3 Pos;
            public Quaternion Rot;
            public float Visto;
            public bool PosValida;
        }

        /// <summary>Tick: la parte del cliente siempre y la del servidor si lo es.</summary>
        public static void Tick()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
                return;
            ClienteTick();
            if (ZNet.instance.IsServer())
                ServidorTick();
        }

        /// <summary>
        /// Sends the ID to the server at once and stops treating it as pending. The saved list is
        /// rewritten only when the ID is new to Lista.
        /// </summary>
        internal static void Registrar(ZDOID id)
        {
            if (id == ZDOID.None)
                return;
            Enviar(id);
            Pendientes.Remove(id);
            if (Lista.Add(id))
                GuardarLista();
        }

        private static void ClienteTick()
        {
            Player jugador = Player.m_localPlayer;
            // When the local player changes (login, logout or switching character), both sets are
            // reset and the saved list is reloaded into Pendientes. The first send is then
            // scheduled 3 s later and repeats every 15 s.
            if (jugador != _jugador)
            {
                _jugador = jugador;
                Lista.Clear();
                Pendientes.Clear();
                if (jugador == null)
                    return;
                CargarLista(jugador, Pendientes);
                float c = Time.time;
                _avisarEn1 = c + 3f;
                _avisarEn2 = c + 15f;
            }
            // Nothing is sent while there are no pending IDs.
            if (jugador == null || Pendientes.Count == 0)
                return;
            float t = Time.time;
            if (_avisarEn1 > 0f && t >= _avisarEn1)
            {
                _avisarEn1 = 0f;
                EnviarPendientes();
            }
            if (_avisarEn2 > 0f && t >= _avisarEn2)
            {
                _avisarEn2 = t + 15f;
                EnviarPendientes();
            }
        }

        private static void EnviarPendientes()
        {
            ZPackage pkg = new ZPackage();
            // The packet uses the same layout as Enviar and the saved data: an int count followed
            // by that many ZDOIDs.
            pkg.Write(Pendientes.Count);
            foreach (ZDOID id in Pendientes)
                pkg.Write(id);
            EnviarPaquete(pkg);
        }

        private static void Enviar(ZDOID id)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(id);
            EnviarPaquete(pkg);
        }

        /// <summary>En el servidor se procesa directamente; en un cliente va al peer del servidor.</summary>
        private static void EnviarPaquete(ZPackage pkg)
        {
            if (ZNet.instance.IsServer())
            {
                // The packet is rewound so that RecibirRegistro reads it from the count. Sender 0
                // marks a local call.
                pkg.SetPos(0);
                RecibirRegistro(0L, pkg);
                return;
            }
            ZNetPeer servidor = ZNet.instance.GetServerPeer();
            if (servidor != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(servidor.m_uid, RpcRegistro, pkg);
        }

        private static string Clave()
        {
            // The key includes the world ID, so companion lists of different worlds do not mix. A
            // null world ID disables both loading and saving.
            string id = PRIRONOR.Core.Mundo.Id;
            return id != null ? ClaveLista + "_" + id : null;
        }

        private static void CargarLista(Player p, HashSet<ZDOID> destino)
        {
            string clave = Clave();
            string datos;
            if (clave == null || !p.m_customData.TryGetValue(clave, out datos) || string.IsNullOrEmpty(datos))
                return;
            try
            {
                ZPackage pkg = new ZPackage(datos);
                int n = pkg.ReadInt();
                // At most 64 IDs are read. If the data cannot be parsed, the partly filled set is
                // cleared so that no half-read list is used.
                for (int i = 0; i < n && i < 64; i++)
                    destino.Add(pkg.ReadZDOID());
            }
            catch
            {
                destino.Clear();
            }
        }

        private static void GuardarLista()
        {
            Player p = _jugador;
            string clave = Clave();
            if (p == null || clave == null)
                return;
            // Saves the union of Lista and Pendientes without duplicates. For example, Lista {A,
            // B} and Pendientes {B, C} give a count of 3 and the entries A, B, C.
            int total = Lista.Count;
            foreach (ZDOID id in Pendientes)
                if (!Lista.Contains(id))
                    total++;
            // An empty union removes the key instead of storing a zero-length list.
            if (total == 0)
            {
                p.m_customData.Remove(clave);
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(total);
            foreach (ZDOID id in Lista)
                pkg.Write(id);
            foreach (ZDOID id in Pendientes)
                if (!Lista.Contains(id))
                    pkg.Write(id);
            p.m_customData[clave] = pkg.GetBase64();
        }

        private static void RecibirRegistro(long remitente, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
                return;
            try
            {
                int n = pkg.ReadInt();
                // At most 64 IDs per packet. ZDOID.None is skipped, and the HashSet ignores
                // repeats. If an error occurs, IDs already read stay registered.
                for (int i = 0; i < n && i < 64; i++)
                {
                    ZDOID id = pkg.ReadZDOID();
                    if (id != ZDOID.None)
                        Registro.Add(id);
                }
            }
            catch (Exception e)
            {
                AvisoUnaVez.Log("Descanso.Registro", e);
            }
        }

        private static void ServidorTick()
        {
            float t = Time.time;
            // The pass runs at most every CadaRevision seconds and not at all while Registro is
            // empty.
            if (t < _revisarEn || Registro.Count == 0)
                return;
            _revisarEn = t + CadaRevision;
            if (ZDOMan.instance == null)
                return;
            ActualizarPresencias(t);
            // Slot counters start from zero on every pass, so companions woken for the same leader
            // in one pass get slots 0, 1, 2 and so on.
            HuecosUsados.Clear();
            // Se recorre una copia, porque el bucle quita entradas del Registro.
            Recorrido.Clear();
            Recorrido.AddRange(Registro);
            for (int i = 0; i < Recorrido.Count; i++)
            {
                ZDOID id = Recorrido[i];
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                // A missing ZDO or one with no leader is dropped from Registro.
                long liderId = zdo != null ? zdo.GetLong(CompaneroNpc.HLider, 0L) : 0L;
                if (liderId == 0L)
                {
                    Registro.Remove(id);
                    continue;
                }
                bool duerme = zdo.GetBool(CompaneroNpc.HDescanso, false);
                Presencia lider;
                // The leader is present if last seen less than 8 s ago. For example, seen at t=100
                // gives present at 107 and absent at 109.
                bool liderCerca = Jugadores.TryGetValue(liderId, out lider) && t - lider.Visto < Desconexion;
                if (duerme)
                {
                    // A sleeping companion stays registered and wakes only on a pass in which its
                    // leader's position is known.
                    if (liderCerca && lider.PosValida)
                        Despertar(zdo, lider, liderId);
                    continue;
                }
                // Awake companions that no longer follow anyone are dropped. Sleeping ones are
                // handled above before this check.
                if (!zdo.GetBool(CompaneroNpc.HSigue, false))
                {
                    Registro.Remove(id);
                    continue;
                }
                if (!liderCerca)
                {
                    // El líder no está: a dormir.
                    Retirar(zdo);
                    continue;
                }
                // The leader is still present but their position was not read this pass, so
                // nothing is done until it is.
                if (!lider.PosValida)
                    continue;
                // Más allá de 160 m del líder, se le trae a su lado si ViajeRules
                // lo da por ausente.
                if ((zdo.GetPosition() - lider.Pos).sqrMagnitude > 25600f)
                {
                    // ViajeRules.RecuperarAusente decides, from whether the NPC is instantiated
                    // here and the squared distance, whether it is brought back. 25600 is 160
                    // squared.
                    ZNetView nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                    if (ViajeRules.RecuperarAusente(lider.PosValida, nv != null, (zdo.GetPosition() - lider.Pos).sqrMagnitude))
                        Despertar(zdo, lider, liderId);
                }
            }
        }

        private static void ActualizarPresencias(float t)
        {
            // Positions are marked stale first, and only players found again this pass get them
            // back. Visto is left untouched, so a player who vanishes times out through
            // Desconexion.
            foreach (Presencia p in Jugadores.Values)
                p.PosValida = false;

            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer == null)
                    continue;
                ZDO zdo = peer.m_characterID != ZDOID.None ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                long pid = zdo != null ? zdo.GetLong(HPlayerId, 0L) : 0L;
                // A resolved player ID is remembered for the peer. When it cannot be resolved, the
                // last remembered one is used; with none, the peer is skipped.
                if (pid != 0L)
                    JugadorDePeer[peer.m_uid] = pid;
                else if (!JugadorDePeer.TryGetValue(peer.m_uid, out pid))
                    continue;
                Presencia p2 = Presente(pid, peer.m_uid, t);
                if (zdo != null)
                {
                    p2.Pos = zdo.GetPosition();
                    p2.Rot = zdo.GetRotation();
                    p2.PosValida = true;
                }
            }

            // Sin servidor dedicado, el jugador local no es uno de los peers: se
            // añade a mano.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
            {
                Player local = Player.m_localPlayer;
                long pid = local.GetPlayerID();
                if (pid != 0L)
                {
                    Presencia p = Presente(pid, ZDOMan.GetSessionID(), t);
                    p.Pos = local.transform.position;
                    p.Rot = local.transform.rotation;
                    p.PosValida = true;
                }
            }
        }

        private static Presencia Presente(long pid, long peer, float t)
        {
            Presencia p;
            // Creates the entry on first sight. In every case it records the peer and the time
            // seen.
            if (!Jugadores.TryGetValue(pid, out p))
            {
                p = new Presencia();
                Jugadores[pid] = p;
            }
            p.Peer = peer;
            p.Visto = t;
            return p;
        }

        /// <summary>
        /// Manda a dormir al compañero: en local si es propio; si no, por RPC a su
        /// propietario si sigue conectado; si no, el servidor se lo queda y lo
        /// deja en Limbo.
        /// </summary>
        private static void Retirar(ZDO zdo)
        {
            // Three cases: the NPC is loaded and owned here, so it sleeps locally. Another
            // connected peer owns it, so that peer is asked by RPC. Otherwise the server takes
            // ownership and writes the sleep flag and the Limbo position itself.
            long dueno = zdo.GetOwner();
            long yo = ZDOMan.GetSessionID();
            ZNetView comp = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            CompaneroNpc c = comp != null ? comp.GetComponent<CompaneroNpc>() : null;
            if (c != null && c.EsPropio)
            {
                c.IrADescanso();
                return;
            }
            if (dueno != 0 && dueno != yo && ZNet.instance.GetPeer(dueno) != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(dueno, zdo.m_uid, RpcDescansar);
            else
            {
                zdo.SetOwner(yo);
                zdo.Set(CompaneroNpc.HDescanso, true);
                zdo.SetPosition(Limbo);
            }
        }

        private static void Despertar(ZDO zdo, Presencia lider, long liderId)
        {
            int hueco;
            // TryGetValue leaves hueco at 0 for a leader not yet seen this pass. The next
            // companion of that leader gets the following slot.
            HuecosUsados.TryGetValue(liderId, out hueco);
            HuecosUsados[liderId] = hueco + 1;
            float d, a;
            GrupoRules.Hueco(hueco, 2.5f, out d, out a);
            // The slot offsets from GrupoRules.Hueco (spacing 2.5) are placed in the leader's
            // frame by rotating them with the leader's rotation. They are added to the leader's
            // position, 0.5 m higher.
            Vector3 destino = lider.Pos + lider.Rot * new Vector3(d, 0f, a) + Vector3.up * 0.5f;
            // El servidor se lo queda para escribirle el estado y la posición.
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(CompaneroNpc.HDescanso, false);
            zdo.Set(CompaneroNpc.HDespierta, true);
            zdo.SetPosition(destino);
            // Y se lo pasa al líder.
            zdo.SetOwner(lider.Peer);
        }

        /// <summary>
        /// Clears server state left from an earlier session. Setting _jugador to null makes the
        /// next ClienteTick reset and reload the client sets.
        /// </summary>
        internal static void RegistrarRpc()
        {
            // Se limpia lo que quedara de la sesión anterior.
            Registro.Clear();
            Jugadores.Clear();
            JugadorDePeer.Clear();
            _jugador = null;
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.Register<ZPackage>(RpcRegistro, RecibirRegistro);
        }
    }
}
