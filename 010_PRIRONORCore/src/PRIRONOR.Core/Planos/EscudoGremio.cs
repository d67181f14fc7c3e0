/*
 * Runs a networked guild shield piece whose radius, on/off state, enclosure centre and origin live
 * in its ZDO. Each instance re-reads those keys every second into cached fields, a child trigger
 * sphere, an area marker and an EffectArea. Players who pass EscudoRules.PuedeGestionar toggle or
 * move it through one RPC, and only the ZDO owner applies it after checking the sender again. A
 * static list of enabled shields answers the queries behind the Harmony patches at the end, which
 * cancel damage and wear on protected pieces, deny their removal and turn points into no-build
 * spots. BarreraMonstruosGremio pushes hostile characters out of each radius, and EscudoRegistro
 * clones the prefab once the vanilla prefabs exist.
 */
using HarmonyLib;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Modelos;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    /// <summary>
    /// Most writes go to the ZDO first and then call Leer, so the cached fields below follow the
    /// networked values on every peer within about a second.
    /// </summary>
    public class EscudoGremio : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Defaults to 20, the same fallback Leer uses, and is always kept between RadioMin and
        /// RadioMax once read.
        /// </summary>
        private float _radio = 20f;
        /// <summary>
        /// Time.time at which Ajustar should run; any negative value means nothing is scheduled.
        /// </summary>
        private float _ajustarEn = -1f;
        private bool _activo = true;
        private ZNetView _nview;
        private SphereCollider _zonaSegura;
        private CircleProjector _projector;
        /// <summary>
        /// Set to 1 by Golpe and lowered by 2.5 per second in Update, so a flash fades to zero in
        /// 0.4 seconds.
        /// </summary>
        private float _destello;
        private float _ultimoGolpe;
        /// <summary>
        /// Next Time.time at which Update re-reads the ZDO, one second after the previous read.
        /// </summary>
        private float _leidoEn;
        /// <summary>
        /// Centre of the protected enclosure, which can differ from the shield's own position;
        /// every range test in this file measures from here.
        /// </summary>
        private Vector3 _centro;
        /// <summary>
        /// Point that identifies the post: it selects the guild circle that gives the seller and
        /// decides which pieces count as the post's own.
        /// </summary>
        private Vector3 _origen;
        private const string RpcGestion = "MT_EscudoGestion1";
        private const string ZdoRadio = "mt_escudo_radio";
        private const string ZdoActivo = "mt_escudo_on";
        private const string ZdoCentro = "mt_escudo_centro";
        private const string ZdoOrigen = "mt_escudo_origen1";
        /// <summary>
        /// Set only when Ajustar found at least one piece of the post; while it is false the owner
        /// keeps scheduling Ajustar.
        /// </summary>
        private const string ZdoFiltro = "mt_escudo_filtro1";
        /// <summary>
        /// Once true, the one-time relocation in Start no longer rewrites the centre.
        /// </summary>
        private const string ZdoAjustado = "mt_escudo_ajuste1";
        private const float EsperaAjuste = 5f;
        /// <summary>
        /// Makes the overlap check and relocation in Start run once per shield, not on every load.
        /// </summary>
        private const string ZdoSitio = "mt_escudo_sitio2";
        /// <summary>
        /// Radius of the overlap sphere used to decide whether a spot already holds a piece.
        /// </summary>
        private const float Hueco = 1.3f;
        /// <summary>
        /// Shared buffer so Gestionar can walk the player list without allocating a new list on
        /// each call.
        /// </summary>
        private static readonly List<Player> JugadoresGestion = new List<Player>();
        private static GameObject _markerPrefab;
        /// <summary>
        /// Holds the enabled shields that have a valid ZNetView, kept by OnEnable and OnDisable;
        /// every static query below walks it.
        /// </summary>
        private static readonly List<EscudoGremio> Activos = new List<EscudoGremio>();
        /// <summary>
        /// Zero when no guild circle was found, and EscudoRules.PuedeGestionar then decides who may
        /// manage.
        /// </summary>
        private long _vendedor;
        public const string PrefabName = "MT_EscudoGremio";
        public const float RadioMin = 10f;
        public const float RadioMax = 60f;
        // Radios con los que el escudo se aparta de las piezas que pisa, en
        // el orden del tanteo.
        private static readonly float[] RadiosMudanza = {
            2.5f, 3.5f, 4.5f, 5.5f, 7f, 9f, 11f
        };
        public long Vendedor
        {
            get { return _vendedor; }
        }
        // Quién gestiona el escudo lo dicta su vendedor, y el vendedor sólo
        // existe si hay un círculo del gremio junto al origen: un campesino de
        // paso no puede ni prenderlo ni correrlo.
        private void LeerGestion()
        {
            Viaje.ICirculoMundo plano = Viaje.Circulos.Cercano(_origen, 6f);
            // Any circle not owned by the guild is treated the same as no circle at all.
            _vendedor = plano != null
                && plano.Dueno == Viaje.DuenoCirculo.Gremio
                    ? plano.Vendedor
                    : 0L;
        }
        /// <summary>
        /// Only the ZDO owner records the origin; on other peers the call does nothing. The seller
        /// is re-read because it depends on the origin.
        /// </summary>
        public void Vincular(Vector3 origen)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            _nview.GetZDO().Set(ZdoOrigen, origen);
            _origen = origen;
            LeerGestion();
        }
        // El propietario del ZDO valida el emisor, su distancia y su permiso
        // sobre el escudo.
        private void RegistrarGestion()
        {
            // Registered in Awake for every valid instance, so an InvokeRPC from any peer reaches
            // Gestionar on the owner.
            _nview.Register<int, Vector3>(RpcGestion, Gestionar);
        }
        /// <summary>
        /// Operation 0 toggles the shield and operation 1 moves it to the destination; any other
        /// value is ignored once the sender checks pass.
        /// </summary>
        private void Gestionar(long emisor, int operacion, Vector3 destino)
        {
            if (!_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            // The seller is refreshed first so the permission check below uses the current circle.
            LeerGestion();
            JugadoresGestion.Clear();
            JugadoresGestion.AddRange(Player.GetAllPlayers());
            Player actor = null;
            foreach (Player candidato in JugadoresGestion)
            {
                ZNetView cuenta = candidato != null ? candidato.GetComponent<ZNetView>() : null;
                // The sender id is matched to the player whose character ZDO that peer owns; if no
                // player matches, the request is dropped.
                if (cuenta != null && cuenta.IsValid() && cuenta.GetZDO().GetOwner() == emisor)
                {
                    actor = candidato;
                    break;
                }
            }
            // The actor must be alive, allowed by the rules, and within 10 m of the shield (100 is
            // 10 squared).
            if (actor == null || actor.IsDead() ||
                !EscudoRules.PuedeGestionar(Vendedor, actor.GetPlayerID()) ||
                (actor.transform.position - transform.position).sqrMagnitude
                    > 100f)
            {
                return;
            }
            if (operacion == 0)
            {
                // A toggle keeps the current radius and only flips the on state.
                Configurar(_radio, !_activo);
                return;
            }
            // A move request is honoured only while the shield is off and the destination has no
            // NaN or infinite component.
            if (operacion != 1 || _activo || !Finito(destino))
            {
                return;
            }
            // Sólo el escudo inactivo se recoloca: a 6 metros del jugador como
            // mucho, cerca de su recinto y en suelo libre.
            if ((destino - actor.transform.position).sqrMagnitude
                    > 36f ||
                (destino - _centro).sqrMagnitude
                    > (_radio + 4f) * (_radio + 4f) || Pisa(destino))
            {
                return;
            }
            // Both the transform and the ZDO position are updated so other peers see the move; the
            // centre is read back from the ZDO and stays where it was.
            transform.position = destino;
            _nview.GetZDO().SetPosition(destino);
            Leer();
        }
        /// <summary>
        /// Rejects vectors with NaN or infinite parts, since the destination arrives over the
        /// network.
        /// </summary>
        private static bool Finito(Vector3 p)
        {
            return !float.IsNaN(p.x) && !float.IsInfinity(p.x) &&
                !float.IsNaN(p.y) && !float.IsInfinity(p.y) &&
                !float.IsNaN(p.z) && !float.IsInfinity(p.z);
        }
        /// <summary>
        /// Runs on the interacting client. Its checks only filter the request, and the owner
        /// repeats them in Gestionar. Returns true whenever a request was sent or refused with a
        /// message.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player jugador = user as Player;
            if (hold || jugador == null || _nview == null || !_nview.IsValid() ||
                !EscudoRules.PuedeGestionar(Vendedor, jugador.GetPlayerID()))
            {
                return false;
            }
            if (alt)
            {
                // The move target is 2.5 m in front of the player, dropped to the ground by
                // Planos.Suelo.
                Vector3 delante = Planos.Suelo(jugador.transform.position +
                    jugador.transform.forward * 2.5f);
                // Mirrors the owner's rule: an active shield cannot move, and neither can it move
                // onto a spot that already holds a piece.
                if (_activo || Pisa(delante))
                {
                    jugador.Message(MessageHud.MessageType.Center,
                        Tr.Get("core_shield_move_blocked"));
                    return true;
                }
                _nview.InvokeRPC(RpcGestion, 1, delante);
            }
            else
            {
                _nview.InvokeRPC(RpcGestion, 0, Vector3.zero);
            }
            return true;
        }
        /// <summary>
        /// Items cannot be used on the shield.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
        // Las teclas de gestión se anuncian sólo a quien puede gestionar, así
        // que ningún cliente muestra unas que luego el RPC le rechaza.
        private string TextoGestion()
        {
            Player local = Player.m_localPlayer;
            if (local == null || !EscudoRules.PuedeGestionar(Vendedor, local.GetPlayerID()))
            {
                // With no local player, or one who may not manage, the hover text gets no key
                // hints.
                return "";
            }
            return "\n[" + TeclasHover.Usar + "] " + Tr.Get("core_shield_toggle") +
                "\n[" + Tr.Localize("$KEY_AltPlace") + " + " + TeclasHover.Usar + "] " +
                Tr.Get("core_shield_move");
        }
        // Ninguna obra dentro del escudo sin permiso del vendedor: se corta en
        // Piece.CanBeRemoved y en Location.IsInsideNoBuildLocation.
        public static bool BloqueaObra(Vector3 punto, Player jugador)
        {
            // One denying shield is enough: the first active shield containing the point whose
            // seller the player cannot manage blocks it. A null player is blocked inside any
            // active shield.
            for (int i = 0; i < Activos.Count; i++)
            {
                EscudoGremio escudo = Activos[i];
                if (escudo == null || !escudo._activo)
                {
                    continue;
                }
                if ((punto - escudo._centro).sqrMagnitude
                    > escudo._radio * escudo._radio)
                {
                    continue;
                }
                if (jugador == null ||
                    !EscudoRules.PuedeGestionar(escudo.Vendedor, jugador.GetPlayerID()))
                {
                    return true;
                }
            }
            return false;
        }
        // El escudo que pertenece al puesto de ese origen.
        public static EscudoGremio DelPuesto(Vector3 origen)
        {
            // Only the x and z offsets go to EscudoRules.Pertenece, so height is ignored. Inactive
            // shields count too, and the first match in list order is returned.
            for (int i = 0; i < Activos.Count; i++)
            {
                EscudoGremio escudo = Activos[i];
                if (escudo != null && EscudoRules.Pertenece(true,
                    escudo._origen.x - origen.x, escudo._origen.z - origen.z))
                {
                    return escudo;
                }
            }
            return null;
        }
        /// <summary>
        /// Shared buffer for Ocupado; at most 32 colliders are examined per check.
        /// </summary>
        private static readonly Collider[] _choques = new Collider[32];
        /// <summary>
        /// Layer mask resolved on first use, with -1 meaning not yet computed.
        /// </summary>
        private static int _capas = -1;
        private static readonly List<Piece> _piezas = new List<Piece>();
        // Una pieza está protegida si cae dentro de un escudo activo y es el
        // propio escudo, de su puesto o de quien puede gestionarlo.
        public static bool ProtegePieza(Piece pieza)
        {
            // A null piece is never protected.
            if (pieza == null)
            {
                return false;
            }
            for (int i = 0; i < Activos.Count; i++)
            {
                EscudoGremio escudo = Activos[i];
                if (escudo == null || !escudo._activo)
                {
                    continue;
                }
                if ((pieza.transform.position - escudo._centro).sqrMagnitude
                    > escudo._radio * escudo._radio)
                {
                    continue;
                }
                // The piece counts as protected if it is the shield itself, belongs to the
                // shield's post per PiezaGremio, or was built by someone the seller rules allow.
                if (pieza.gameObject == escudo.gameObject || PiezaGremio.Pertenece(pieza,
                    escudo._origen) || EscudoRules.PuedeGestionar(escudo.Vendedor,
                        pieza.GetCreator()))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Hook supplied from elsewhere; Ajustar calls it before the enclosure has been filtered.
        /// Registering again replaces the previous hook.
        /// </summary>
        private static Action<EscudoGremio> _recuperarPiezas;
        public static void RegistrarRecuperador(Action<EscudoGremio> recuperar)
        {
            _recuperarPiezas = recuperar;
        }
        public float Radio { get { return _radio; } }
        public Vector3 Centro { get { return _centro; } }
        public Vector3 Origen { get { return _origen; } }
        /// <summary>
        /// The level is derived from the radius by EscudoRules, so it changes whenever Ajustar or
        /// Configurar changes the radius.
        /// </summary>
        public int Nivel { get { return EscudoRules.Nivel(_radio); } }
        public bool Activo { get { return _activo; } }
        // El cartel que ya dibuja el mundo (los anillos del radio de una guard
        // stone): se reusa el del cristal vanilla en vez de un disco al ras.
        private static GameObject ObtenerMarkerPrefab()
        {
            // Cached after the first success. If the scene or guard stone is not ready it returns
            // null and tries again on the next call.
            if (_markerPrefab != null)
            {
                return _markerPrefab;
            }
            if (ZNetScene.instance != null)
            {
                GameObject cristal = ZNetScene.instance.GetPrefab("guard_stone");
                PrivateArea pz = cristal != null ?
                    cristal.GetComponent<PrivateArea>() : null;
                if (pz != null && pz.m_areaMarker != null)
                {
                    _markerPrefab = pz.m_areaMarker.m_prefab;
                }
            }
            return _markerPrefab;
        }
        // Clona la guard stone, le quita su PrivateArea y le pone el modelo
        // del escudo.
        public static void RegistrarPrefab()
        {
            // Called once through EscudoRegistro after vanilla prefabs are available; without
            // guard_stone it only logs a warning.
            GameObject obj = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(
                PrefabName, "guard_stone");
            if (obj == null)
            {
                MTCorePlugin.Log.LogWarning("Escudo del Gremio: no se encontró guard_stone.");
                return;
            }
            PrivateArea pz = obj.GetComponent<PrivateArea>();
            if (pz != null)
            {
                // The marker prefab is taken before PrivateArea is destroyed, because it is
                // reached through that component.
                if (pz.m_areaMarker != null && _markerPrefab == null)
                {
                    _markerPrefab = pz.m_areaMarker.m_prefab;
                }
                // Removing PrivateArea strips the guard stone's own protection logic from the
                // clone, leaving this class to decide what is protected.
                UnityEngine.Object.DestroyImmediate(pz);
            }
            Piece piece = obj.GetComponent<Piece>();
            if (piece != null)
            {
                // The piece cannot be removed by the normal deconstruct path.
                piece.m_canBeRemoved = false;
                piece.m_name = Tr.Token("core_shield_name");
            }
            obj.AddComponent<EscudoGremio>();
            // Swaps in the embedded model named gremio_escudo from this assembly.
            ModeloEmbebido.PonerEnPieza(typeof(EscudoGremio).Assembly, obj,
                "gremio_escudo", 1f, false, false);
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(obj, true));
        }
        // Crea el escudo con el centro del recinto en el propio sitio.
        public static EscudoGremio Crear(Vector3 pos, float radio)
        {
            // Passes pos as the centre, so the centre and origin both equal the placement spot.
            return Crear(pos, radio, pos);
        }
        // Busca un hueco libre alrededor del centro, a partir de la distancia
        // dada, y ajusta el escudo a lo que hay alrededor.
        public static EscudoGremio CrearEnHueco(Vector3 centro, float desde)
        {
            // If no free spot is found, the shield goes straight along +z at the given distance.
            // Rings sit at desde plus RadiosMudanza[r] minus 2.5, so desde 8 tries 8, 9, 10, 11,
            // 12.5, 14.5 and 16.5 m, each in 12 directions 30 degrees apart.
            Vector3 sitio = Planos.Suelo(centro + Vector3.forward * desde);
            for (int r = 0; r < RadiosMudanza.Length; r++)
            {
                bool encontrado = false;
                for (int i = 0; i < 12 && !encontrado; i++)
                {
                    Vector3 p = Planos.Suelo(centro + Quaternion.Euler(0f, i * 30f, 0f)
                        * Vector3.forward * (desde
                            + RadiosMudanza[r] - RadiosMudanza[0]));
                    // Nothing is ignored here because the new shield does not exist yet.
                    if (!Ocupado(p, null))
                    {
                        sitio = p;
                        encontrado = true;
                    }
                }
                if (encontrado)
                {
                    break;
                }
            }
            // The given centre becomes both the origin and the enclosure centre, starting at the
            // minimum radius.
            EscudoGremio escudo = Crear(sitio, RadioMin, centro);
            if (escudo != null)
            {
                // No se fia de la cobertura: cuenta lo que hay alrededor.
                escudo.Ajustar();
            }
            return escudo;
        }
        /// <summary>
        /// Returns null without the prefab, and an unconfigured shield if no ZDO is available.
        /// ZdoSitio is set so Start will not relocate it, and ZdoAjustado so the centre is kept.
        /// Configurar then writes the radius and on state and calls Leer.
        /// </summary>
        public static EscudoGremio Crear(Vector3 pos, float radio, Vector3 centro)
        {
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                return null;
            }
            GameObject objeto = UnityEngine.Object.Instantiate(prefab, pos,
                Quaternion.identity);
            EscudoGremio escudo = objeto.GetComponent<EscudoGremio>();
            ZDO zdo = escudo != null && escudo._nview != null && escudo._nview.IsValid()
                ? escudo._nview.GetZDO() : null;
            if (zdo == null)
            {
                return escudo;
            }
            zdo.Set(ZdoCentro, centro);
            zdo.Set(ZdoOrigen, centro);
            zdo.Set(ZdoAjustado, true);
            zdo.Set(ZdoSitio, true);
            escudo.Configurar(radio, true);
            return escudo;
        }
        /// <summary>
        /// True if any active shield holds the point; the distance is three-dimensional from the
        /// centre.
        /// </summary>
        public static bool Protege(Vector3 p)
        {
            for (int i = 0; i < Activos.Count; i++)
            {
                EscudoGremio e = Activos[i];
                if (e == null || !e._activo)
                {
                    continue;
                }
                float r = e._radio;
                if ((p - e._centro).sqrMagnitude <= r * r)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Every active shield containing the point flashes and spawns its own effect, so
        /// overlapping shields produce several effects.
        /// </summary>
        public static void Golpe(Vector3 p)
        {
            for (int i = 0; i < Activos.Count; i++)
            {
                EscudoGremio e = Activos[i];
                if (e == null || !e._activo)
                {
                    continue;
                }
                float r = e._radio;
                if ((p - e._centro).sqrMagnitude > r * r)
                {
                    continue;
                }
                e._destello = 1f;
                e._ultimoGolpe = Time.time;
                EfectoDestello(p);
            }
        }
        /// <summary>
        /// Uses the vanilla guard stone shield effect, spawned at the hit point; does nothing
        /// without a scene.
        /// </summary>
        private static void EfectoDestello(Vector3 p)
        {
            if (ZNetScene.instance == null)
            {
                return;
            }
            GameObject fx = ZNetScene.instance.GetPrefab("fx_guardstone_shield");
            if (fx != null)
            {
                UnityEngine.Object.Instantiate(fx, p, Quaternion.identity);
            }
        }
        /// <summary>
        /// Considers inactive shields as well and compares squared distances to the centres;
        /// returns null when none are enabled.
        /// </summary>
        public static EscudoGremio MasCercano(Vector3 p)
        {
            EscudoGremio mejor = null;
            float md = float.MaxValue;
            for (int i = 0; i < Activos.Count; i++)
            {
                EscudoGremio e = Activos[i];
                if (e == null)
                {
                    continue;
                }
                float d = (p - e._centro).sqrMagnitude;
                if (d < md)
                {
                    md = d;
                    mejor = e;
                }
            }
            return mejor;
        }
        // === Ciclo de vida ===
        private void Awake()
        {
            // Leer runs before CrearCupula so the dome starts with the stored centre, radius and
            // state. Without a valid ZNetView nothing is set up.
            _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            Leer();
            RegistrarGestion();
            CrearCupula();
        }
        private void Start()
        {
            // Only the ZDO owner schedules adjustment or relocates the shield.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            // Si cayó encima de una pieza se aparta, una sola vez, al primer
            // hueco libre que encuentra a su alrededor.
            ZDO zdo = _nview.GetZDO();
            // Un escudo que nunca reclamó su recinto tampoco se queda en el
            // sitio por el que se planto: se ajusta solo al cabo de un rato.
            if (!zdo.GetBool(ZdoFiltro, false))
            {
                _ajustarEn = Time.time + EsperaAjuste;
            }
            if (zdo.GetBool(ZdoSitio, false))
            {
                return;
            }
            zdo.Set(ZdoSitio, true);
            // Pisa ignores the shield's own colliders, so only other pieces count as being stood
            // on.
            if (!Pisa(transform.position))
            {
                return;
            }
            // Up to 7 rings of 12 points (84 in all) are tried, nearest ring first. If all are
            // occupied, the shield stays where it is.
            for (int r = 0; r < RadiosMudanza.Length; r++)
            {
                for (int i = 0; i < 12; i++)
                {
                    Vector3 p = Planos.Suelo(transform.position +
                        Quaternion.Euler(0f, i * 30f, 0f) *
                        Vector3.forward * RadiosMudanza[r]);
                    if (Pisa(p))
                    {
                        continue;
                    }
                    // Mientras el recinto no se haya ajustado, el centro se
                    // queda donde estaba el escudo.
                    if (!zdo.GetBool(ZdoAjustado, false))
                    {
                        // The centre is pinned to the pre-move position, so the enclosure does not
                        // follow the shield.
                        zdo.Set(ZdoCentro, transform.position);
                    }
                    transform.position = p;
                    zdo.SetPosition(p);
                    return;
                }
            }
        }
        private bool Pisa(Vector3 p)
        {
            return Ocupado(p, gameObject);
        }
        /// <summary>
        /// The probe sphere is raised 0.5 m above the point so it is not checked at ground level.
        /// Any hit whose parent Piece is not the ignored object counts as occupied.
        /// </summary>
        private static bool Ocupado(Vector3 p, GameObject ignorar)
        {
            if (_capas < 0)
            {
                _capas = LayerMask.GetMask("piece", "piece_nonsolid");
            }
            int n = Physics.OverlapSphereNonAlloc(p + Vector3.up * 0.5f,
                Hueco, _choques, _capas);
            for (int i = 0; i < n; i++)
            {
                Piece otra = _choques[i] != null ?
                    _choques[i].GetComponentInParent<Piece>() : null;
                if (otra != null && otra.gameObject != ignorar)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Runs after Awake, so _nview is already set; the Contains check keeps duplicates out.
        /// </summary>
        private void OnEnable()
        {
            if (_nview != null && _nview.IsValid() && !Activos.Contains(this))
            {
                Activos.Add(this);
            }
        }
        private void OnDisable()
        {
            Activos.Remove(this);
        }
        /// <summary>
        /// Ownership is claimed if needed before writing. The radius is clamped, so 75 is stored as
        /// 60 and 5 as 10.
        /// </summary>
        public void Configurar(float radio, bool activo)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }
            ZDO zdo = _nview.GetZDO();
            zdo.Set(ZdoRadio, Mathf.Clamp(radio, RadioMin, RadioMax));
            zdo.Set(ZdoActivo, activo);
            Leer();
        }
        /// <summary>
        /// Without a stored centre it uses the current position; without a stored origin it uses
        /// PiezaGremio.CentroDe for this piece.
        /// </summary>
        private void Leer()
        {
            ZDO zdo = _nview != null && _nview.IsValid()
                ? _nview.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }
            _radio = Mathf.Clamp(zdo.GetFloat(ZdoRadio, 20f), RadioMin, RadioMax);
            _activo = zdo.GetBool(ZdoActivo, true);
            _centro = zdo.GetVec3(ZdoCentro, transform.position);
            _origen = zdo.GetVec3(ZdoOrigen,
                PiezaGremio.CentroDe(GetComponent<Piece>(), transform.position));
            // The seller is re-read on every pass, so a change to the guild circle shows within a
            // second.
            LeerGestion();
            if (_zonaSegura != null)
            {
                _zonaSegura.transform.position = _centro;
                _zonaSegura.radius = _radio;
                // SetActive is called only when the state differs, and the trigger and EffectArea
                // go off with the shield.
                if (_zonaSegura.gameObject.activeSelf != _activo)
                {
                    _zonaSegura.gameObject.SetActive(_activo);
                }
                if (_projector == null)
                {
                    _projector = _zonaSegura.GetComponent<CircleProjector>();
                }
                if (_projector != null)
                {
                    _projector.m_radius = _radio;
                    // Marker density follows the radius: 10 gives 35 segments, 20 gives 70, and 60
                    // would give 210 but is capped at 120.
                    _projector.m_nrOfSegments = Mathf.Clamp(
                        Mathf.RoundToInt(_radio * 3.5f), 24, 120);
                    if (_projector.enabled != _activo)
                    {
                        _projector.enabled = _activo;
                    }
                }
            }
        }
        // Cuenta las piezas del mismo grupo que hay a su alrededor y lo
        // guarda: el centro sale de las esquinas del recinto, el radio de la
        // pieza más alejada otra vez dentro del tope. Las piezas sueltas no
        // cuentan.
        public void Ajustar()
        {
            // Claims ownership before writing. The search runs around the origin, not the current
            // centre, out to RadioMax.
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }
            ZDO zdo = _nview.GetZDO();
            // Mientras el recinto no se haya filtrado, antes se recuperan las
            // piezas del puesto.
            if (!zdo.GetBool(ZdoFiltro, false) && _recuperarPiezas != null)
            {
                try
                {
                    _recuperarPiezas(this);
                }
                catch (Exception e)
                {
                    AvisoUnaVez.Log("Escudo.RecuperarPiezas", e);
                }
            }
            // Se marca como ajustado pase lo que pase la cuenta de abajo.
            zdo.Set(ZdoAjustado, true);
            _piezas.Clear();
            // Pieces are gathered within 60 m of the origin; a guild piece beyond that is not
            // counted.
            Piece.GetAllPiecesInRadius(_origen, RadioMax, _piezas);
            float xi = float.MaxValue, xa = float.MinValue;
            float zi = float.MaxValue, za = float.MinValue;
            int n = 0;
            foreach (Piece p in _piezas)
            {
                if (p == null || p.gameObject == gameObject ||
                    !PiezaGremio.Pertenece(p, _origen))
                {
                    continue;
                }
                Vector3 q = p.transform.position;
                xi = Mathf.Min(xi, q.x);
                xa = Mathf.Max(xa, q.x);
                zi = Mathf.Min(zi, q.z);
                za = Mathf.Max(za, q.z);
                n++;
            }
            // When nothing belongs to the post, ZdoFiltro stays false. Update then schedules
            // another Ajustar about five to six seconds later, and this repeats until guild pieces
            // appear.
            if (n == 0)
            {
                // Sin piezas propias: el escudo se centra en el origen con el
                // radio mínimo.
                zdo.Set(ZdoCentro, _origen);
                zdo.Set(ZdoRadio, RadioMin);
                Leer();
                return;
            }
            zdo.Set(ZdoFiltro, true);
            // Example: guild pieces spanning x 0 to 30 and z 10 to 20 give a centre at (15, 15).
            // The height is kept from the current centre.
            Vector3 c = new Vector3((xi + xa) * 0.5f, _centro.y, (zi + za) * 0.5f);
            float lejos = 0f;
            float zona = 0f;
            foreach (Piece p in _piezas)
            {
                if (p == null || p.gameObject == gameObject)
                {
                    continue;
                }
                // Distances are horizontal only, since the y difference is zeroed.
                Vector3 d = p.transform.position - c;
                d.y = 0f;
                float dist = d.magnitude;
                if (PiezaGremio.Pertenece(p, _origen))
                {
                    lejos = Mathf.Max(lejos, dist);
                }
                else if (p.GetCreator() != 0L && p.GetCreator() != Vendedor
                    && (zona <= 0f || dist < zona))
                {
                    // Una pieza ajena marca por dónde el recinto no crece.
                    zona = dist;
                }
            }
            zdo.Set(ZdoCentro, c);
            // EscudoRules.Radio combines the farthest own piece, the nearest foreign piece and the
            // current radius into the stored radius.
            zdo.Set(ZdoRadio, EscudoRules.Radio(lejos, zona, _radio));
            Leer();
        }
        /// <summary>
        /// Only the shield with the nearest centre is tested, with the margin added to its radius;
        /// otherwise the result is null.
        /// </summary>
        public static EscudoGremio Cerca(Vector3 p, float margen)
        {
            EscudoGremio e = MasCercano(p);
            return e != null && (p - e._centro).sqrMagnitude <=
                (e._radio + margen) * (e._radio + margen) ? e : null;
        }
        private void CrearCupula()
        {
            // The child stays inactive while its components are added, then its state is set to
            // the shield's on flag at the end.
            GameObject zona = new GameObject("MT_RefugioGremio");
            zona.layer = LayerMask.NameToLayer("character_trigger");
            zona.SetActive(false);
            zona.transform.SetParent(transform, false);
            zona.transform.position = _centro;
            _zonaSegura = zona.AddComponent<SphereCollider>();
            _zonaSegura.isTrigger = true;
            _zonaSegura.radius = _radio;
            // The barrier keeps a reference to this shield and reads its centre, radius and state
            // on each check.
            zona.AddComponent<BarreraMonstruosGremio>().Inicializar(this);
            // Para el juego la zona cuenta como base del jugador y sin
            // monstruos.
            EffectArea area = zona.AddComponent<EffectArea>();
            area.m_type = EffectArea.Type.PlayerBase | EffectArea.Type.NoMonsters;
            GameObject cartel = ObtenerMarkerPrefab();
            if (cartel != null)
            {
                _projector = zona.AddComponent<CircleProjector>();
                _projector.m_prefab = cartel;
                _projector.m_radius = _radio;
                _projector.m_nrOfSegments = Mathf.Clamp(
                    Mathf.RoundToInt(_radio * 3.5f), 24, 120);
                // The marker is projected onto terrain, pieces and static geometry on these
                // layers.
                _projector.m_mask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "terrain");
            }
            zona.SetActive(_activo);
        }
        /// <summary>
        /// Once a second it re-reads the ZDO; it also runs any adjustment that is due and fades the
        /// flash.
        /// </summary>
        private void Update()
        {
            if (Time.time >= _leidoEn)
            {
                _leidoEn = Time.time + 1f;
                Leer();
                // El propietario de un escudo que aún no ha reclamado su
                // recinto programa el ajuste.
                if (_nview != null && _nview.IsValid() && _nview.IsOwner()
                    && _ajustarEn < 0f
                    && !_nview.GetZDO().GetBool(ZdoFiltro, false))
                {
                    _ajustarEn = Time.time + EsperaAjuste;
                }
            }
            if (_ajustarEn > 0f && Time.time >= _ajustarEn)
            {
                // Cleared before calling Ajustar so a failure inside it does not retrigger every
                // frame.
                _ajustarEn = -1f;
                Ajustar();
            }
            if (_destello > 0f)
            {
                _destello = Mathf.Max(0f, _destello - Time.deltaTime * 2.5f);
            }
        }
        public string GetHoverText()
        {
            // Shows the radius rounded to whole metres while on, and the off text otherwise.
            string estado = _activo
                ? Tr.Get("core_shield_on", Mathf.RoundToInt(_radio))
                : Tr.Get("core_shield_off");
            return Tr.Get("core_shield_name") + " · " +
                Tr.Get("core_shield_level", Nivel) + "\n" +
                estado + TextoGestion();
        }
        public string GetHoverName()
        {
            return Tr.Get("core_shield_name");
        }
        public float GetHoverOffset()
        {
            // Hover text is drawn 1.5 units above the object.
            return 1.5f;
        }
    }
    // Echa fuera del escudo a los enemigos que entran: lo revisa al tocar el
    // disparador y, cada poco, en FixedUpdate con todos los personajes que
    // quedan dentro del radio.
    public class BarreraMonstruosGremio : MonoBehaviour
    {
        /// <summary>
        /// Shared by all barriers: each character's instance id maps to the last time its hit flash
        /// played. It is emptied once it holds more than 64 entries.
        /// </summary>
        private static readonly Dictionary<int, float> _ultimoEfecto =
            new Dictionary<int, float>();
        private EscudoGremio _escudo;
        /// <summary>
        /// Shared buffer of 32 slots, so a scan handles at most 32 characters and the trigger
        /// covers any others.
        /// </summary>
        private static readonly Collider[] _bufferColision = new Collider[32];
        private static int _capaPersonajes = -1;
        /// <summary>
        /// Scans are spaced 0.15 s apart using fixed time.
        /// </summary>
        private float _proximoEscaneo;
        internal void Inicializar(EscudoGremio escudo)
        {
            _escudo = escudo;
        }
        /// <summary>
        /// Catches characters as they touch the trigger, between the timed scans.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            if (_escudo == null || !_escudo.Activo)
            {
                return;
            }
            Character c = other.GetComponentInParent<Character>();
            RepelerSiEnemigo(c);
        }
        private void FixedUpdate()
        {
            if (_escudo == null || !_escudo.Activo)
            {
                return;
            }
            float ahora = Time.fixedTime;
            if (ahora < _proximoEscaneo)
            {
                return;
            }
            _proximoEscaneo = ahora + 0.15f;
            if (_capaPersonajes < 0)
            {
                _capaPersonajes = LayerMask.GetMask("character");
            }
            // Searches the character layer inside the shield's own sphere.
            int n = Physics.OverlapSphereNonAlloc(_escudo.Centro, _escudo.Radio,
                _bufferColision, _capaPersonajes);
            for (int i = 0; i < n; i++)
            {
                Collider col = _bufferColision[i];
                if (col == null)
                {
                    continue;
                }
                Character c = col.GetComponentInParent<Character>();
                RepelerSiEnemigo(c);
            }
            if (_ultimoEfecto.Count > 64)
            {
                _ultimoEfecto.Clear();
            }
        }
        /// <summary>
        /// Players, dead characters and tamed creatures are left alone. The check is horizontal, so
        /// height does not matter here.
        /// </summary>
        private void RepelerSiEnemigo(Character c)
        {
            if (c == null || c.IsDead() || c.m_faction == Character.Faction.Players)
            {
                return;
            }
            if (c.IsTamed())
            {
                return;
            }
            Vector3 pos = c.transform.position;
            Vector3 centro = _escudo.Centro;
            float radio = _escudo.Radio;
            Vector3 d = pos - centro;
            d.y = 0f;
            float dist2 = d.sqrMagnitude;
            if (dist2 > radio * radio)
            {
                return;
            }
            float dist = Mathf.Sqrt(dist2);
            // Example: with radius 20, a monster 5 m east of the centre is placed 20.7 m east at
            // its own height. A monster on the centre point is pushed along +z.
            Vector3 dir = dist > 0.01f ? d / dist : Vector3.forward;
            // Se le pone justo fuera del borde, a su misma altura.
            Vector3 fuera = centro + dir * (radio + 0.7f);
            fuera.y = pos.y;
            c.transform.position = fuera;
            Rigidbody rb = Campos.Cuerpo(c);
            if (rb != null)
            {
                // Horizontal speed is set to 7 m/s outward, and any downward speed is cancelled.
                Vector3 v = rb.velocity;
                v.x = dir.x * 7f;
                v.z = dir.z * 7f;
                if (v.y < 0f)
                {
                    v.y = 0f;
                }
                rb.velocity = v;
            }
            // Si su blanco está dentro de un escudo, lo pierde.
            MonsterAI ia = c.GetBaseAI() as MonsterAI;
            if (ia != null)
            {
                Character blanco = ia.GetTargetCreature();
                // Clearing the AI's stored target and calling Alert makes the monster drop a
                // target that stands inside any active shield.
                if (blanco != null && EscudoGremio.Protege(blanco.transform.position))
                {
                    Campos.ObjetivoIA(ia) = null;
                    ia.Alert();
                }
            }
            int id = c.GetInstanceID();
            float ahora = Time.time;
            float ultimo;
            // The flash for one character plays at most once every 0.8 s, however often it is
            // pushed.
            if (!_ultimoEfecto.TryGetValue(id, out ultimo) || ahora - ultimo > 0.8f)
            {
                _ultimoEfecto[id] = ahora;
                EscudoGremio.Golpe(pos);
            }
        }
    }

    // El prefab se registra en cuanto los prefabs del juego están listos.
    public static class EscudoRegistro
    {
        /// <summary>
        /// Call once during plugin startup.
        /// </summary>
        public static void Iniciar()
        {
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Alta;
        }
        private static void Alta()
        {
            // Unsubscribing first makes the prefab register only once, even if the event fires
            // again.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Alta;
            EscudoGremio.RegistrarPrefab();
        }
    }
    // Las piezas protegidas no reciben daño ni desgaste; el golpe se marca
    // en todo salvo en el desgaste.
    [HarmonyPatch]
    public static class EscudoDanoPatch
    {
        /// <summary>
        /// Patches whichever of these WearNTear methods exist; names that are not found are
        /// skipped.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "Damage", "RPC_Damage", "ApplyDamage", "UpdateWear" })
            {
                MethodInfo method = AccessTools.Method(typeof(WearNTear), name);
                if (method != null)
                {
                    yield return method;
                }
            }
        }
        /// <summary>
        /// Returning false skips the original method for a protected piece. Wear is blocked without
        /// a flash because it does not come from a hit.
        /// </summary>
        static bool Prefix(WearNTear __instance, MethodBase __originalMethod)
        {
            // A WearNTear without a Piece is never protected, so the original method runs.
            if (__instance == null || !EscudoGremio.ProtegePieza(__instance.GetComponent<Piece>()))
            {
                return true;
            }
            if (__originalMethod != null && __originalMethod.Name != "UpdateWear")
            {
                EscudoGremio.Golpe(__instance.transform.position);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
    public static class EscudoDesmontarPatch
    {
        /// <summary>
        /// Only turns an allowed removal into a denied one, and only when the piece is protected
        /// and the local player may not manage the shield.
        /// </summary>
        static void Postfix(Piece __instance, ref bool __result)
        {
            if (__result && __instance != null && EscudoGremio.ProtegePieza(__instance) &&
                EscudoGremio.BloqueaObra(__instance.transform.position, Player.m_localPlayer))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
    public static class EscudoConstruirPatch
    {
        /// <summary>
        /// __0 is the first argument, the point being checked; the patch can only add a block,
        /// never lift one.
        /// </summary>
        static void Postfix(Vector3 __0, ref bool __result)
        {
            if (!__result && EscudoGremio.BloqueaObra(__0, Player.m_localPlayer))
            {
                __result = true;
            }
        }
    }
}
