/*
 * Declares IntensidadToki with four levels, and Modulo, fifteen module identifiers numbered 0 to
 * 14 in declared order.
 */
using UnityEngine;

namespace PRIRONOR.Core
{
    public enum IntensidadToki { Anime, Heroico, Equilibrado, Realista }

    public enum Modulo
    {
        Espada,
        Magia,
        Touki,
        Ojos,
        Hud,
        Mapa,
        Teclas,
        Gremio,
        Potencias,
        Dialogos,
        Mk,
        Comercio,
        Monstruos,
        Teletransporte,
        Aldeas
    }
}
