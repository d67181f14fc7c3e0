/*
 * Draws short-lived wind streaks. Spawn builds a root object facing the horizontal direction, with
 * one LineRenderer per stroke, and each stroke follows a precomputed wavy path in local space.
 * Update reveals a moving window of each path and fades the shared material, and the root destroys
 * itself after 1.2 seconds. Anillo calls Spawn for evenly spaced directions around a centre.
 */
using UnityEngine;

namespace PRIRONOR.Magia;

// Líneas de viento animadas por código: cada trazo viaja por su propio camino
// ondulado y luego se desvanece.
public class VientoLineas : MonoBehaviour
{
    private const int Puntos = 48;
    private const float Viaje = 0.45f;          // tiempo que tarda en recorrer su camino
    private const float Cola = 0.22f;           // fracción visible mientras viaja
    private const float Vida = 0.9f;

    private LineRenderer[] _lineas;
    private Vector3[][] _caminos;
    private float[] _retraso;
    private Material _mat;
    private float _edad;

    public static void Spawn(Vector3 origen, Vector3 dir, float alcance, int trazos = 5)
    {
        // Does nothing when the plugin's own effects are switched off, so callers need no check of
        // their own.
        if (!MTMagiaPlugin.EfectosPropios.Value) return;
        trazos = Mathf.Clamp(trazos, 1, 8);
        var horizontal = Vector3.ProjectOnPlane(dir, Vector3.up);
        // A nearly vertical direction has no usable horizontal part, so the streaks fall back to
        // world forward.
        if (horizontal.sqrMagnitude < 0.001f) horizontal = Vector3.forward;
        var go = new GameObject("MT_VientoLineas") { transform = { position = origen } };
        go.transform.rotation = Quaternion.LookRotation(horizontal.normalized, Vector3.up);
        var health = go.AddComponent<VientoLineas>();
        health._mat = Vfx.NewMaterial(Vfx.Tex("heal_streak"), Color.white);
        health._lineas = new LineRenderer[trazos];
        health._caminos = new Vector3[trazos][];
        health._retraso = new float[trazos];
        for (var i = 0; i < trazos; i++)
        {
            // Spreads the strokes evenly from -1 to 1 across the fan. With 5 strokes lado is -1,
            // -0.5, 0, 0.5 and 1, and a single stroke goes straight.
            var lado = trazos == 1 ? 0f : Mathf.Lerp(-1f, 1f, i / (trazos - 1f));
            health._caminos[i] = Camino(lado, alcance * Random.Range(0.8f, 1.05f), Random.Range(0.25f, 0.5f));
            health._retraso[i] = Random.Range(0f, 0.12f);
            var hijo = new GameObject("Trazo");
            hijo.transform.SetParent(go.transform, false);
            var l = hijo.AddComponent<LineRenderer>();
            l.sharedMaterial = health._mat;
            l.useWorldSpace = false;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            l.numCapVertices = 3;
            l.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.01f), new Keyframe(0.6f, 0.04f), new Keyframe(1f, 0.005f));
            l.positionCount = 0;
            health._lineas[i] = l;
        }
        // The lifetime is 0.45 × 2 + 0.3 = 1.2 s, which outlasts the fade that ends at 0.9 s.
        Destroy(go, Viaje * 2f + 0.3f);
    }

    // Impulsos desde todas las direcciones, repartidos en anillo con un giro al azar.
    public static void Anillo(Vector3 centro, float alcance, int direcciones = 6, int trazosPorDireccion = 2)
    {
        var rotacion = Random.Range(0f, 360f);
        for (var i = 0; i < direcciones; i++)
        {
            var dir = Quaternion.Euler(0f, rotacion + i * 360f / direcciones, 0f) * Vector3.forward;
            Spawn(centro + dir * 0.4f, dir, alcance, trazosPorDireccion);
        }
    }
    
    // El camino de una estela: se curva hacia un lado, ondula y sube un poco
    // mientras avanza.

    private static Vector3[] Camino(float lado, float alcance, float ondulacion)
    {
        var p = new Vector3[Puntos];
        var fase = Random.Range(0f, Mathf.PI * 2f);
        for (var i = 0; i < Puntos; i++)
        {
            var t = i / (float)(Puntos - 1);
            var suelta = Mathf.Sin(t * Mathf.PI);
            // Sideways drift grows with t², so lado 1 and alcance 5 end 1.1 to the side. The sine
            // wobble is scaled by suelta, which is zero at both ends of the path.
            var x = lado * alcance * Cola * t * t + Mathf.Sin(t * Mathf.PI * 2f + fase) * ondulacion * suelta;
            var y = 0.4f * t + Mathf.Cos(t * Mathf.PI * 3f + fase) * ondulacion * 0.5f * suelta;
            p[i] = new Vector3(x, y, alcance * t);
        }
        return p;
    }

    private void Update()
    {
        _edad += Time.deltaTime;
        // Opacidad plena mientras las líneas recorren su camino; después se desvanece.
        var opacidad = Mathf.Clamp01(1f-(_edad-Viaje)/Viaje);
        var color = new Color(0.83f, Vida, 0.86f, 0.48f * opacidad);
        _mat.color = color;
        if (_mat.HasProperty("_TintColor")) _mat.SetColor("_TintColor", color * 0.5f);
        for (var i = 0; i < _lineas.Length; i++)
        {
            var t = _edad - _retraso[i];
            if (t <= 0f) continue;
            // Tramo visible del camino: de la cola a la cabeza del trazo.
            var cabeza = Mathf.Clamp(Mathf.CeilToInt(t / Viaje * 47f), 0, 47);
            var cola = Mathf.Clamp(Mathf.FloorToInt((t - Cola) / Viaje * 47f), 0, cabeza);
            var l = _lineas[i];
            var cuenta = cabeza - cola + 1;
            if (cuenta < 2) { l.positionCount = 0; continue; }
            l.positionCount = cuenta;
            for (var j = 0; j < cuenta; j++) l.SetPosition(j, _caminos[i][cola + j]);
        }
    }

    private void OnDestroy()
    {
        // Spawn creates this material for each root and every stroke shares it, so it is freed
        // here.
        if (_mat) Destroy(_mat);
    }
}
