using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Viaje;
using UnityEngine;

namespace PRIRONOR.Gremio.Viajes {
    /// <summary>Va en el estandarte del Gremio: quien lo coloca a menos de
    /// <see cref="ConfigViajes.RadioEstandarte"/> de un círculo libre del mundo que ha activado
    /// se lo vende al Gremio (y cobra renta por él, <see cref="RentaCirculos"/>). Una vez por estandarte.</summary>
    public class VentaConEstandarte : MonoBehaviour {
        const string ZdoVisto = "mt_estandarte_venta";

        void Start() {
            ZNetView nview = GetComponent<ZNetView>();
            Piece pieza = GetComponent<Piece>();
            Player p = Player.m_localPlayer;
            // Only the owning instance, with the banner's creator as the local player, attempts
            // the sale, so it runs on just one client.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || pieza == null || p == null
                || pieza.GetCreator() != p.GetPlayerID()) return;
            ZDO zdo = nview.GetZDO();
            if (zdo.GetBool(ZdoVisto, false)) return;
            // The flag is set before the search. A banner placed where no free círculo is found
            // never sells afterwards either.
            zdo.Set(ZdoVisto, true);

            ICirculoMundo circulo = Circulos.Cercano(transform.position, ConfigViajes.RadioEstandarte.Value);
            // Only free world círculos qualify. When Vender fails nothing is noted and no rent
            // starts.
            if (circulo == null || !circulo.DelMundo || circulo.Dueno != DuenoCirculo.Libre || !circulo.Vender(p)) return;
            RentaCirculos.Anotar(p, circulo.Posicion);
            p.Message(MessageHud.MessageType.Center, Tr.Get("gremio_circulo_vendido"));
        }
    }
}
