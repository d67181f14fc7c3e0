using UnityEngine;

namespace PRIRONOR.Core.Interfaz
{
    /// <summary>Una casilla de la barra (teclas 1-8): el arte fijado y el objeto del hotbar que comparte la tecla.</summary>
    public sealed class CasillaHud
    {
        /// <summary>Hay un arte en la casilla.</summary>
        public bool EsArte;
        public Sprite Icono;
        public bool Disponible = true;
        /// <summary>Parte de la espera que queda (0 = lista).</summary>
        public float Espera;
        /// <summary>Va cargada (preparada, esperando su ataque).</summary>
        public bool Cargada;
        /// <summary>La marca de cómo sale y la de Tōki (null si no lleva).</summary>
        public Sprite Modo;
        public Sprite Toki;
        public string Tecla;
        /// <summary>Un botón lateral del ratón la usa: <see cref="Boton"/> 1 o 2.</summary>
        public bool Raton;
        public int Boton;
        /// <summary>El objeto del hotbar en esa tecla.</summary>
        public Sprite Objeto;
        /// <summary>El arte tapa el objeto (el objeto va con Alt, o al revés).</summary>
        public bool TapaObjeto;
        public bool ObjetoEquipado;
        /// <summary>Cuántos hay del objeto ("" si no se apila).</summary>
        public string Cantidad;

        internal void Limpiar(string tecla)
        {
            EsArte = false; Icono = null; Disponible = true; Espera = 0f; Cargada = false;
            Modo = null; Toki = null; Tecla = tecla; Raton = false; Boton = 0;
            Objeto = null; TapaObjeto = false; ObjetoEquipado = false; Cantidad = "";
        }
    }
}
