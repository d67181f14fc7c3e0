using PRIRONOR.Core.Modelos;
using UnityEngine;

namespace PRIRONOR.Potencias.Components
{
    /// Modelo del portal de Puerta Dragón. La propia pieza lleva su autoapagado.
    public class PuertaVisual : MonoBehaviour
    {
        /// La escala de la pieza.
        private const float Escala = 0.55f;

        /// Grados por segundo que gira la pieza (ver Update).
        private const float GiroPorSegundo = 20f;

        private static PuertaVisual _instancia;
        /// <summary>
        /// Once the model fails to load it is never retried, and every later call falls back at
        /// once.
        /// </summary>
        private static bool _sinModelo;

        private float _hasta;

        /// Deja la pieza en su sitio; si no hay modelo devuelve false y quien llama
        /// cae a su destello.
        public static bool Mostrar(Vector3 pos, Quaternion rot, float segundos)
        {
            if (_sinModelo)
            {
                return false;
            }

            // Only one portal exists; a new call moves it and restarts its timer instead of
            // spawning another.
            if (_instancia == null)
            {
                var modelo = ModeloEmbebido.Crear(typeof(PuertaVisual).Assembly, "puerta_dragon");
                if (modelo == null)
                {
                    _sinModelo = true;
                    return false;
                }

                modelo.transform.localScale = Vector3.one * Escala;
                // Kept across scene loads so the cached _instancia stays valid.
                UnityEngine.Object.DontDestroyOnLoad(modelo);
                _instancia = modelo.AddComponent<PuertaVisual>();
            }

            _instancia.transform.SetPositionAndRotation(pos, rot * Quaternion.Euler(90f, 0f, 0f));
            _instancia._hasta = Time.time + segundos;
            _instancia.gameObject.SetActive(true);
            return true;
        }

        private void Update()
        {
            // Deactivating also stops Update, so the piece stays hidden until the next Mostrar.
            if (Time.time >= _hasta)
            {
                gameObject.SetActive(false);
                return;
            }

            transform.Rotate(0f, GiroPorSegundo * Time.deltaTime, 0f, Space.Self);
        }
    }
}
