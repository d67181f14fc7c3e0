/*
 * Declares four ability enums: activation style, a Toki mode, the trigger kind and the casting
 * mode.
 */
using UnityEngine;

namespace PRIRONOR.Core.Habilidades
{
    public enum Activacion { Preparada, Instantanea, Postura, Elegida }
    public enum ModoToki { Refuerzo, Obligatorio, OMana, PorSegundo }

    public enum Disparo { GolpeOEstocada, Golpe, Estocada, Flecha }
    public enum ModoLanzar { Normal, AlInstante, Mantener, ConClic, SinApuntar, Segundo, Cargado }
}
