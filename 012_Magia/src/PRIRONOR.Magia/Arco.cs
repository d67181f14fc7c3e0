using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>Arco eléctrico entre dos puntos: cintas <b>procedurales</b> (LineRenderer) con
    /// zigzag móvil — núcleo blanco dentro de un halo de color — más una luz. Los segmentos se
    /// recolocan en cada frame; <c>grow</c> hace que se extienda hasta <c>to</c> en ese tiempo.
    /// Se destruye solo al acabar <c>duration</c>.</summary>
    public class Arco : MonoBehaviour
    {
        private LineRenderer _core, _glow;
        private Light _light;
        private Vector3 _from, _to;
        private float _width, _grow, _born;

        public static Arco Spawn(Vector3 from, Vector3 to, Color color, float width = 0.3f,
                                 float duration = 0.3f, float grow = 0f)
        {
            // Returns null when own effects are off or the endpoints are within 0.1 m of each
            // other (sqrMagnitude 0.01). Callers must handle null.
            if (!MTMagiaPlugin.EfectosPropios.Value || (to - from).sqrMagnitude < 0.01f) return null;
            GameObject go = new GameObject("MT_ArcoElectrico");
            Arco a = go.AddComponent<Arco>();
            a._from = from;
            a._to = to;
            a._width = width;
            a._grow = grow;
            a._born = Time.time;
            a._glow = Line(go.transform, "Halo", color, width);
            // The core is 30% of the glow width, tinted 80% toward white.
            a._core = Line(go.transform, "Nucleo", Color.Lerp(color, Color.white, 0.8f), width * 0.3f);
            GameObject lgo = new GameObject("Luz");
            a._light = PRIRONOR.Core.Vfx.LucesMagicas.Registrar(lgo.AddComponent<Light>());
            lgo.transform.SetParent(go.transform, false);
            // The light starts at the target; Shape then moves it to the current tip.
            lgo.transform.position = to;
            a._light.color = color;
            a._light.range = 6f;
            a._light.intensity = 2.5f;
            a.Shape();
            // Destroys the root, so both lines and the light go with it.
            Destroy(go, duration);
            return a;
        }

        // Recoloca los extremos (p. ej. para seguir a la varita del lanzador y al objetivo).
        public void Retarget(Vector3 from, Vector3 to)
        {
            _from = from;
            _to = to;
            if (_light != null) _light.transform.position = to;
        }

        // Una cinta aditiva con la textura estirada, que se estrecha hacia el final.
        private static LineRenderer Line(Transform parent, string name, Color color, float width)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.material = Vfx.NewMaterial(Vfx.Tex("heal_streak"), color);  // aditivo, brilla
            lr.startColor = lr.endColor = color;
            lr.startWidth = width;
            lr.endWidth = width * 0.6f;
            lr.textureMode = LineTextureMode.Stretch;  // la misma textura se estira por toda la cinta
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        /// <summary>
        /// Rebuilt every frame with fresh random offsets, which makes the zigzag flicker.
        /// </summary>
        private void Update() { Shape(); }

        private void Shape()
        {
            // With grow > 0 the tip advances linearly. For example, with grow 0.2 s, 0.1 s after
            // spawn it is halfway.
            Vector3 end = _grow > 0f ? Vector3.Lerp(_from, _to, Mathf.Clamp01((Time.time - _born) / _grow))
                                     : _to;
            if (_light != null) _light.transform.position = end;
            float len = Vector3.Distance(_from, end);
            // One segment per 0.5 m, clamped to 4–60. For example, 10 m gives 20 and 40 m gives
            // 60.
            int seg = Mathf.Clamp(Mathf.CeilToInt(len / 0.5f), 4, 60);
            Vector3 dir = (end - _from).normalized;
            Vector3 right = Vector3.Cross(dir, Vector3.up);
            // For a nearly vertical arc the cross product with up is about zero, so world right is
            // used instead.
            if (right.sqrMagnitude < 0.01f) right = Vector3.Cross(dir, Vector3.right);
            right.Normalize();
            Vector3 up = Vector3.Cross(right, dir);
            // 3% of the length, clamped to 0.08–0.5. For example, 10 m gives 0.3.
            float amp = Mathf.Clamp(len * 0.03f, 0.08f, 0.5f);  // separación máxima (zigzag móvil)
            Vector3[] pts = new Vector3[seg + 1];
            for (int i = 0; i <= seg; i++)
            {
                float f = (float)i / seg;
                float env = Mathf.Sin(f * Mathf.PI);             // fijos en los extremos
                Vector3 offs = (right * Random.Range(-1f, 1f) + up * Random.Range(-1f, 1f)) * amp * env;
                pts[i] = Vector3.Lerp(_from, end, f) + offs;
            }
            foreach (LineRenderer lr in new[] { _glow, _core })
            {
                lr.positionCount = pts.Length;
                lr.SetPositions(pts);
            }
            // Only the glow width and the light pulse; the core keeps a steady width.
            float pulse = Random.Range(0.7f, 1.2f);
            _glow.widthMultiplier = pulse;
            if (_light != null) _light.intensity = 2.5f * pulse;
        }
    }
}
