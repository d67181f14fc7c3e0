using UnityEngine;

namespace PRIRONOR.Teletransporte
{
    /// <summary>
    /// Efecto visual de pantalla durante el viaje de teletransporte.
    /// </summary>
    public interface IFondoVacio
    {
        float DuracionEntrada { get; }
        float DuracionSalida { get; }
        bool TieneEfectosPropios { get; }
        void DibujarViaje(Rect pantalla, float zoom, float tiempo);
        /// <summary>
        /// Gets the travel time as well as the exit time, so exit drawing can use both.
        /// </summary>
        void DibujarSalida(Rect pantalla, float tiempoSalida, float tiempoViaje);
    }
}
