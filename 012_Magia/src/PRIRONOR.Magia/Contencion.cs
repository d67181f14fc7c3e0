/*
 * Raises a creature's tameness by writing the private m_tameness field of Tameable through
 * reflection.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia
{
    internal static class Contencion
    {
        /// <summary>
        /// This is null if the field cannot be found, and Tame then does nothing.
        /// </summary>
        private static readonly FieldInfo Tameness =
            AccessTools.Field(typeof(Tameable), "m_tameness");

        // Sube la doma de la criatura; solo el dueño de la instancia la cambia.
        public static void Tame(Character target, float amount)
        {
            if (target == null || target.IsTamed())
            {
                return;
            }
            var tameable = target.GetComponent<Tameable>();
            if (tameable == null || Tameness == null)
            {
                return;
            }
            var nview = target.GetComponent<ZNetView>();
            // Creatures with no ZNetView are still changed.
            if (nview != null && !nview.IsOwner())
            {
                return;
            }
            if (!(Tameness.GetValue(tameable) is float actual))
            {
                return;
            }
            // The result stays within 0..1: 0.9 plus 0.2 gives 1. A negative amount lowers
            // tameness.
            Tameness.SetValue(tameable, Mathf.Clamp01(actual + amount));
        }
    }
}
