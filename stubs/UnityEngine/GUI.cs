// Stand-in for Unity's immediate-mode GUI: controls record what they show into Pantalla and answer the host's clicks.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class GUI
    {
        private struct Capa
        {
            internal Vector2 m_desplazamiento; // origin of the group in unclipped GUI space
            internal Rect m_recorte;           // visible area in unclipped GUI space
            internal int m_vista;              // a scroll view's number in this OnGUI call (0: a group)
            internal Rect m_posicion, m_contenido;
            internal Vector2 m_scroll;
        }

        // A scroll view's new position from the wheel, taken by its next BeginScrollView (Unity's ScrollViewState.apply).
        private static readonly Dictionary<KeyValuePair<MonoBehaviour, int>, Vector2> s_scrollsPendientes = new Dictionary<KeyValuePair<MonoBehaviour, int>, Vector2>();
        private static int s_vistas;

        private static readonly List<Capa> s_capas = new List<Capa>();
        private static Color s_color = Color.white;
        private static Matrix4x4 s_matrix = Matrix4x4.identity;
        private static GUISkin s_skin;
        private static GUISkin s_skinPorDefecto;
        private static bool s_enabled = true;
        private static string s_siguienteNombre;
        private static string s_foco;

        public static Color color
        {
            get { return s_color; }
            set { s_color = value; }
        }

        public static int depth
        {
            get { return Pantalla.s_actual != null ? Pantalla.s_actual.m_profundidadGui : 0; }
            set { if (Pantalla.s_actual != null) Pantalla.s_actual.m_profundidadGui = value; }
        }

        public static GUISkin skin
        {
            get
            {
                if (s_skin != null) return s_skin;
                if (s_skinPorDefecto == null) s_skinPorDefecto = ScriptableObject.CreateInstance<GUISkin>();
                return s_skinPorDefecto;
            }
            set { s_skin = value; }
        }

        public static Matrix4x4 matrix
        {
            get { return s_matrix; }
            set { s_matrix = value; }
        }

        public static bool enabled
        {
            get { return s_enabled; }
            set { s_enabled = value; }
        }

        // ---- state of one OnGUI call ----

        internal static void Reiniciar()
        {
            s_color = Color.white;
            s_matrix = Matrix4x4.identity;
            s_skin = null;
            s_enabled = true;
            s_capas.Clear();
            s_siguienteNombre = null;
            s_vistas = 0;
        }

        private static Vector2 Desplazamiento { get { return s_capas.Count == 0 ? Vector2.zero : s_capas[s_capas.Count - 1].m_desplazamiento; } }

        private static Rect Recorte { get { return s_capas.Count == 0 ? new Rect(-1e6f, -1e6f, 2e6f, 2e6f) : s_capas[s_capas.Count - 1].m_recorte; } }

        internal static Vector2 PantallaALocal(Vector2 p)
        {
            Vector3 q = s_matrix.inverse.MultiplyPoint3x4(new Vector3(p.x, p.y, 0f));
            return new Vector2(q.x, q.y) - Desplazamiento;
        }

        internal static Vector2 LocalAPantalla(Vector2 p)
        {
            Vector2 a = p + Desplazamiento;
            Vector3 q = s_matrix.MultiplyPoint3x4(new Vector3(a.x, a.y, 0f));
            return new Vector2(q.x, q.y);
        }

        private static Rect APantalla(Rect r)
        {
            Vector2 a = LocalAPantalla(new Vector2(r.xMin, r.yMin));
            Vector2 b = LocalAPantalla(new Vector2(r.xMax, r.yMax));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        private static bool Visible(Rect r)
        {
            var abs = new Rect(r.x + Desplazamiento.x, r.y + Desplazamiento.y, r.width, r.height);
            if (!Solapa(abs, Recorte)) return false;
            return Solapa(APantalla(r), new Rect(0f, 0f, Screen.width, Screen.height));
        }

        private static bool Solapa(Rect a, Rect b)
        {
            return a.xMax >= b.xMin && a.xMin <= b.xMax && a.yMax >= b.yMin && a.yMin <= b.yMax;
        }

        private static void Anotar(string tipo, string texto, Rect r, string valor = null)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || !Visible(r)) return;
            // Where it shows: the part inside the group or scroll view.
            Rect visto = Interseccion(new Rect(r.position + Desplazamiento, r.size), Recorte);
            Pantalla.Anotar(tipo, texto ?? "", APantalla(new Rect(visto.position - Desplazamiento, visto.size)), valor, s_enabled);
        }

        // A clickable control: records itself on Repaint; on the host's click it takes the mouse down and answers true on mouse up.
        private static bool Pulsable(string tipo, string texto, Rect r, string valor = null)
        {
            Event ev = Event.current;
            if (ev == null) return false;
            switch (ev.type)
            {
                case EventType.Repaint:
                    Anotar(tipo, texto, r, valor);
                    return false;
                case EventType.MouseDown:
                    if (Alcanza(texto, r, ev))
                    {
                        ev.Use();
                        return false;
                    }
                    return false;
                // Unlike Unity, which needs the mouse to have gone down on this same control
                // first, any mouse up over it counts as a click here.
                case EventType.MouseUp:
                    if (Alcanza(texto, r, ev))
                    {
                        ev.Use();
                        Pantalla.ClicHecho();
                        return true;
                    }
                    return false;
            }
            return false;
        }

        // The click reaches a control only where it shows: inside its group or scroll view, under the mouse there.
        private static bool Alcanza(string texto, Rect r, Event ev)
        {
            return s_enabled && Visible(r) && Pantalla.Apunta(texto, r, ev, Recorte.Contains(ev.mousePosition + Desplazamiento));
        }

        private static string Texto(GUIContent c) { return c != null ? c.text ?? "" : ""; }

        // ---- controls ----

        public static void Label(Rect position, string text) { Anotar("Label", text, position); }
        /// <summary>
        /// The style argument of each overload below is ignored and nothing is drawn; only the
        /// kind, text and visible rectangle are recorded on Repaint, while Unity lays out and draws
        /// the content with the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { Anotar("Label", text, position); }
        public static void Label(Rect position, GUIContent content) { Anotar("Label", Texto(content), position); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Anotar("Label", Texto(content), position); }

        public static void Box(Rect position, string text) { Anotar("Box", text, position); }
        public static void Box(Rect position, string text, GUIStyle style) { Anotar("Box", text, position); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Anotar("Box", Texto(content), position); }

        public static bool Button(Rect position, string text) { return Pulsable("Button", text ?? "", position); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Pulsable("Button", text ?? "", position); }
        public static bool Button(Rect position, GUIContent content) { return Pulsable("Button", Texto(content), position); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return Pulsable("Button", Texto(content), position); }

        public static bool Toggle(Rect position, bool value, string text) { return Toggle(position, value, text, skin.button); }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            return Pulsable("Toggle", text ?? "", position, value ? "x" : " ") ? !value : value;
        }

        public static string TextField(Rect position, string text) { return TextField(position, text, -1, skin.textField); }
        public static string TextField(Rect position, string text, int maxLength) { return TextField(position, text, maxLength, skin.textField); }
        public static string TextField(Rect position, string text, GUIStyle style) { return TextField(position, text, -1, style); }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            string nombre = s_siguienteNombre;
            s_siguienteNombre = null;
            text = text ?? "";
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            Event ev = Event.current;
            if (ev != null && ev.type == EventType.MouseDown && Alcanza(text, position, ev))
            {
                s_foco = nombre ?? "";
                GUIUtility.keyboardControl = 1 + (s_foco.GetHashCode() & 0x3fffffff);
                Pantalla.s_campoTocado = true;
                ev.Use();
            }
            // The focused field takes the keys typed (digits, letters, space; Backspace deletes the last one).
            if (ev != null && ev.type == EventType.KeyDown && s_enabled && s_foco != null && s_foco == (nombre ?? ""))
            {
                // Unlike Unity, which inserts the typed character at the caret, this appends only
                // digits, space and lowercase a to z at the end, taken from the key code, so
                // Shift, punctuation and caret moves have no effect.
                KeyCode k = ev.keyCode;
                char c = k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9 ? (char)('0' + (k - KeyCode.Alpha0))
                    : k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9 ? (char)('0' + (k - KeyCode.Keypad0))
                    : k >= KeyCode.A && k <= KeyCode.Z ? (char)('a' + (k - KeyCode.A))
                    : k == KeyCode.Space ? ' ' : '\0';
                if (k == KeyCode.Backspace && text.Length > 0) { text = text.Substring(0, text.Length - 1); ev.Use(); }
                else if (c != '\0' && (maxLength < 0 || text.Length < maxLength)) { text += c; ev.Use(); }
            }
            Anotar("TextField", text, position);
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            // Unlike Unity, the value never changes here: the slider answers no mouse events and
            // is only recorded, with at most two decimals.
            Anotar("Slider", value.ToString("0.##", CultureInfo.InvariantCulture), position);
            return value;
        }

        /// <summary>
        /// These draw nothing and record nothing, unlike Unity, which paints the texture in the
        /// rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        // ---- groups ----

        public static void BeginGroup(Rect position)
        {
            Vector2 d = Desplazamiento + position.position;
            s_capas.Add(new Capa { m_desplazamiento = d, m_recorte = Interseccion(new Rect(d, position.size), Recorte) });
        }

        public static void EndGroup()
        {
            // An EndGroup with no open group is silently ignored here, where Unity reports a GUI
            // clip mismatch error.
            if (s_capas.Count > 0) s_capas.RemoveAt(s_capas.Count - 1);
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            var clave = new KeyValuePair<MonoBehaviour, int>(Pantalla.s_actual, ++s_vistas);
            if (s_scrollsPendientes.TryGetValue(clave, out Vector2 nuevo))
            {
                scrollPosition = nuevo;
                s_scrollsPendientes.Remove(clave);
            }
            Vector2 origen = Desplazamiento + position.position;
            var recorte = Interseccion(new Rect(origen, position.size), Recorte);
            s_capas.Add(new Capa { m_desplazamiento = origen - scrollPosition - viewRect.position, m_recorte = recorte,
                m_vista = s_vistas, m_posicion = position, m_contenido = viewRect, m_scroll = scrollPosition });
            return scrollPosition;
        }

        // The wheel over the view scrolls it 20 px a notch within its contents, as Unity does; the caller gets it from the next BeginScrollView.
        public static void EndScrollView()
        {
            // Unlike Unity, the view draws no scrollbars and takes no drags; only the wheel moves
            // it.
            if (s_capas.Count == 0) return;
            Capa c = s_capas[s_capas.Count - 1];
            EndGroup();
            Event ev = Event.current;
            if (c.m_vista == 0 || ev == null || ev.type != EventType.ScrollWheel || !c.m_posicion.Contains(ev.mousePosition)) return;
            Vector2 s = c.m_scroll + ev.delta * 20f;
            s.x = Mathf.Clamp(s.x, 0f, Mathf.Max(0f, c.m_contenido.width - c.m_posicion.width));
            s.y = Mathf.Clamp(s.y, 0f, Mathf.Max(0f, c.m_contenido.height - c.m_posicion.height));
            s_scrollsPendientes[new KeyValuePair<MonoBehaviour, int>(Pantalla.s_actual, c.m_vista)] = s;
            ev.Use();
        }

        private static Rect Interseccion(Rect a, Rect b)
        {
            float x0 = Mathf.Max(a.xMin, b.xMin), y0 = Mathf.Max(a.yMin, b.yMin);
            float x1 = Mathf.Min(a.xMax, b.xMax), y1 = Mathf.Min(a.yMax, b.yMax);
            return Rect.MinMaxRect(x0, y0, Mathf.Max(x0, x1), Mathf.Max(y0, y1));
        }

        // ---- focus ----

        public static void SetNextControlName(string name) { s_siguienteNombre = name; }

        public static string GetNameOfFocusedControl() { return s_foco ?? ""; }

        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name)) QuitarFoco();
            else
            {
                s_foco = name;
                GUIUtility.keyboardControl = 1 + (name.GetHashCode() & 0x3fffffff);
            }
        }

        internal static void QuitarFoco()
        {
            s_foco = null;
            GUIUtility.keyboardControl = 0;
        }
    }
}
