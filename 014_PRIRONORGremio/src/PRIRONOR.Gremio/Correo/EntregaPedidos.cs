using UnityEngine;
using PRIRONOR.Gremio.Quests;

namespace PRIRONOR.Gremio.Correo
{
    /// <summary>
    /// Cada cinco segundos repasa, con el correo abierto o cerrado, lo que cae por el reloj: los premios de jefes,
    /// el pedido de aventureros y las expediciones.
    /// </summary>
    public class EntregaPedidos : MonoBehaviour
    {
        private float _siguiente;

        private void Update()
        {
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + 5f;  // repaso cada cinco segundos
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            PremiosJefes.Revisar(p);
            PedidoAventurero.Revisar(p);
            Expediciones.Expediciones.Revisar(p);
        }
    }
}
