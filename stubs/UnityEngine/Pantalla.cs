// The screen as the host sees it (our own, no Unity API): runs the OnGUI passes, keeps what they drew, takes the host's clicks;
// then the canvases (PantallaUgui), and the lights that reach the main camera in its view.
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class Pantalla
    {
        private sealed class Elemento
        {
            internal string m_tipo;
            internal string m_texto;
            internal Rect m_rect;      // on screen
            internal string m_linea;
        }

        private static readonly Regex s_etiquetas = new Regex("<[^<>]*>");
        private static List<Elemento> s_anteriores = new List<Elemento>();
        private static List<Elemento> s_nuevos = new List<Elemento>();
        private static string s_pedido;
        private static string s_clic;       // the click being handled this frame
        private static bool s_porTexto;     // the click names a button/toggle/field (else: whatever is under the mouse)
        internal static Vector2 s_raton = new Vector2(Screen.width / 2f, Screen.height / 2f);
        internal static MonoBehaviour s_actual;
        internal static bool s_campoTocado;  // a mouse down landed on a text field (else it takes the keyboard focus away)

        /// <summary>What OnGUI drew last frame, one line per label, button, box, field, toggle or slider (then the canvases),
        /// and the lights the camera sees now (found only when asked: a search of the whole scene).</summary>
        public static List<string> Lineas { get { var lineas = new List<string>(s_lineas); Luces(lineas); return lineas; } }
        private static List<string> s_lineas = new List<string>();

        /// <summary>Next frame, clicks the control showing this text: the mouse goes to it, then is pressed and released.</summary>
        public static void Clic(string texto) { s_pedido = texto; }

        internal static void Dibujar(List<MonoBehaviour> scripts)
        {
            s_nuevos = new List<Elemento>();
            var eventos = new List<Event>();
            // A text no IMGUI control showed may be on a UI canvas button.
            if (s_pedido != null && Buscar(s_pedido) == null && PantallaUgui.Pulsar(s_pedido))
                s_pedido = null;
            if (s_pedido != null)
            {
                s_clic = s_pedido;
                s_pedido = null;
                Elemento e = Buscar(s_clic);
                s_porTexto = e == null || e.m_tipo != "Label" && e.m_tipo != "Box";
                if (e != null) s_raton = e.m_rect.center;
                eventos.Add(new Event(EventType.MouseDown) { button = 0 });
                eventos.Add(new Event(EventType.MouseUp) { button = 0 });
            }
            // The mouse moved with a button held: a drag, as Unity sends it.
            if (s_raton != s_ratonDibujado)
                for (KeyCode b = KeyCode.Mouse0; b <= KeyCode.Mouse6; b++)
                    if (Teclado.Abajo(b) && !Teclado.Bajada(b))
                    {
                        eventos.Add(new Event(EventType.MouseDrag) { button = b - KeyCode.Mouse0, delta = s_raton - s_ratonDibujado });
                        break;
                    }
            foreach (var c in Teclado.s_cambios)
            {
                if (c.Key >= KeyCode.Mouse0 && c.Key <= KeyCode.Mouse6)
                    eventos.Add(new Event(c.Value ? EventType.MouseDown : EventType.MouseUp) { button = c.Key - KeyCode.Mouse0 });
                else
                    eventos.Add(new Event(c.Value ? EventType.KeyDown : EventType.KeyUp) { keyCode = c.Key });
            }
            // The wheel turned this frame: IMGUI's scroll event (delta.y: notches down, as Unity counts them).
            if (Teclado.Rueda() != 0f) eventos.Add(new Event(EventType.ScrollWheel) { delta = new Vector2(0f, -Teclado.Rueda()) });
            eventos.Add(new Event(EventType.Repaint));

            // Repaint from the back (higher GUI.depth) to the front; input from the front.
            var atras = new List<MonoBehaviour>(scripts);
            OrdenEstable(atras, (a, b) => b.m_profundidadGui.CompareTo(a.m_profundidadGui));
            var delante = new List<MonoBehaviour>(atras);
            delante.Reverse();
            OrdenEstable(delante, (a, b) => a.m_profundidadGui.CompareTo(b.m_profundidadGui));

            foreach (Event ev in eventos)
            {
                s_campoTocado = false;
                foreach (MonoBehaviour mb in ev.type == EventType.Repaint ? atras : delante)
                {
                    if (mb.m_destruido || !mb.isActiveAndEnabled) continue;
                    if (mb.useGUILayout) Pasar(mb, new Event(EventType.Layout));
                    Pasar(mb, ev);
                    if (ev.type == EventType.Used) break;
                }
                if (ev.rawType == EventType.MouseDown && !s_campoTocado) GUI.QuitarFoco();
            }
            s_clic = null;
            s_ratonDibujado = s_raton;

            s_anteriores = s_nuevos;
            var lineas = new List<string>();
            foreach (Elemento e in s_nuevos) lineas.Add(e.m_linea);
            PantallaUgui.Anotar(lineas);
            s_lineas = lineas;
        }

        // One line per enabled light in view of the main camera and within its range of it, with its intensity.
        private static void Luces(List<string> lineas)
        {
            Camera camara = Camera.main;
            if (camara == null) return;
            foreach (Light luz in Object.FindObjectsOfType<Light>())
            {
                if (!luz.isActiveAndEnabled || luz.intensity <= 0f) continue;
                Vector3 v = camara.WorldToViewportPoint(luz.transform.position);
                if (v.z <= 0f || v.x < 0f || v.x > 1f || v.y < 0f || v.y > 1f) continue;
                if (Vector3.Distance(camara.transform.position, luz.transform.position) > luz.range) continue;
                Transform t = luz.transform;
                lineas.Add("Light " + (t.parent != null ? t.parent.name + "/" : "") + t.name + " [" + luz.intensity.ToString("0.00", CultureInfo.InvariantCulture) + "]");
            }
        }

        private static void OrdenEstable(List<MonoBehaviour> lista, System.Comparison<MonoBehaviour> comparar)
        {
            var indices = new Dictionary<MonoBehaviour, int>();
            for (int i = 0; i < lista.Count; i++) indices[lista[i]] = i;
            lista.Sort((a, b) =>
            {
                int r = comparar(a, b);
                return r != 0 ? r : indices[a].CompareTo(indices[b]);
            });
        }

        private static void Pasar(MonoBehaviour mb, Event ev)
        {
            Event.current = ev;
            s_actual = mb;
            GUI.Reiniciar();
            try
            {
                Bucle.Llamar(mb, "OnGUI");
            }
            finally
            {
                Event.current = null;
                s_actual = null;
            }
        }

        private static string Limpio(string texto)
        {
            return s_etiquetas.Replace(texto ?? "", "").Replace("\r", "").Replace("\n", " / ").Trim();
        }

        private static bool Coincide(string texto, string objetivo)
        {
            return texto == objetivo || Limpio(texto) == Limpio(objetivo);
        }

        private static Elemento Buscar(string texto)
        {
            // "TEXT#N": the N-th control showing TEXT (two buttons with one label, e.g. a tab and a button).
            Match n = Regex.Match(texto, "^(.*)#([0-9]+)$");
            if (n.Success && BuscarTodos(texto).Count == 0)
            {
                List<Elemento> todos = BuscarTodos(n.Groups[1].Value);
                int i = int.Parse(n.Groups[2].Value) - 1;
                return i >= 0 && i < todos.Count ? todos[i] : null;
            }
            Elemento otro = null;
            foreach (Elemento e in s_anteriores)
            {
                if (!Coincide(e.m_texto, texto)) continue;
                if (e.m_tipo != "Label" && e.m_tipo != "Box") return e;
                if (otro == null) otro = e;
            }
            return otro;
        }

        private static List<Elemento> BuscarTodos(string texto)
        {
            List<Elemento> todos = new List<Elemento>();
            foreach (Elemento e in s_anteriores)
                if (Coincide(e.m_texto, texto)) todos.Add(e);
            return todos;
        }

        internal static void Anotar(string tipo, string texto, Rect rect, string valor, bool habilitado)
        {
            string limpio = Limpio(texto);
            if (limpio.Length == 0 && valor == null) return;
            // A shadow drawn under the same text is one thing on screen.
            if (s_nuevos.Count > 0)
            {
                Elemento u = s_nuevos[s_nuevos.Count - 1];
                if (u.m_tipo == tipo && u.m_texto == texto && (u.m_rect.center - rect.center).magnitude <= 4f) return;
            }
            string linea = tipo + (habilitado ? "" : " (disabled)") + (valor != null ? " [" + valor + "]" : "") + ": " + limpio;
            s_nuevos.Add(new Elemento { m_tipo = tipo, m_texto = texto, m_rect = rect, m_linea = linea });
        }

        /// <summary>Is the control with this text (or, for a click on a label, under the mouse) the one being clicked?</summary>
        internal static bool Apunta(string texto, Rect local, Event ev, bool ratonDentro)
        {
            if (s_clic == null) return false;
            if (s_porTexto) return Coincide(texto, s_clic);
            return ratonDentro && local.Contains(ev.mousePosition);
        }

        internal static void ClicHecho() { s_clic = null; }

        private static Vector2 s_ratonDibujado = s_raton;   // where the mouse was at the last OnGUI pass

        /// <summary>Moves the mouse to a point on screen (pixels from the top-left, as IMGUI counts them).</summary>
        public static void MoverRaton(Vector2 punto) { s_raton = punto; }

        /// <summary>Moves the mouse to the centre of the control showing this text ("TEXT#N" as for Clic); false when none shows it.</summary>
        public static bool MoverRatonA(string texto)
        {
            Elemento e = Buscar(texto);
            if (e == null) return false;
            s_raton = e.m_rect.center;
            return true;
        }
    }
}
