/*
 * Declares TipoTalento, a three-value enum: Normal, GranReserva and Laplace.
 */
using UnityEngine;

namespace PRIRONOR.Core.Mana
{
    public enum TipoTalento { Normal, GranReserva, Laplace }
}
