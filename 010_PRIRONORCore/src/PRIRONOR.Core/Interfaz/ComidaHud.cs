using UnityEngine;

namespace PRIRONOR.Core.Interfaz
{
    /// <summary>Una comida activa: su icono y los segundos que le quedan de los que dura.</summary>
    public sealed class ComidaHud
    {
        public Sprite Icono;
        public float Tiempo;
        public float TiempoMaximo;
    }
}
