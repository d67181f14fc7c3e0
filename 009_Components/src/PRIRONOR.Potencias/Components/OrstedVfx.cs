using PRIRONOR.Core;
using PRIRONOR.Potencias.Core;
using UnityEngine;

namespace PRIRONOR.Potencias.Components
{
    /// Efectos visuales de Orsted en red. Se registran en el arranque y cada cliente los reproduce.
    public static class OrstedVfx
    {
        /// Rojo de los Dragones. Translúcido.
        public static readonly Color Rojo = new Color(1.00f, 0.15f, 0.08f, 0.55f);

        /// Dorado.
        public static readonly Color Oro = new Color(1.00f, 0.80f, 0.25f, 0.60f);

        /// Azul.
        public static readonly Color Azul = new Color(0.35f, 0.65f, 1.00f, 0.55f);

        /// Color de la roca de una Bala Dragón.
        public static readonly Color Piedra = new Color(0.55f, 0.45f, 0.35f, 0.95f);

        public static void Registrar()
        {
            // Each name matches a public static method of this class; rename both together.
            foreach (var visual in new[] { "Circulo", "Linea", "Onda", "Bala", "Estela", "Puerta", "Recitar" })
            {
                RedVfx.Visual(typeof(OrstedVfx), visual);
            }
        }

        private static PotenciaPool Pool => PotenciaPool.Instance;

        /// Recitar: dos aros en el suelo bajo los pies y una onda dorada desde la mano,
        /// mientras dura el conjuro.
        public static void Recitar(Vector3 pies, Vector3 mano, float segundos)
        {
            // Checked once here because the three calls below use Pool directly, without the
            // null-conditional.
            if (Pool == null)
            {
                return;
            }

            Pool.Destello(PrimitiveType.Cylinder, pies + (Vector3.up * 0.06f), Quaternion.identity, new Vector3(3f, 0.03f, 3f), Oro, segundos);
            // Sits 0.02 higher than the gold ring so the two discs never share a plane.
            Pool.Destello(PrimitiveType.Cylinder, pies + (Vector3.up * 0.08f), Quaternion.identity, new Vector3(2f, 0.03f, 2f), Azul, segundos);
            Pool.Onda(mano, 0.35f, Oro, segundos);
        }

        /// Puerta Dragón: el modelo del portal si está; si no, un destello dorado.
        public static void Puerta(Vector3 pos, Quaternion rot, float segundos)
        {
            if (PuertaVisual.Mostrar(pos, rot, segundos))
            {
                return;
            }

            // Tipped 90° on X so the disc faces along rot's forward, the same tilt PuertaVisual
            // gives the model.
            Pool?.Destello(PrimitiveType.Cylinder, pos, rot * Quaternion.Euler(90f, 0f, 0f), new Vector3(2.2f, 0.03f, 2.2f), Oro, segundos);
        }

        /// Recordatorio: anillo ancho en el suelo con el radio indicado.
        public static void Circulo(Vector3 centro, float radio, float segundos)
        {
            // The unit cylinder is 1 wide, so the X/Z scale is the diameter: radio 1.5 gives a
            // 3-unit disc.
            Pool?.Destello(PrimitiveType.Cylinder, centro + (Vector3.up * 0.05f), Quaternion.identity, new Vector3(radio * 2f, 0.04f, radio * 2f), Rojo, segundos);
        }

        /// Una tira larga en el suelo desde un punto hasta otro.
        public static void Linea(Vector3 desde, Vector3 hasta, float ancho, float segundos)
        {
            var rumbo = hasta - desde;
            // Flattened so the strip stays level even when the endpoints differ in height.
            rumbo.y = 0f;
            // Below 0.1 units of ground distance there is no usable direction for LookRotation, so
            // nothing is drawn.
            if (rumbo.sqrMagnitude < 0.01f)
            {
                return;
            }

            var rot = Quaternion.LookRotation(rumbo.normalized, Vector3.up);
            // The cube is 1 unit long, so Z scale equals the ground distance, centred on the
            // midpoint.
            Pool?.Destello(PrimitiveType.Cube, ((desde + hasta) * 0.5f) + (Vector3.up * 0.05f), rot, new Vector3(ancho, 0.04f, rumbo.magnitude), Rojo, segundos);
        }

        /// Un pulso que sube, dorado o azul.
        public static void Onda(Vector3 centro, float radio, bool dorada)
        {
            Pool?.Onda(centro, radio, dorada ? Oro : Azul, 0.45f);
        }

        /// Bala Dragón: una roca que vuela de un punto a otro.
        public static void Bala(Vector3 desde, Vector3 hasta, float velocidad)
        {
            Pool?.Bala(desde, hasta, velocidad, 0.45f, Piedra);
        }

        /// Pasada Errante: una esfera azul en cada paso, quedándose un instante.
        public static void Estela(Vector3 desde, Vector3 hasta)
        {
            if (Pool == null)
            {
                return;
            }

            // Five spheres at t = 0, 0.25 … 1, both ends included; each later one lasts 0.05 s
            // longer, from 0.25 to 0.45 s.
            for (var i = 0; i <= 4; i++)
            {
                Pool.Destello(PrimitiveType.Sphere, Vector3.Lerp(desde, hasta, i / 4f) + Vector3.up, Quaternion.identity, Vector3.one * 0.6f, Azul, 0.25f + (i * 0.05f));
            }
        }
    }
}
