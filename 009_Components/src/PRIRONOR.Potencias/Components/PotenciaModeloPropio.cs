/*
 * Empty sealed MonoBehaviour whose presence on a GameObject serves as a marker component.
 */
using UnityEngine;

namespace PRIRONOR.Potencias.Components
{
    public sealed class PotenciaModeloPropio : MonoBehaviour
    {
    }
}
