using PRIRONOR.Core.Viaje;
using UnityEngine;

namespace PRIRONOR.Gremio.Viajes {
    /// <summary>Peaje de los círculos: un precio fijo al viajar a un círculo del Gremio,
    /// da igual la distancia, y gratis si el círculo lo vendiste tú. El oro se cobra en
    /// el origen y se recoge en el círculo de destino, así que cancelar el viaje no te
    /// lo devuelve.</summary>
    public sealed class PeajeGremio : IPeajeCirculos {
        public static readonly PeajeGremio Instancia = new PeajeGremio();

        /// <summary>
        /// Horizontal radius in metres, with height ignored, within which a payment's destination
        /// counts as this circle.
        /// </summary>
        const float MismoCirculo = 6f;

        public int Tarifa(Player p, Vector3 origen, Vector3 destino, DuenoCirculo dueno, long vendedor) {
            if (p == null || dueno != DuenoCirculo.Gremio) return 0;
            // A seller of 0 means unsold, so it can never match a player ID.
            if (vendedor != 0 && vendedor == p.GetPlayerID()) return 0;
            return Mathf.Max(0, ConfigViajes.Tarifa.Value);
        }

        public bool Cobrar(Player p, int oro, Vector3 destino) {
            if (p == null) return false;
            // A zero fare takes no gold and leaves no pending payment.
            if (oro <= 0) return true;
            if (!PRIRONOR.Core.Economia.Monedas.Retirar(p.GetInventory(), oro)) return false;
            _pendientes.Add(new Pendiente {Destino = destino, Oro = oro});
            return true;
        }

        struct Pendiente { public Vector3 Destino; public int Oro; }
        /// <summary>
        /// Held in this process's memory only and shared by every circle. Pending gold is lost when
        /// the game closes, and only the process that charged it can collect it.
        /// </summary>
        static readonly System.Collections.Generic.List<Pendiente> _pendientes
            = new System.Collections.Generic.List<Pendiente>();

        /// <summary>Cobra (una sola vez) el oro de todos los pagos dirigidos a este círculo.</summary>
        public static int Recoger(Vector3 circulo) {
            int total = 0;
            // The loop walks backwards so RemoveAt does not skip the next entry. Every payment
            // within the radius is summed and removed, so it is paid out once.
            for (int i = _pendientes.Count - 1; i >= 0; i--) {
                Vector3 d = _pendientes[i].Destino - circulo;
                d.y = 0f;
                if (d.sqrMagnitude <= MismoCirculo * MismoCirculo) {
                    total += _pendientes[i].Oro;
                    _pendientes.RemoveAt(i);
                }
            }
            return total;
        }

        /// <summary>True si hay pagos por recoger en este círculo.</summary>
        public static bool HayPendiente(Vector3 circulo) {
            for (int i = 0; i < _pendientes.Count; i++) {
                Vector3 d = _pendientes[i].Destino - circulo;
                d.y = 0f;
                if (d.sqrMagnitude <= MismoCirculo * MismoCirculo) return true;
            }
            return false;
        }
    }
}
