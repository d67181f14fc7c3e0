// The UI canvases as the host sees them (our own, no Unity API): after the OnGUI passes, Pantalla adds one line per text,
// fill bar and named picture that an enabled root Canvas shows (active objects, visible colour, CanvasGroup alpha above 0);
// a world-space canvas's texts also show their colour and size.
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine
{
    internal static class PantallaUgui
    {
        private static readonly Regex s_etiquetas = new Regex("<[^<>]*>");
        private static readonly Regex s_color = new Regex("^\\s*<color=([^<>]+)>");

        internal static void Anotar(List<string> lineas)
        {
            Canvas.s_todos.RemoveAll(c => c.m_destruido);
            var raices = new List<Canvas>();
            foreach (Canvas c in Canvas.s_todos)
                if (c.m_gameObject != null && c.enabled && c.gameObject.activeInHierarchy && c.isRootCanvas) raices.Add(c);
            raices.Sort((a, b) => a.sortingOrder != b.sortingOrder ? a.sortingOrder.CompareTo(b.sortingOrder) : a.m_id.CompareTo(b.m_id));
            foreach (Canvas c in raices) Recorrer(c.transform, 1f, lineas, c.renderMode == RenderMode.WorldSpace);
        }

        // mundo: a world-space canvas, whose texts (in-world numbers and words) show their colour and size.
        private static void Recorrer(Transform t, float alfa, List<string> lineas, bool mundo)
        {
            GameObject go = t.gameObject;
            if (!go.activeSelf) return;
            Canvas anidado = go.GetComponent<Canvas>();
            if (anidado != null && !anidado.enabled) return;
            CanvasGroup grupo = go.GetComponent<CanvasGroup>();
            if (grupo != null && grupo.enabled) alfa *= grupo.alpha;
            if (alfa <= 0.001f) return;
            foreach (Component c in go.GetComponents<Component>())
            {
                if (!(c is Graphic g) || !g.enabled || g.color.a <= 0.001f) continue;
                string donde = (t.parent != null ? t.parent.name + "/" : "") + t.name;
                string aspecto = !mundo ? null : "#" + ColorUtility.ToHtmlStringRGB(g.color) + ", "
                    + (g is Text tx ? tx.fontSize : g is TMP_Text tm ? tm.fontSize : 0f).ToString("0.#", CultureInfo.InvariantCulture);
                if (g is Text texto) Texto(lineas, donde, texto.text, aspecto);
                else if (g is TMP_Text tmp) Texto(lineas, donde, tmp.text, aspecto);
                else if (g is Image img)
                {
                    // The picture's name: its sprite's, or the texture's it was cut from.
                    string dibujo = img.sprite == null ? null : !string.IsNullOrEmpty(img.sprite.name) ? img.sprite.name
                        : img.sprite.texture != null && !string.IsNullOrEmpty(img.sprite.texture.name) ? img.sprite.texture.name : null;
                    if (img.type == Image.Type.Filled)
                        lineas.Add("UI Bar " + donde + " [" + img.fillAmount.ToString("0.00", CultureInfo.InvariantCulture) + "]" + (dibujo != null ? ": " + dibujo : ""));
                    else if (dibujo != null)
                        lineas.Add("UI Image " + donde + ": " + dibujo);
                }
            }
            for (int i = 0; i < t.childCount; i++) Recorrer(t.GetChild(i), alfa, lineas, mundo);
        }

        private static void Texto(List<string> lineas, string donde, string texto, string aspecto)
        {
            string limpio = s_etiquetas.Replace(texto ?? "", "").Replace("\r", "").Replace("\n", " / ").Trim();
            // A text coloured by its markup shows the colour, as the screen does.
            Match color = s_color.Match(texto ?? "");
            if (color.Success) aspecto = color.Groups[1].Value;
            if (limpio.Length > 0) lineas.Add("UI Text " + donde + (aspecto != null ? " [" + aspecto + "]" : "") + ": " + limpio);
        }

        // A click on a canvas text (named as /screen prints it) lands on the Button it belongs to, as Unity's event
        // system passes a click up to the nearest handler; that button's onClick runs. False when no shown text is on one.
        internal static bool Pulsar(string texto)
        {
            Canvas.s_todos.RemoveAll(c => c.m_destruido);
            foreach (Canvas c in Canvas.s_todos)
            {
                if (c.m_gameObject == null || !c.enabled || !c.gameObject.activeInHierarchy || !c.isRootCanvas) continue;
                Button boton = Buscar(c.transform, texto, 1f);
                if (boton == null) continue;
                // Unity's Button ignores a click while it is not interactable; here onClick runs
                // for any active, enabled button, whatever its interactable state.
                boton.onClick.Invoke();
                return true;
            }
            return false;
        }

        private static Button Buscar(Transform t, string texto, float alfa)
        {
            GameObject go = t.gameObject;
            if (!go.activeSelf) return null;
            CanvasGroup grupo = go.GetComponent<CanvasGroup>();
            if (grupo != null && grupo.enabled) alfa *= grupo.alpha;
            if (alfa <= 0.001f) return null;
            foreach (Component c in go.GetComponents<Component>())
            {
                string visto = c is Text tx && tx.enabled ? tx.text : c is TMP_Text tmp && tmp.enabled ? tmp.text : null;
                if (visto == null || s_etiquetas.Replace(visto, "").Replace("\r", "").Replace("\n", " / ").Trim() != texto.Trim()) continue;
                for (Transform arriba = t; arriba != null; arriba = arriba.parent)
                {
                    Button b = arriba.GetComponent<Button>();
                    if (b != null && b.isActiveAndEnabled) return b;
                }
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Button b = Buscar(t.GetChild(i), texto, alfa);
                if (b != null) return b;
            }
            return null;
        }
    }
}
