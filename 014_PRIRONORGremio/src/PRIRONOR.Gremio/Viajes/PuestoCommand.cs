/*
 * Console command gremio_puesto: finds the nearest teleport circle within 30 m of the local player
 * and prints the status line built by its PuestoQueCrece component.
 */
using PRIRONOR.Core.Viaje;
using UnityEngine;

namespace PRIRONOR.Gremio.Viajes {
    /// <summary>Inspección del puesto del círculo cercano:
    /// <c>gremio_puesto</c> — etapa, caja, mejora y coste.</summary>
    public class PuestoCommand : Jotunn.Entities.ConsoleCommand {
        public override string Name { get { return "gremio_puesto"; } }
        public override string Help {
            get { return "Guild outpost of the nearest teleport circle: stage, upgrades, cash and next cost"; }
        }

        public override void Run(string[] args) {
            Player jugador = Player.m_localPlayer;
            // With no local player, nothing is printed.
            if (jugador == null) return;
            // The cast yields null when the circle found is not a Component, and that case falls
            // through to the not-found message.
            Component c = Circulos.Cercano(jugador.transform.position, 30f) as Component;
            PuestoQueCrece puesto = c != null ? c.GetComponent<PuestoQueCrece>() : null;
            Console.instance?.Print(puesto != null
                ? "Outpost: " + puesto.Estado()
                : "No ancient teleport circle within 30 m.");
        }
    }
}
