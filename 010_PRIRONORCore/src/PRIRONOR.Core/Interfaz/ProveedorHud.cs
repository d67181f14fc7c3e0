using System;

namespace PRIRONOR.Core.Interfaz
{
    /// <summary>
    /// Un mod que aporta datos al HUD común: en cada refresco llena su parte del estado.
    /// Los de menor prioridad llenan antes; los de después pueden pisar lo que ellos pusieron.
    /// </summary>
    public sealed class ProveedorHud
    {
        public string Id;
        public int Prioridad;
        public Action<Player, EstadoHud> Llenar;
    }
}
