using BepInEx;
using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    // Una colocación del plano (una pieza de la casa), con lo que hace falta para pintar su fantasma y construirla.
    public class Colocacion
    {
        public GameObject Prefab;
        public Vector3 Pos;
        /// <summary>
        /// Identity by default, since an all-zero Quaternion is not a valid rotation.
        /// </summary>
        public Quaternion Rot = Quaternion.identity;
        /// <summary>
        /// Defaults to one so an unset scale isn't zero.
        /// </summary>
        public Vector3 Esc = Vector3.one;
        public string Info;

        // Pieza añadida fuera del plano; su fantasma se pinta azul.
        public bool Anadida;
    }
}
