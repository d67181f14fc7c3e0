using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Espada {
    // El corte de una técnica: cada trazo es una curva que viaja por el aire, con cabeza y cola
    // a la par, sobre línea afinada en las puntas. El camino se calcula una vez al nacer y el
    // objeto se destruye solo; cada frame solo recorta la ventana visible.
    public class TrazosViento : MonoBehaviour {
        private const int Puntos = 40;
        private static readonly AnimationCurve Ancho = new AnimationCurve(
            new Keyframe(0f, 0.01f), new Keyframe(0.6f, 0.07f), new Keyframe(1f, 0.02f));

        private LineRenderer[] _lineas;
        private Vector3[][] _caminos;
        private float[] _retraso;
        private float _viaje, _cola, _vida, _edad;
        private Color _color;

        // caminos: cada trazo ya en mundo, ordenado de cabeza a cola; cada Vector3[] mide Puntos.
        private static void Crear(List<Vector3[]> caminos, Color c, float viaje, float cola, float grosor) {
            // Nothing is created when effects are off, the list is empty, or no line material
            // exists.
            if (!MTEspadaPlugin.EfectosTajo.Value || caminos.Count == 0 || TajoRecursos.Linea == null) return;
            GameObject go = new GameObject("MT_TrazosViento");
            var te = go.AddComponent<TrazosViento>();
            // The list is copied, but each Vector3[] is kept by reference, so callers must not
            // reuse those arrays.
            te._caminos = caminos.ToArray();
            te._lineas = new LineRenderer[caminos.Count];
            te._retraso = new float[caminos.Count];
            te._viaje = viaje;
            te._cola = cola;
            // Example: viaje 0.4 gives a 0.85 s life, and the object is destroyed at 1.05 s.
            te._vida = viaje + 0.45f;
            te._color = c;
            for (int i = 0; i < caminos.Count; i++) {
                // A random start delay of up to 0.1 s keeps the strokes from moving in lockstep.
                te._retraso[i] = Random.Range(0f, 0.1f);
                te._lineas[i] = TajoRecursos.NuevaLinea(go.transform, true, Ancho);
                te._lineas[i].widthMultiplier = grosor;
            }
            Destroy(go, te._vida + 0.2f);
        }

        // Trazos paralelos que salen a un tiempo, en abanico hacia dir, abriéndose a los lados.
        public static void Abanico(Vector3 origen, Vector3 dir, float alcance, int trazos, Color c, float grosor = 1f) {
            Quaternion rot = Rot(dir);
            var lst = new List<Vector3[]>(trazos);
            for (int i = 0; i < trazos; i++) {
                // A single stroke goes straight ahead, which also avoids dividing by zero.
                // Example: 3 strokes get sides -1, 0 and 1.
                float lado = trazos == 1 ? 0f : Mathf.Lerp(-1f, 1f, i / (trazos - 1f));
                lst.Add(AMundo(Camino(lado, alcance * Random.Range(0.8f, 1.05f), Random.Range(0.2f, 0.4f)), origen, rot));
            }
            Crear(lst, c, 0.4f, 0.2f, grosor);
        }

        // Corona de pequeños trazos alrededor de centro, inclinados hacia delante.
        public static void Rizos(Vector3 centro, Vector3 dir, int trazos, Color c, float alcance = 1.4f) {
            var lst = new List<Vector3[]>(trazos);
            float b = Random.Range(0f, 360f);
            for (int i = 0; i < trazos; i++) {
                Vector3 perp = Vector3.Cross(dir, Vector3.up).normalized;
                Vector3 axis = Quaternion.AngleAxis(b + i * 360f / trazos, dir) * perp;
                axis = (axis + dir * 0.8f).normalized;   // hacia delante el lazo, no hacia el centro
                lst.Add(AMundo(Camino(i % 2 == 0 ? 0.6f : -0.6f, alcance * Random.Range(0.7f, 1.1f), 0.18f), centro, Rot(axis)));
            }
            Crear(lst, c, 0.3f, 0.16f, 0.8f);
        }

        // Espirales en el plano del suelo alrededor de centro; sentido (+1 o -1) fija el giro.
        public static void Giro(Vector3 centro, float radio, int trazos, float sentido, Color c, float grosor = 1.2f) {
            var lst = new List<Vector3[]>(trazos);
            float b = Random.Range(0f, Mathf.PI * 2f);
            for (int i = 0; i < trazos; i++) {
                float r = radio * Random.Range(0.55f, 1f);
                float a0 = b + i * Mathf.PI * 2f / trazos;
                float giros = Random.Range(3.4f, 5.2f);
                float subida = Random.Range(-0.1f, 0.5f);
                float yOffset = Random.Range(-0.3f, 0.5f);

                var c0 = new Vector3[Puntos];
                for (int j = 0; j < Puntos; j++) {
                    float t = j / (Puntos - 1f);
                    float ang = a0 + sentido * giros * t;
                    // The radius grows with t squared, up to 1.25 r at the last point.
                    float rr = r * (1f + 0.25f * t * t);
                    c0[j] = centro + new Vector3(Mathf.Cos(ang) * rr, yOffset + subida * t, Mathf.Sin(ang) * rr);
                }
                lst.Add(c0);
            }
            Crear(lst, c, 0.45f, 0.28f, grosor);
        }

        private static Quaternion Rot(Vector3 dir) {
            return Quaternion.LookRotation(
                Vector3.ProjectOnPlane(dir, Vector3.up).sqrMagnitude > 1e-3f ? dir.normalized : Vector3.forward,
                Vector3.up);
        }

        private static Vector3[] AMundo(Vector3[] local, Vector3 origen, Quaternion rot) {
            // The array is changed in place and returned as the same instance.
            for (int i = 0; i < local.Length; i++)
                local[i] = origen + rot * local[i];
            return local;
        }

        // Trazo local hacia +Z: un arco que se abre hacia el lado (lado) y un rizo de cierre en
        // la punta, que se achica un poco hacia la cola.
        private static Vector3[] Camino(float lado, float alcance, float radioRizo) {
            // The first 30 of the 40 points form the arc, and the last 10 form the closing curl.
            const int tramo = 30;
            var p = new Vector3[Puntos];
            float s = lado >= 0f ? 1f : -1f;
            Vector3 punta = Vector3.zero;
            for (int i = 0; i < tramo; i++) {
                float k = i / (tramo - 1f);
                float x = lado * (0.15f + alcance * 0.3f * k * k);
                float y = 0.15f * lado * lado * k + 0.25f * k * k;
                p[i] = new Vector3(x, y, alcance * k);
                punta = p[i];
            }
            // Example: lado 1 and radioRizo 0.3 give r = 0.54. The radius never drops below 0.15.
            float r = Mathf.Max(0.15f, radioRizo * (0.8f + Mathf.Abs(lado)));
            Vector3 centro = punta + new Vector3(s * r, 0f, 0f);
            for (int i = tramo; i < Puntos; i++) {
                // k runs from 0.1 to 1, so the curl's first point does not repeat the tip. The
                // curl turns 1.6π, which is 288 degrees.
                float k = (i - tramo + 1f) / (Puntos - tramo);
                float ang = k * Mathf.PI * 1.6f;
                // The curl shrinks to 65% of r at its end.
                float rr = r * (1f - 0.35f * k);
                p[i] = centro + new Vector3(-s * Mathf.Cos(ang) * rr, 0.1f * k, Mathf.Sin(ang) * rr);
            }
            return p;
        }

        private void Update() {
            _edad += Time.deltaTime;
            // The fade stays at 1 until _edad reaches _viaje, then falls linearly to 0 at _vida.
            // Example: viaje 0.4 and vida 0.85 give 0.5 at 0.625 s.
            float desvanece = Mathf.Clamp01(1f - (_edad - _viaje) / (_vida - _viaje));
            for (int i = 0; i < _lineas.Length; i++) {
                LineRenderer lr = _lineas[i];
                float vivo = _edad - _retraso[i];
                if (vivo <= 0f) continue;

                // Ventana visible del camino, entre la cola y la cabeza.
                int ultimo = Mathf.Clamp(Mathf.CeilToInt(vivo / _viaje * (Puntos - 1)), 0, Puntos - 1);
                // The tail lags the head by _cola seconds. Example: at vivo 0.4 with cola 0.2, the
                // tail sits at floor(0.5 * 39) = 19.
                int primero = Mathf.Clamp(Mathf.FloorToInt((vivo - _cola) / _viaje * (Puntos - 1)), 0, ultimo);
                int vertices = ultimo - primero + 1;
                // A line needs at least two points to draw.
                if (vertices < 2) { lr.positionCount = 0; continue; }

                lr.positionCount = vertices;
                for (int j = 0; j < vertices; j++)
                    lr.SetPosition(j, _caminos[i][primero + j]);
                TajoRecursos.Colorear(lr, _color, 0.85f * desvanece);
            }
        }
    }
}
