// The host's hands on keyboard and mouse buttons (our own, no Unity API): feeds Input and the IMGUI key/mouse events.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Teclado
    {
        private static readonly HashSet<KeyCode> s_mantenidas = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_bajadas = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_subidas = new HashSet<KeyCode>();
        private static readonly List<KeyValuePair<KeyCode, bool>> s_pendientes = new List<KeyValuePair<KeyCode, bool>>();
        private static readonly HashSet<KeyCode> s_pulsadas = new HashSet<KeyCode>();
        internal static readonly List<KeyValuePair<KeyCode, bool>> s_cambios = new List<KeyValuePair<KeyCode, bool>>();

        /// <summary>Presses the key the next frame and releases it the frame after.</summary>
        public static void Pulsar(KeyCode tecla)
        {
            s_pendientes.Add(new KeyValuePair<KeyCode, bool>(tecla, true));
            s_pulsadas.Add(tecla);
        }

        /// <summary>Presses the key the next frame and keeps it down.</summary>
        public static void Mantener(KeyCode tecla)
        {
            s_pendientes.Add(new KeyValuePair<KeyCode, bool>(tecla, true));
            s_pulsadas.Remove(tecla);
        }

        /// <summary>Releases the key the next frame.</summary>
        public static void Soltar(KeyCode tecla)
        {
            s_pendientes.Add(new KeyValuePair<KeyCode, bool>(tecla, false));
            s_pulsadas.Remove(tecla);
        }

        internal static bool Abajo(KeyCode k) { return s_mantenidas.Contains(k); }
        internal static bool Bajada(KeyCode k) { return s_bajadas.Contains(k); }
        internal static bool Subida(KeyCode k) { return s_subidas.Contains(k); }

        internal static void InicioFotograma()
        {
            s_bajadas.Clear();
            s_subidas.Clear();
            s_cambios.Clear();
            foreach (var p in s_pendientes)
            {
                if (p.Value && s_mantenidas.Add(p.Key)) s_bajadas.Add(p.Key);
                else if (!p.Value && s_mantenidas.Remove(p.Key)) s_subidas.Add(p.Key);
                else continue;
                s_cambios.Add(p);
            }
            s_pendientes.Clear();
        }

        internal static void FinFotograma()
        {
            foreach (KeyCode k in s_pulsadas) s_pendientes.Add(new KeyValuePair<KeyCode, bool>(k, false));
            s_pulsadas.Clear();
        }

        private static float s_rueda;
        private static int s_ruedaFotograma = -1;

        /// <summary>Turns the mouse wheel that many notches during the next frame (positive: away from the player, up).</summary>
        public static void Girar(float muescas)
        {
            s_rueda = muescas;
            s_ruedaFotograma = Time.frameCount + 1;
        }

        internal static float Rueda() { return Time.frameCount == s_ruedaFotograma ? s_rueda : 0f; }
    }
}
