using UnityEngine;

namespace PRIRONOR.Espada
{
    // El barrido circular del Corte Río: una ola anular que crece hacia fuera, gira y se
    // disipa hundiéndose, acompañada de rayas de viento.
    public sealed class OlaCircular : MonoBehaviour
    {
        private const int Segmentos = 64;
        private const float Vida = 0.75f;

        /// <summary>
        /// Two vertices per segment: the even index is the inner edge and the odd index is the
        /// outer edge.
        /// </summary>
        private readonly Vector3[] _vertices = new Vector3[Segmentos * 2];
        private readonly float[] _cos = new float[Segmentos];
        private readonly float[] _sin = new float[Segmentos];
        private Mesh _malla;
        private float _radio;
        private float _edad;

        // Barrido anular azul con rayas de viento.
        public static void Barrido(Vector3 centro, float radio)
        {
            // Rejects a radius that is not positive or above 30. Written as !(radio > 0f), it also
            // rejects NaN.
            if (!MTEspadaPlugin.EfectosTajo.Value || !(radio > 0f) || radio > 30f) return;
            var go = new GameObject("MT_OlaCircular");
            go.transform.position = centro;
            var ola = go.AddComponent<OlaCircular>();
            ola._radio = radio;
            ola._malla = new Mesh();
            var tris = new int[Segmentos * 6];
            var colores = new Color[Segmentos * 2];
            for (var i = 0; i < Segmentos; i++)
            {
                var ang = i * Mathf.PI * 2f / Segmentos;
                ola._cos[i] = Mathf.Cos(ang);
                ola._sin[i] = Mathf.Sin(ang);
                var d = i * 2;
                // For the last segment this wraps back to vertex 0, which closes the ring.
                var s = ((i + 1) % Segmentos) * 2;
                var t = i * 6;
                tris[t] = d; tris[t + 1] = s; tris[t + 2] = d + 1;
                tris[t + 3] = d + 1; tris[t + 4] = s; tris[t + 5] = s + 1;
                // El borde interior va en azul intenso y el exterior en celeste brillante,
                // para que la franja estrecha se distinga sobre el terreno.
                colores[d] = new Color(0.02f, 0.24f, 0.95f, 0.9f);
                colores[d + 1] = new Color(0.12f, 0.75f, 1f, 0.85f);
            }
            // The vertices must be in the mesh before triangles that index them are assigned.
            ola.Geometria();
            ola._malla.triangles = tris;
            ola._malla.colors = colores;
            go.AddComponent<MeshFilter>().sharedMesh = ola._malla;
            var rend = go.AddComponent<MeshRenderer>();
            rend.sharedMaterial = Core.Vfx.MaterialesCompartidos.Particulas(false, Texture2D.whiteTexture);
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            // Rayas de viento atravesando el anillo — sin ellas la onda son solo dos círculos.
            TrazosViento.Giro(centro + Vector3.up * 0.2f, radio, 10, -1f, new Color(0.05f, 0.55f, 1f), 3.2f);
            // Destroying the object does not free the Mesh created here; OnDestroy does that.
            Destroy(go, Vida);
        }

        private void Geometria()
        {
            // The clamp holds the final shape if Update runs past Vida before the destruction
            // lands.
            var t = Mathf.Clamp01(_edad / Vida);
            // The outer edge grows from 55 % to 100 % of the radius. For radio 1.2 it goes from
            // 0.66 m to 1.2 m, and the band narrows from 0.3 m to 0.105 m.
            var outer = _radio * Mathf.Lerp(0.55f, 1f, t);
            // La franja es estrecha (máx. 0.9 m) y se va afinando con la edad.
            var band = Mathf.Min(0.9f, _radio * 0.25f) * (1f - t * 0.65f);
            for (var i = 0; i < Segmentos; i++)
            {
                // El borde ondea como un remolino de viento deshilachándose.
                var ondeo = Mathf.Sin(i * Mathf.PI / 8f - _edad * 12f) * 0.12f;
                _vertices[i * 2]     = new Vector3(_cos[i] * (outer - band), ondeo, _sin[i] * (outer - band));
                _vertices[i * 2 + 1] = new Vector3(_cos[i] * outer, 0.28f + ondeo, _sin[i] * outer);
            }
            _malla.vertices = _vertices;
            _malla.RecalculateBounds();
        }

        private void Update()
        {
            _edad += Time.deltaTime;
            // At -180°/s the ring turns about 135° over its 0.75 s life.
            transform.Rotate(0f, -180f * Time.deltaTime, 0f);
            Geometria();
            // El primer 70 % de la vida se queda a su altura; el resto se hunde en el suelo,
            // así desaparece poco a poco en vez de cortarse de golpe.
            if (_edad > Vida * 0.7f)
                transform.position -= Vector3.up * (2f * Time.deltaTime);
        }

        private void OnDestroy()
        {
            if (_malla != null) Destroy(_malla);
        }
    }
}
