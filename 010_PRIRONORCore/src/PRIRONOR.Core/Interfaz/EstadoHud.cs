using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core.Interfaz
{
    /// <summary>
    /// Lo que el HUD común pinta en un refresco: lo llenan los proveedores
    /// (<see cref="Hud.Llenar"/>) y el HUD solo lo lee. Se reutiliza de un refresco a otro.
    /// </summary>
    public sealed class EstadoHud
    {
        public const int NumCasillas = 8;
        private static readonly string[] Teclas = { "1", "2", "3", "4", "5", "6", "7", "8" };

        // Barra de artes.
        public readonly CasillaHud[] Casillas = new CasillaHud[NumCasillas];
        public bool BarraArtesVisible;
        /// <summary>Grupo libre: las teclas van a los objetos del juego.</summary>
        public bool Libre;
        /// <summary>El nombre del grupo (pack) en uso, o null.</summary>
        public string PackTexto;

        // Paso.
        public bool PasoVisible;
        /// <summary>Parte de la espera que queda (0-1), o -1.</summary>
        public float PasoEspera;
        public float PasoSegundos;
        public Sprite PasoIcono;
        /// <summary>Alfa &gt; 0: el paso va por el MK-I, con este color.</summary>
        public Color PasoColor;

        // Manto.
        public bool MantoVisible;
        public bool MantoActivo;
        public Sprite MantoIcono;
        /// <summary>Encendido: la espera de recarga; apagado: la fatiga (0-1).</summary>
        public float MantoEspera;
        /// <summary>La barra del Manto (0-1).</summary>
        public float MantoCarga;
        public float MantoApagando;
        public string MantoTeclaTexto;

        // Listas.
        public int NumCola;
        public IconoHud[] Cola = new IconoHud[4];
        public readonly List<BarraHud> Barras = new List<BarraHud>();
        public int NumComidas;
        public ComidaHud[] Comidas = new ComidaHud[4];
        public int NumEsperas;
        public IconoHud[] Esperas = new IconoHud[4];
        public int NumEstados;
        public IconoHud[] Estados = new IconoHud[8];

        // Otros.
        public readonly HechizoHud Hechizo = new HechizoHud();
        /// <summary>La barra bajo la mira (0-1); &lt; 0 oculta.</summary>
        public float MiraProgreso;
        public Color MiraColor;
        /// <summary>Un contador grande (null = sin contador).</summary>
        public string Contador;
        public Color ContadorColor;

        public EstadoHud()
        {
            for (int i = 0; i < Casillas.Length; i++) Casillas[i] = new CasillaHud();
            Limpiar();
        }

        /// <summary>Vacía lo que se llena en cada refresco.</summary>
        public void Limpiar()
        {
            for (int i = 0; i < Casillas.Length; i++) Casillas[i].Limpiar(Teclas[i]);
            BarraArtesVisible = false; Libre = false; PackTexto = null;
            PasoVisible = false; PasoEspera = -1f; PasoSegundos = 0f; PasoIcono = null; PasoColor = Color.clear;
            MantoVisible = false; MantoActivo = false; MantoIcono = null; MantoEspera = 0f; MantoCarga = 0f;
            MantoApagando = 0f; MantoTeclaTexto = null;
            NumCola = 0; NumComidas = 0; NumEsperas = 0; NumEstados = 0;
            Barras.Clear();
            Hechizo.Limpiar();
            MiraProgreso = -1f; MiraColor = Color.white;
            Contador = null; ContadorColor = Color.white;
        }

        /// <summary>Una espera (consumible, habilidad…) con su texto y su color.</summary>
        public void AnadirEspera(Sprite icono, string texto, float espera, Color color)
        {
            Siguiente(ref Esperas, ref NumEsperas).Poner(icono, texto, null, Mathf.Clamp01(espera), color);
        }

        /// <summary>Una habilidad cargada a la cola: cómo sale (texto), su color y su nombre.</summary>
        public void AnadirCola(Sprite icono, string texto, Color color, string nombre)
        {
            Siguiente(ref Cola, ref NumCola).Poner(icono, texto, nombre, 0f, color);
        }

        /// <summary>Un efecto activo con su texto (tiempo que queda…).</summary>
        public void AnadirEstado(Sprite icono, string texto, float espera, Color color)
        {
            Siguiente(ref Estados, ref NumEstados).Poner(icono, texto, null, Mathf.Clamp01(espera), color);
        }

        /// <summary>Una comida con el tiempo que le queda.</summary>
        public void AnadirComida(Sprite icono, float tiempo, float tiempoMaximo)
        {
            if (NumComidas == Comidas.Length) Array.Resize(ref Comidas, Comidas.Length * 2);
            ComidaHud c = Comidas[NumComidas] ?? (Comidas[NumComidas] = new ComidaHud());
            NumComidas++;
            c.Icono = icono; c.Tiempo = tiempo; c.TiempoMaximo = tiempoMaximo;
        }

        /// <summary>La barra de ese recurso, nueva si aún no está.</summary>
        public BarraHud Barra(string id)
        {
            foreach (BarraHud b in Barras) if (b.Id == id) return b;
            BarraHud nueva = new BarraHud { Id = id };
            Barras.Add(nueva);
            return nueva;
        }

        private static IconoHud Siguiente(ref IconoHud[] lista, ref int num)
        {
            if (num == lista.Length) Array.Resize(ref lista, lista.Length * 2);
            IconoHud i = lista[num] ?? (lista[num] = new IconoHud());
            num++;
            return i;
        }
    }
}
