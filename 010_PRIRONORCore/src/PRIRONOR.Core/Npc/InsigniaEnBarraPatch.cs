using System.Collections;
using System.Reflection;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using HarmonyLib;

namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// Runs after the game has drawn or refreshed an enemy bar, and adds the companion's insignia
    /// to the left of its name.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
    internal static class InsigniaEnBarraPatch
    {
        /// <summary>
        /// The icon is found by this child name, so the same name must be kept to stop a second
        /// icon being added.
        /// </summary>
        private const string Nombre = "MT_Insignia";

        private static readonly AccessTools.FieldRef<EnemyHud, IDictionary> Huds =
            AccessTools.FieldRefAccess<EnemyHud, IDictionary>("m_huds");

        /// <summary>
        /// Cached from the runtime type of the first hud seen and reused for every later hud.
        /// </summary>
        private static FieldInfo _texto;

        private static void Postfix(EnemyHud __instance, Character c)
        {
            // Characters without an insignia keep the game's bar untouched.
            var sprite = InsigniaNpc.De(c);
            if (sprite == null)
            {
                return;
            }

            // Saca la hud del compañero del diccionario interno para editar a la vez lo que el juego acaba de pintar y lo que seguirá actualizando.
            var huds = Huds(__instance);
            var hud = huds != null && huds.Contains(c) ? huds[c] : null;
            if (hud == null)
            {
                return;
            }

            _texto = _texto ?? AccessTools.Field(hud.GetType(), "m_name");
            // ShowHud runs again for bars that already exist, so an existing child with this name
            // means the icon is already there.
            if (!(_texto?.GetValue(hud) is TextMeshProUGUI textoNombre) || textoNombre.transform.Find(Nombre) != null)
            {
                return;
            }

            var icono = new GameObject(Nombre, typeof(RectTransform), typeof(Image));
            icono.transform.SetParent(textoNombre.transform, false);
            var image = icono.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            // Stops the icon from taking pointer events meant for the HUD behind it.
            image.raycastTarget = false;

            // At least 18 units, and 1.5 times the font size: a font size of 16 gives 24.
            var lado = Mathf.Max(18f, textoNombre.fontSize * 1.5f);
            var rect = (RectTransform)icono.transform;
            rect.sizeDelta = new Vector2(lado, lado);

            // El nombre se centra solo conforme crece; el icono se queda pegado a su borde izquierdo por medio ancho del texto.
            var ancho = textoNombre.GetPreferredValues(textoNombre.text).x;
            // With a text 100 wide and a side of 24, x = -(50 + 14.4) = -64.4 from the text's
            // centre.
            rect.anchoredPosition = new Vector2(-(ancho * 0.5f + lado * 0.6f), 0f);
        }
    }
}
