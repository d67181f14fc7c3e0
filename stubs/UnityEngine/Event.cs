// Stand-in for Unity's Event: the IMGUI event being handled by OnGUI (layout, repaint, mouse, keys).
namespace UnityEngine
{
    public sealed class Event
    {
        private EventType m_tipo;
        private EventType m_tipoOriginal;

        internal Event(EventType tipo)
        {
            m_tipo = tipo;
            m_tipoOriginal = tipo;
        }

        public static Event current { get; set; }

        public EventType type
        {
            get { return m_tipo; }
            set { m_tipo = value; }
        }

        public EventType rawType { get { return m_tipoOriginal; } }

        /// <summary>The mouse in the current GUI space (inside groups and GUI.matrix), from Pantalla's mouse.</summary>
        public Vector2 mousePosition
        {
            get { return GUI.PantallaALocal(Pantalla.s_raton); }
            set { Pantalla.s_raton = GUI.LocalAPantalla(value); }
        }

        public Vector2 delta { get; set; }

        public int button { get; set; }

        /// <summary>Clicks in a row for a mouse event: a single click is 1.</summary>
        public int clickCount { get; set; } = 1;

        public KeyCode keyCode { get; set; }

        public bool shift { get { return Teclado.Abajo(KeyCode.LeftShift) || Teclado.Abajo(KeyCode.RightShift); } }

        public void Use()
        {
            // Repaint and Layout are left as they are without a message here; Unity logs an error
            // for these.
            if (m_tipo == EventType.Repaint || m_tipo == EventType.Layout) return;
            m_tipo = EventType.Used;
        }
    }
}
