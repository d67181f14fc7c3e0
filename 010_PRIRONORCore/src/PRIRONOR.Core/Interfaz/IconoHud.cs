using UnityEngine;

namespace PRIRONOR.Core.Interfaz
{
    /// <summary>Un icono con texto: una habilidad cargada, una espera o un efecto activo.</summary>
    public sealed class IconoHud
    {
        public Sprite Icono;
        public string Texto;
        public string Nombre;
        /// <summary>Parte de la espera que queda (0-1).</summary>
        public float Espera;
        public Color Color = Color.white;

        internal void Poner(Sprite icono, string texto, string nombre, float espera, Color color)
        {
            Icono = icono; Texto = texto; Nombre = nombre; Espera = espera; Color = color;
        }
    }
}
