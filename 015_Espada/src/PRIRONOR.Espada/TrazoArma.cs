using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Espada
{
    // La técnica se ve en el rastro del arma: se tiñe el MeleeWeaponTrail del jugador, más
    // largo y ancho, y al acabar vuelve a su color, tamaño y vida.
    public static class TrazoArma
    {
        // Tiñe por un momento los rastros de arma del jugador con el color de la técnica.
        public static void Realzar(Player p, Color c, int rango)
        {
            if (p == null)
                return;
            _buf.Clear();
            p.GetComponentsInChildren(false, _buf);
            foreach (MeleeWeaponTrail t in _buf)
            {
                // Add fails for a trail already being highlighted. Without this, a second
                // coroutine would capture the tinted values as the originals and leave the trail
                // tinted.
                if (t != null && _realzadas.Add(t))
                    p.StartCoroutine(Realce(t, c, rango));
            }
        }

        private static IEnumerator Realce(MeleeWeaponTrail t, Color c, int rango)
        {
            // Originals are captured before any change so the finally block can put them back.
            Color[] colores = Colores(t);
            float[] tamanos = Tamanos(t);
            float vida = Vida(t);
            try
            {
                // The head of the gradient is the color 75% toward white. Alpha fades 1, 0.95,
                // 0.55, 0 toward the tail.
                Color hueso = Color.Lerp(c, Color.white, 0.75f);
                Colores(t) = new[]
                {
                    new Color(hueso.r, hueso.g, hueso.b, 1f),
                    new Color(c.r, c.g, c.b, 0.95f),
                    new Color(c.r, c.g, c.b, 0.55f),
                    new Color(c.r, c.g, c.b, 0f)
                };
                // Con el rango, el rastro es más ancho y vive más.
                float k = 1.6f + 0.12f * rango;
                // A null or empty sizes array is left as is, and the same reference is restored.
                if (tamanos != null && tamanos.Length > 0)
                {
                    float[] grande = new float[tamanos.Length];
                    for (int i = 0; i < grande.Length; i++)
                        grande[i] = tamanos[i] * k;
                    Tamanos(t) = grande;
                }
                // The 0.1 floor keeps a zero lifetime visible: 0.1 * 2.3 = 0.23 s at rank 5.
                Vida(t) = Mathf.Max(vida, 0.1f) * (1.8f + 0.1f * rango);

                yield return new WaitForSeconds(0.45f);
            }
            finally
            {
                // The trail is removed from the set even if it was destroyed during the wait, so
                // the set does not keep dead entries.
                _realzadas.Remove(t);
                if (t != null)
                {
                    Colores(t) = colores;
                    Tamanos(t) = tamanos;
                    Vida(t) = vida;
                }
            }
        }

        /// <summary>
        /// These private fields of MeleeWeaponTrail are reached by name through Harmony field
        /// references.
        /// </summary>
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Color[]> Colores =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, Color[]>("_colors");
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, float[]> Tamanos =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, float[]>("_sizes");
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, float> Vida =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, float>("_lifeTime");
        private static readonly List<MeleeWeaponTrail> _buf = new List<MeleeWeaponTrail>();
        private static readonly HashSet<MeleeWeaponTrail> _realzadas = new HashSet<MeleeWeaponTrail>();
    }
}
