using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    // Comprueba si hay algo sólido entre un punto (o los ojos de un personaje) y el centro del objetivo.
    public static class LineaVision
    {
        /// <summary>
        /// Zero means not yet computed; it is filled on first use, once the layer names can be
        /// looked up.
        /// </summary>
        private static int _mascara;

        public static bool Libre(Character yo, Character objetivo)
        {
            return yo != null && objetivo != null && Libre(yo.GetEyePoint(), objetivo);
        }

        public static bool Libre(Vector3 desde, Character objetivo)
        {
            if (objetivo == null)
            {
                return false;
            }

            if (_mascara == 0)
            {
                _mascara = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            var hacia = objetivo.GetCenterPoint() - desde;
            var dist = hacia.magnitude;
            // Closer than half a metre the view counts as clear without a raycast.
            if (dist < 0.5f)
            {
                return true;
            }

            // Sin margen al final, el propio collider del objetivo lo taparía a sí mismo.
            return !Physics.Raycast(desde, hacia / dist, dist - 0.6f, _mascara, QueryTriggerInteraction.Ignore);
        }
    }
}
