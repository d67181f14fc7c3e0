// Stand-in for Unity's legacy Input: reads the keys and buttons Teclado holds, and the mouse position of Pantalla.
namespace UnityEngine
{
    /// <summary>
    /// Only these members are here; Unity's Input also has GetAxis and GetMouseButtonUp.
    /// </summary>
    public static class Input
    {
        public static bool GetKey(KeyCode key) { return Teclado.Abajo(key); }

        public static bool GetKeyDown(KeyCode key) { return Teclado.Bajada(key); }

        public static bool GetKeyUp(KeyCode key) { return Teclado.Subida(key); }

        public static bool GetMouseButton(int button) { return Teclado.Abajo(KeyCode.Mouse0 + button); }

        public static bool GetMouseButtonDown(int button) { return Teclado.Bajada(KeyCode.Mouse0 + button); }

        /// <summary>Pixels from the bottom-left corner, as Unity gives it.</summary>
        public static Vector3 mousePosition { get { return new Vector3(Pantalla.s_raton.x, Screen.height - Pantalla.s_raton.y, 0f); } }

        /// <summary>The wheel's turn this frame, in notches (y; positive: up), as Unity gives it.</summary>
        public static Vector2 mouseScrollDelta { get { return new Vector2(0f, Teclado.Rueda()); } }
    }
}
