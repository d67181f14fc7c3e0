using System;
using System.Collections.Generic;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Viaje;
using UnityEngine;

namespace PRIRONOR.Teletransporte
{
    /// <summary>
    /// Círculo de teletransporte. Hay dos variantes con el mismo comportamiento
    /// (activación al usarlo, menú de destinos, teletransporte): el construible y
    /// el ancestral, un círculo de piedra aparecido en el mundo. Implementa
    /// Interactable, Hoverable e ICirculoMundo.
    /// </summary>
    public class CirculoTeletransporte : MonoBehaviour, Interactable, Hoverable, ICirculoMundo
    {
        // Estado de los ancestrales en el ZDO (persistente y compartido entre todos).
        private const string ZdoDueno = "mt_circulo_dueno";
        private const string ZdoVendedor = "mt_circulo_vendedor";
        private const float RadioMismoCirculo = 6f;

        /// <summary>
        /// This holds enabled circles only, kept by OnEnable and OnDisable. Cercano searches
        /// nothing else, so unloaded circles are never found.
        /// </summary>
        private static readonly List<CirculoTeletransporte> Cargados = new List<CirculoTeletransporte>();

        /// <summary>
        /// This picks the ancestral behaviour and is read by every owner, activation and sale
        /// check.
        /// </summary>
        public bool Antiguo;

        private ZNetView _nview;
        private Piece _pieza;
        private const string ZdoAnunciado = "mt_circulo_anunciado";

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _pieza = GetComponent<Piece>();
            WearNTear piedras = GetComponent<WearNTear>();
            if (piedras != null)
            {
                piedras.m_onDestroyed += AlRomperse;
            }
        }

        private void OnEnable()
        {
            // Keeps each circle in the list at most once.
            if (!Cargados.Contains(this))
            {
                Cargados.Add(this);
            }
        }

        private void OnDisable()
        {
            Cargados.Remove(this);
        }

        private void Start()
        {
            // The owner is stored first, so when this client holds the ZDO the report below
            // already carries the stored value.
            FijarDuenoInicial();
            Player quien = Player.m_localPlayer;
            if (quien != null)
            {
                RedCirculos.ActualizarDueno(quien, transform.position, Dueno, Vendedor);
            }
        }

        /// <summary>
        /// El dueño inicial depende de cada variante: los campamentos son del gremio y
        /// los construidos por un jugador, suyos; los ancestrales arrancan salvajes salvo
        /// que caigan en una celda del gremio. Lo escribe solo el dueño del ZDO, y una sola vez.
        /// </summary>
        private void FijarDuenoInicial()
        {
            ZDO zdo = Zdo();
            // -1 marks an unset owner, and any stored value of 0 or more is kept. The spawn owner
            // is written once, and only by the ZDO owner.
            if (zdo == null || !_nview.IsOwner() || zdo.GetInt(ZdoDueno, -1) >= 0)
            {
                return;
            }
            zdo.Set(ZdoDueno, (int)DuenoAlAparecer());
        }

        private DuenoCirculo DuenoAlAparecer()
        {
            if (Antiguo)
            {
                Celda(out int cx, out int cy);
                return RedCirculosRules.EsDelGremio(Mundo(), cx, cy) ? DuenoCirculo.Gremio : DuenoCirculo.Libre;
            }
            return EsDeCampamento() ? DuenoCirculo.Gremio : DuenoCirculo.Construido;
        }

        /// <summary>
        /// Romper la piedra de un círculo construido por un jugador lo olvida;
        /// en cualquier otro caso no hace nada.
        /// </summary>
        private void AlRomperse()
        {
            if (Dueno != DuenoCirculo.Construido)
            {
                return;
            }
            Player quien = Player.m_localPlayer;
            if (quien != null)
            {
                // Forgets entries within 4 m of this circle.
                RedCirculos.Olvidar(quien, transform.position, 4f);
            }
        }

        // ----- ICirculoMundo --------------------------------------------------------

        public Vector3 Posicion
        {
            get { return transform.position; }
        }

        /// <summary>True solo en los ancestrales.</summary>
        public bool DelMundo
        {
            get { return Antiguo; }
        }

        /// <summary>Id del jugador que vendió el círculo (0 si nadie).</summary>
        public long Vendedor
        {
            get
            {
                ZDO zdo = Zdo();
                return zdo == null ? 0L : zdo.GetLong(ZdoVendedor, 0L);
            }
        }

        public DuenoCirculo Dueno
        {
            get
            {
                ZDO zdo = Zdo();
                int v = zdo == null ? -1 : zdo.GetInt(ZdoDueno, -1);
                // An unset (-1) or unknown stored value falls back to the spawn rule.
                // DuenoAlAparecer depends only on the world UID, the position and the piece
                // creator, so clients agree before the owner's write reaches them.
                return v < 0 || !Enum.IsDefined(typeof(DuenoCirculo), v) ? DuenoAlAparecer() : (DuenoCirculo)v;
            }
        }

        public bool ActivadoPor(Player p)
        {
            return RedCirculos.Activado(p, transform.position);
        }

        /// <summary>
        /// Venta al gremio de un ancestral salvaje por el jugador que lo ha activado.
        /// Escribe en el ZDO, así que reclama el objeto si no es el suyo; falla si no lo consigue.
        /// </summary>
        public bool Vender(Player vendedor)
        {
            // The cheap checks come first, so ownership is claimed only for a sale that can go
            // ahead.
            if (vendedor == null || !Antiguo || Dueno != DuenoCirculo.Libre || !ActivadoPor(vendedor))
            {
                return false;
            }
            // Both ZDO fields are written only once ownership is held. Without it the sale fails
            // and nothing changes.
            if (!Reclamar())
            {
                return false;
            }
            ZDO zdo = Zdo();
            zdo.Set(ZdoDueno, (int)DuenoCirculo.Gremio);
            zdo.Set(ZdoVendedor, vendedor.GetPlayerID());
            RedCirculos.ActualizarDueno(vendedor, transform.position, DuenoCirculo.Gremio, vendedor.GetPlayerID());
            return true;
        }

        /// <summary>
        /// El propio vendedor libera el círculo, que vuelve a ser salvaje
        /// (puede venderse otra vez). Falla si no lo vendió él.
        /// </summary>
        public bool Liberar(long vendedor)
        {
            // A seller of 0 means none and never matches. Reclamar comes last, so ownership is
            // only claimed when every other check passes.
            if (!Antiguo || Dueno != DuenoCirculo.Gremio || vendedor == 0L || Vendedor != vendedor || !Reclamar())
            {
                return false;
            }
            ZDO zdo = Zdo();
            zdo.Set(ZdoDueno, (int)DuenoCirculo.Libre);
            zdo.Set(ZdoVendedor, 0L);
            Player quien = Player.m_localPlayer;
            if (quien != null)
            {
                RedCirculos.ActualizarDueno(quien, transform.position, DuenoCirculo.Libre, 0L);
            }
            return true;
        }

        /// <summary>El círculo cargado más cercano a pos dentro de radio (null si no hay).</summary>
        public static ICirculoMundo Cercano(Vector3 pos, float radio)
        {
            CirculoTeletransporte mejor = null;
            // Starting at radio squared limits the search to the radius: radio 6 accepts distances
            // up to 6 m (36 squared). With <=, a tie goes to the later circle in the list.
            float mejorDist2 = radio * radio;
            for (int i = 0; i < Cargados.Count; i++)
            {
                CirculoTeletransporte circulo = Cargados[i];
                // Destroyed Unity objects compare equal to null and are skipped.
                if (circulo == null)
                {
                    continue;
                }
                float d2 = (circulo.transform.position - pos).sqrMagnitude;
                if (d2 <= mejorDist2)
                {
                    mejorDist2 = d2;
                    mejor = circulo;
                }
            }
            return mejor;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player))
            {
                return false;
            }

            // The first use only activates the circle and returns without opening the menu.
            if (!ActivadoPor(player))
            {
                Activar(player);
                return true;
            }

            if (RedCirculos.ObtenerDestinos(player, transform.position).Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("tele_circulo_no_destinations"));
                return false;
            }

            VentanaDestinosCirculo.Abrir(VentanaDestinosCirculo.ModoApertura.Circulo);
            return true;
        }

        private void Activar(Player p)
        {
            string nombrePersonalizado = null;
            if (Antiguo)
            {
                Celda(out int cx, out int cy);
                nombrePersonalizado = Tr.Get("tele_circulo_nombre_runa",
                    RedCirculosRules.Runa(Mundo(), cx, cy),
                    RedCirculos.ObtenerNombreBioma(RedCirculos.ObtenerBioma(transform.position)));
            }
            // The fourth argument is true only for camp circles; ancestral ones never pass it.
            RedCirculos.Registrar(p, transform.position, transform.rotation, EsDeCampamento() && !Antiguo, Dueno, Vendedor, nombrePersonalizado);
            if (Antiguo)
            {
                AnunciarDescubrimiento(p);
            }
        }

        private void AnunciarDescubrimiento(Player p)
        {
            ZNetView zv = GetComponent<ZNetView>();
            // The flag lives in the shared ZDO, so the discovery is announced once across all
            // players, by whoever activates the circle first.
            if (zv == null || !zv.IsValid() || zv.GetZDO().GetBool(ZdoAnunciado, false))
            {
                return;
            }
            if (!zv.IsOwner())
            {
                zv.ClaimOwnership();
            }
            zv.GetZDO().Set(ZdoAnunciado, true);

            Vector3 pos = transform.position;
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            // Coordinates are rounded and written with invariant culture. Position (123.6, 10,
            // -45.2) gives "124:-45:" followed by the player's name.
            Core.Registro.Noticias.Pedir("circulo", RedCirculos.ObtenerBioma(pos).ToString(), Mathf.RoundToInt(pos.x).ToString(inv) + ":" + Mathf.RoundToInt(pos.z).ToString(inv) + ":" + p.GetPlayerName());
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (item == null || !PergaminoTeletransporte.Es(item) || !(user is Player player))
            {
                return false;
            }
            return PergaminoTeletransporte.Usar(player, item, player.GetInventory());
        }

        public string GetHoverText()
        {
            Player p = Player.m_localPlayer;
            string prompt = "[<color=yellow><b>" + Core.TeclasHover.Usar + "</b></color>] ";
            string titulo = Tr.Get("tele_circulo_name");
            string linea2 = TextoDueno(Dueno, Vendedor, p);
            if (linea2.Length > 0)
            {
                titulo += "\n" + linea2;
            }

            if (p == null || !ActivadoPor(p))
            {
                return titulo + "\n<color=#FF9900>" + Tr.Get("tele_circulo_sin_activar") + "</color>\n" + prompt + Tr.Get("tele_circulo_activar");
            }

            int activos = RedCirculos.ObtenerDestinos(p, transform.position).Count;
            return titulo + "\n<color=#00FFCC>" + activos + " " + Tr.Get("tele_circulo_destinations_active") + "</color>\n" + prompt + Tr.Get("tele_circulo_open_menu");
        }

        /// <summary>
        /// Línea de propiedad de un círculo con peaje, para el cartel flotante
        /// y la ventana de destinos. Vacía si no hay peaje o si el círculo es de un jugador.
        /// </summary>
        public static string TextoDueno(DuenoCirculo dueno, long vendedor, Player p)
        {
            // Without a toll, or for a player-built circle, there is no ownership line.
            if (Circulos.Peaje == null || dueno == DuenoCirculo.Construido)
            {
                return "";
            }
            if (dueno == DuenoCirculo.Libre)
            {
                return "<color=#9FD38A>" + Tr.Get("tele_dueno_libre") + "</color>";
            }
            // A seller of 0 means unsold, so it never matches a player.
            if (p != null && vendedor != 0L && vendedor == p.GetPlayerID())
            {
                return "<color=#FFD24A>" + Tr.Get("tele_dueno_vendido_tuyo") + "</color>";
            }
            return "<color=#FFD24A>" + Tr.Get("tele_dueno_gremio") + "</color>";
        }

        public string GetHoverName()
        {
            return Tr.Get("tele_circulo_name");
        }

        public float GetHoverOffset()
        {
            return 2f;
        }

        private bool EsDeCampamento()
        {
            // A camp circle is a non-ancestral one with no Piece or with creator 0.
            return !Antiguo && (_pieza == null || _pieza.GetCreator() == 0L);
        }

        /// <summary>
        /// El ZDO del círculo, si ya existe y es válido. Sin reclamar la propiedad
        /// ni pedirla: el reclamo lo pedirá sólo quien lo vaya a escribir, al final.
        /// </summary>
        private ZDO Zdo()
        {
            return _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
        }

        /// <summary>
        /// True si el ZDO existe y es nuestro, reclamándolo antes si hace falta.
        /// </summary>
        private bool Reclamar()
        {
            if (Zdo() == null)
            {
                return false;
            }
            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }
            return _nview.IsOwner();
        }

        private void Celda(out int cx, out int cy)
        {
            RedCirculosRules.CeldaDelCirculo(Mundo(), Core.Planos.CeldasRules.Zona(transform.position.x),
                Core.Planos.CeldasRules.Zona(transform.position.z), out cx, out cy);
        }

        private static long Mundo()
        {
            // Without ZNet the world UID is taken as 0, and the cell, rune and guild checks are
            // computed against it.
            return ZNet.instance == null ? 0L : ZNet.instance.GetWorldUID();
        }
    }
}
