using UnityEngine;

namespace PRIRONOR.Core.Interfaz
{
    /// <summary>El panel del hechizo elegido (lo llena el mod de magia).</summary>
    public sealed class HechizoHud
    {
        public bool Visible;
        public Sprite Icono;
        public string Nombre;
        public string Escuela;
        public Color ColorEscuela = Color.white;
        public string Coste;
        /// <summary>El texto de su espera ("" si no tiene).</summary>
        public string Espera;
        public string Estado;
        public Color ColorEstado = Color.white;
        public string Descripcion;
        /// <summary>El daño previsto, o null.</summary>
        public string Dano;
        /// <summary>Progreso del recitado, la carga o la espera (0-1); &lt; 0 si no hay.</summary>
        public float Progreso = -1f;
        /// <summary>Cómo se lanza (instantáneo, canalizado…).</summary>
        public string Tipo;

        // Los textos se quedan de un refresco a otro: el mod de magia solo los rehace al cambiar.
        internal void Limpiar()
        {
            Visible = false;
            Dano = null;
            Progreso = -1f;
        }
    }
}
