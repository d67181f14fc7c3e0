/*
 * Declares AfinidadCamino, a three-value enum: Libre, Mago and Guerrero.
 */
using UnityEngine;

namespace PRIRONOR.Core
{
    public enum AfinidadCamino { Libre, Mago, Guerrero }
}
