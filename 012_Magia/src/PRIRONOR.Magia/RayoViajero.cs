using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Magia;

// Descarga eléctrica que viaja de un punto a otro: una luz casi blanca con cola de color que recorre la distancia
// y se apaga al llegar.
public class RayoViajero : MonoBehaviour
{
    private LineRenderer _halo, _nucleo, _cabeza;
    private Light _luz;
    private Vector3 _desde, _hasta, _dir;
    private float _velocidad, _inicio, _distancia;
    private Color _color;
    private float _llegada = -1f; // instante en que alcanza _hasta; a partir de ahí la cola se cierra y se apaga
    private const float LargoEstela = 6f; // metros de chispa que persiguen a la cabeza
    private const float Apagado = 0.18f;  // segundos en los que la descarga se extingue al llegar
    private readonly Vector3[] _pts = new Vector3[25];

    // Lanza una descarga de 'desde' a 'hasta'. A 'velocidad' m/s.
    public static void Lanzar(Vector3 desde, Vector3 hasta, Color color, float velocidad)
    {
        // Points under 0.2 m apart are skipped, which also keeps the distance from being zero when
        // it is divided below.
        if (!MTMagiaPlugin.EfectosPropios.Value || (hasta - desde).sqrMagnitude < 0.04f) return;
        var go = new GameObject("MT_RayoViajero");
        var v = go.AddComponent<RayoViajero>();
        v._desde = desde; v._hasta = hasta; v._color = color;
        // The 5 m/s floor bounds the lifetime. Example: 20 m at 5 m/s lives 4 + 0.18 + 0.5 = 4.68
        // s.
        v._velocidad = Mathf.Max(5f, velocidad);
        v._distancia = Vector3.Distance(desde, hasta);
        v._dir = (hasta - desde) / v._distancia;
        v._inicio = Time.time;

        Color nucleo = Color.Lerp(color, Color.white, 0.85f);
        v._halo = Linea(go.transform, "Halo", new Color(color.r, color.g, color.b, 0.9f), 0.45f);
        v._nucleo = Linea(go.transform, "Nucleo", nucleo, 0.12f);
        v._cabeza = Linea(go.transform, "Cabeza", nucleo, 0.7f);
        v._cabeza.positionCount = 2; // corto y ancho: así la descarga se lee como dirección de movimiento
        v._luz = LucesMagicas.Registrar(new GameObject("Luz").AddComponent<Light>());
        v._luz.transform.SetParent(go.transform, false);
        v._luz.color = color; v._luz.range = 7f; v._luz.intensity = 4f;

        // Vida exacta del trayecto: llega a la meta, se apaga en ella y acaba, con medio segundo de margen.
        Destroy(go, v._distancia / v._velocidad + Apagado + 0.5f);
    }

    // Línea que se afina y se desvanece hacia su final.
    private static LineRenderer Linea(Transform padre, string nombre, Color color, float ancho)
    {
        var go = new GameObject(nombre); go.transform.SetParent(padre, false);
        var l = go.AddComponent<LineRenderer>();
        l.useWorldSpace = true;
        l.sharedMaterial = MaterialesCompartidos.Particulas(true, Vfx.Tex("heal_streak"));
        l.startColor = color; l.endColor = new Color(color.r, color.g, color.b, 0f);
        l.startWidth = ancho; l.endWidth = ancho * 0.35f;
        l.textureMode = LineTextureMode.Stretch; l.numCapVertices = 3;
        l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        l.receiveShadows = false;
        return l;
    }

    private void Update()
    {
        // Capped at the distance so the head stops at the target.
        float avance = Mathf.Min(_distancia, (Time.time - _inicio) * _velocidad);
        Vector3 cabeza = _desde + _dir * avance;
        // The arrival time doubles as a flag, so Llegar runs only once.
        if (avance >= _distancia && _llegada < 0f) Llegar();
        // Full strength while travelling, then a linear fall to 0 over 0.18 s after arrival.
        float fuerza = _llegada < 0f ? 1f : Mathf.Clamp01(1f - (Time.time - _llegada) / Apagado);
        float parpadeo = Random.Range(0.75f, 1.2f) * fuerza;
        // The tail trails 6 m behind the head. After arrival its length shrinks with fuerza so it
        // closes onto the target, and it never starts before the origin.
        float colaEn = Mathf.Max(0f, avance - LargoEstela * (_llegada < 0f ? 1f : fuerza));

        // Serpiente entre la cola y la cabeza; cada frame una forma nueva.
        Vector3 lado = Vector3.Cross(_dir, Vector3.up);
        // For near-vertical travel the cross with up is almost zero, so right is used instead.
        if (lado.sqrMagnitude < 0.01f) lado = Vector3.Cross(_dir, Vector3.right);
        lado.Normalize();
        Vector3 arriba = Vector3.Cross(lado, _dir);
        // t is 0 at the head and 1 at the tail across the 25 points.
        for (int k = _pts.Length - 1, i = 0; i <= k; i++)
        {
            float t = (float)i / k;
            float largo = Mathf.Lerp(avance, colaEn, t);
            float zigzag = 0.28f * Mathf.Sin(t * Mathf.PI) + 0.05f; // nace en la cabeza y se abre hacia la mitad de la cola
            // Point 0 gets no offset so the line starts exactly at the head. The zigzag is 0.05 at
            // both ends and 0.33 midway.
            _pts[i] = _desde + _dir * largo + (lado * Random.Range(-1f, 1f) + arriba * Random.Range(-1f, 1f)) * (i == 0 ? 0f : zigzag);
        }
        _halo.positionCount = _pts.Length; _halo.SetPositions(_pts); _halo.widthMultiplier = parpadeo;
        _nucleo.positionCount = _pts.Length; _nucleo.SetPositions(_pts); _nucleo.widthMultiplier = fuerza;

        _cabeza.SetPosition(0, cabeza + _dir * 0.25f); _cabeza.SetPosition(1, cabeza - _dir * 0.6f);
        _cabeza.widthMultiplier = parpadeo * (_llegada < 0f ? 1f : 1.6f);
        _luz.transform.position = cabeza;
        _luz.intensity = 4f * parpadeo * (_llegada < 0f ? 1f : 2f);

        // While travelling, this gives on average one spark every four frames.
        if (_llegada < 0f && Random.value < 0.25f)
            Rayo.Sparks(cabeza, _color, 1, 0.6f);
    }

    private void Llegar()
    {
        _llegada = Time.time;
        Rayo.Sparks(_hasta, _color, 6, 1.1f);
        Rayo.Sparks(_hasta, Color.Lerp(_color, Color.white, 0.6f), 3, 0.6f);
    }
}
