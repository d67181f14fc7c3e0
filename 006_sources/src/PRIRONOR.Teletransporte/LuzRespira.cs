using UnityEngine;

namespace PRIRONOR.Teletransporte
{
    /// <summary>
    /// La luz del círculo respira: su intensidad sube y baja despacio alrededor de la
    /// que tenía al ponerse.
    /// </summary>
    public class LuzRespira : MonoBehaviour
    {
        public float Periodo = 3.5f;
        public float Amplitud = 0.3f;

        private Light _luz;
        private float _base;
        private float _fase;

        private void Awake()
        {
            _luz = GetComponent<Light>();
            _base = _luz != null ? _luz.intensity : 0f;
            // Cada círculo respira a su ritmo, no todos a la vez.
            _fase = Mathf.Abs(transform.position.x * 0.37f + transform.position.z * 0.61f) % Periodo;
        }

        private void Update()
        {
            if (_luz == null)
            {
                return;
            }
            _luz.intensity = Intensidad(_base, Amplitud, Periodo, Time.time + _fase);
        }

        /// <summary>La intensidad en el instante t: base × (1 ± amplitud), con un ciclo por periodo.</summary>
        public static float Intensidad(float baseLuz, float amplitud, float periodo, float t)
        {
            if (periodo <= 0f)
            {
                return baseLuz;
            }
            return baseLuz * (1f + amplitud * Mathf.Sin(t * 2f * Mathf.PI / periodo));
        }
    }
}
