using System;
using UnityEngine;

namespace PRIRONOR.Teletransporte
{
    /// <summary>
    /// El paso por el vacío del jugador local al viajar por un círculo: la pantalla se funde
    /// en el fondo (entrada), a mitad se da el salto, el vacío sigue mientras el juego lleva al
    /// jugador al destino (viaje) y luego se aclara (salida). El dibujo lo hace un
    /// <see cref="IFondoVacio"/>; sin otro, uno oscuro con el color de las runas.
    /// </summary>
    public class VacioTeleport : MonoBehaviour
    {
        public enum Fase { Nada, Entrada, Viaje, Salida }

        /// <summary>Tope del viaje: pasado este tiempo el vacío se aclara aunque el juego no haya terminado.</summary>
        public const float ViajeMaximo = 12f;

        private static VacioTeleport _instancia;

        /// <summary>El fondo que se dibuja; null = el de serie.</summary>
        public static IFondoVacio Fondo;

        private static readonly IFondoVacio FondoDeSerie = new FondoOscuro();

        private Action _salto;
        private Fase _fase = Fase.Nada;
        private float _t;
        private float _tViaje;

        public static bool Viajando => _instancia != null && _instancia._fase != Fase.Nada;

        public static Fase FaseActual => _instancia != null ? _instancia._fase : Fase.Nada;

        private static IFondoVacio Actual => Fondo ?? FondoDeSerie;

        /// <summary>
        /// Pasa por el vacío y da el salto en el punto más oscuro. Sin el componente
        /// (o con otro viaje en curso) no hay efecto: sin componente, salta en el acto.
        /// </summary>
        public static void Viajar(Action salto)
        {
            if (salto == null)
            {
                return;
            }
            if (_instancia == null || !_instancia.isActiveAndEnabled)
            {
                salto();
                return;
            }
            if (_instancia._fase != Fase.Nada)
            {
                return;
            }
            _instancia._salto = salto;
            _instancia._fase = Fase.Entrada;
            _instancia._t = 0f;
            _instancia._tViaje = 0f;
        }

        private void Awake()
        {
            _instancia = this;
        }

        private void OnDestroy()
        {
            if (_instancia == this)
            {
                _instancia = null;
            }
        }

        private void Update()
        {
            if (_fase == Fase.Nada)
            {
                return;
            }
            float dt = Time.deltaTime;
            _t += dt;
            _tViaje += dt;
            IFondoVacio fondo = Actual;
            switch (_fase)
            {
                case Fase.Entrada:
                    if (_t >= fondo.DuracionEntrada)
                    {
                        Saltar();
                        _fase = Fase.Viaje;
                        _t = 0f;
                    }
                    break;
                case Fase.Viaje:
                    Player p = Player.m_localPlayer;
                    if (p == null || !p.IsTeleporting() || _t >= ViajeMaximo)
                    {
                        _fase = Fase.Salida;
                        _t = 0f;
                    }
                    break;
                case Fase.Salida:
                    if (_t >= fondo.DuracionSalida)
                    {
                        _fase = Fase.Nada;
                    }
                    break;
            }
        }

        private void Saltar()
        {
            Action salto = _salto;
            _salto = null;
            try
            {
                salto?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogError("[PRIRONOR.Teletransporte] El salto ha fallado: " + e);
            }
        }

        private void OnGUI()
        {
            if (_fase == Fase.Nada || Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            IFondoVacio fondo = Actual;
            Rect pantalla = new Rect(0f, 0f, Screen.width, Screen.height);
            int profundidad = GUI.depth;
            Color color = GUI.color;
            GUI.depth = -100;
            try
            {
                if (_fase == Fase.Salida)
                {
                    fondo.DibujarSalida(pantalla, _t, _tViaje);
                }
                else
                {
                    float zoom = _fase == Fase.Entrada ? Mathf.Clamp01(_t / Mathf.Max(0.01f, fondo.DuracionEntrada)) : 1f;
                    fondo.DibujarViaje(pantalla, zoom, _tViaje);
                }
                if (!fondo.TieneEfectosPropios)
                {
                    Destello(pantalla);
                }
            }
            finally
            {
                GUI.depth = profundidad;
                GUI.color = color;
            }
        }

        // Sin efectos propios del fondo: un velo del color de las runas que late mientras dura el viaje.
        private void Destello(Rect pantalla)
        {
            float alfa = _fase == Fase.Salida ? 0f : 0.12f + 0.08f * Mathf.Sin(_tViaje * 6f);
            if (alfa <= 0f)
            {
                return;
            }
            GUI.color = new Color(0.45f, 0.85f, 1f, alfa);
            GUI.DrawTexture(pantalla, Texture2D.whiteTexture);
        }

        /// <summary>El vacío de serie: negro azulado que cubre la pantalla y se retira al llegar.</summary>
        private sealed class FondoOscuro : IFondoVacio
        {
            private static readonly Color Vacio = new Color(0.02f, 0.03f, 0.06f, 1f);

            public float DuracionEntrada => 0.6f;
            public float DuracionSalida => 0.9f;
            public bool TieneEfectosPropios => false;

            public void DibujarViaje(Rect pantalla, float zoom, float tiempo)
            {
                Pintar(pantalla, Mathf.Clamp01(zoom));
            }

            public void DibujarSalida(Rect pantalla, float tiempoSalida, float tiempoViaje)
            {
                Pintar(pantalla, 1f - Mathf.Clamp01(tiempoSalida / DuracionSalida));
            }

            private static void Pintar(Rect pantalla, float alfa)
            {
                GUI.color = new Color(Vacio.r, Vacio.g, Vacio.b, alfa);
                GUI.DrawTexture(pantalla, Texture2D.whiteTexture);
            }
        }
    }
}
