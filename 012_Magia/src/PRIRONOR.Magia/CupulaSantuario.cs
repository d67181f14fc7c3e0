using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magia;

/// <summary>
/// Cúpula del santuario: una rejilla de hexágonos proyectada sobre una semiesfera,
/// un aro en la base y un relleno translúcido, todo del color dado.
/// Es SOLO visual; aparece, late suave y se borra sola al terminar su tiempo.
/// </summary>
public class CupulaSantuario : MonoBehaviour
{
    private readonly List<LineRenderer> _celdas = new List<LineRenderer>();
    private readonly List<float> _altura = new List<float>();  // 1 = borde, 0 = cima

    private Color Verde;
    private float _expande;

    private const float LadoHex = 1.25f;
    private UnityEngine.LineRenderer _anillo;
    private Material _mat, _matRelleno;
    private Renderer _relleno;

    private float _inicio, _fin;

    /// <summary>Una línea cerrada con el material de la cúpula, sin sombras.</summary>
    private LineRenderer Linea(string nombre, float grosor)
    {
        var go = new GameObject(nombre);
        go.transform.SetParent(transform, false);
        var l = go.AddComponent<UnityEngine.LineRenderer>();
        l.sharedMaterial = _mat;
        l.useWorldSpace = false;
        l.loop = true;
        l.widthMultiplier = grosor;
        l.numCapVertices = 0;
        l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        l.receiveShadows = false;
        return l;
    }

    public static void Crear(Vector3 centro, float radio, float segundos, Color color)
    {
        Shader sh = Shader.Find("Sprites/Default");
        // Without this shader nothing is created at all.
        if (sh == null) return;

        var go = new GameObject("MT_CupulaSantuario");
        go.transform.position = centro;
        var c = go.AddComponent<CupulaSantuario>();
        c.Verde = color;
        // Domes shorter than 4 s skip the rising wave and grow in size over 0.3 s instead.
        c._expande = segundos < 4f ? 0.3f : 0f;
        // Queue 3100 for the lines and 3050 for the fill makes the grid draw over the translucent
        // sphere.
        c._mat = new Material(sh) { renderQueue = 3100 };
        c._inicio = Time.time;
        c._fin = Time.time + segundos;

        // Relleno: una esfera translúcida del tamaño de la cúpula.
        {
            var relleno = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed so the dome never blocks or hits anything.
            Destroy(relleno.GetComponent<Collider>());
            relleno.transform.SetParent(go.transform, false);
            relleno.transform.localScale = Vector3.one * radio * 2f;
            c._relleno = relleno.GetComponent<MeshRenderer>();
            c._relleno.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            c._relleno.receiveShadows = false;
            c._matRelleno = new Material(sh) { renderQueue = 3050 };
            c._relleno.sharedMaterial = c._matRelleno;
        }

        // Celdas del casquete: rejilla hexagonal sobre el arco de la semiesfera.
        float R = radio * Mathf.PI * 0.5f;
        // R is the arc from the top to the rim, a quarter of the circumference. The hex grid is
        // laid out flat on a disc of that radius and then wrapped onto the dome. For example,
        // radio 4 gives R ≈ 6.28.
        float dx = Mathf.Sqrt(3f) * LadoHex;
        // One extra ring on each side so the grid covers the whole disc before the cut below.
        int n = Mathf.CeilToInt(R / (1.5f * LadoHex)) + 1;
        for (int q = -n; q <= n; q++)
            for (int r = -n; r <= n; r++)
            {
                var p = new Vector2(dx * (q + r * 0.5f), 1.5f * LadoHex * r);
                // Cells whose centre lies within 0.5 of the rim are skipped.
                if (p.magnitude > R - 0.5f) continue;
                c.Celda(p, radio);
            }

        // El aro de la base.
        c._anillo = c.Linea("Anillo", 0.12f);
        c._anillo.positionCount = 64;
        for (int i = 0; i < 64; i++)
        {
            float a = i / 64f * Mathf.PI * 2f;
            c._anillo.SetPosition(i, new Vector3(Mathf.Cos(a) * radio, 0.08f, Mathf.Sin(a) * radio));
        }

        c.Pintar(0f);
    }

    private void Celda(Vector2 cen, float radio)
    {
        const int lados = 6, subs = 3;
        LineRenderer ln = Linea("Celda", 0.06f);
        ln.positionCount = lados * subs;

        float escala = 0.92f; // un poco menor para que las celdas no se toquen
        for (int i = 0; i < lados; i++)
        {
            float a0 = 60f * i + 30f, a1 = 60f * (i + 1) + 30f;
            var p0 = cen + new Vector2(Mathf.Cos(a0 * Mathf.Deg2Rad), Mathf.Sin(a0 * Mathf.Deg2Rad)) * LadoHex * escala;
            var p1 = cen + new Vector2(Mathf.Cos(a1 * Mathf.Deg2Rad), Mathf.Sin(a1 * Mathf.Deg2Rad)) * LadoHex * escala;
            for (int s = 0; s < subs; s++)
                ln.SetPosition(i * subs + s, Proyectar(Vector2.Lerp(p0, p1, (float)s / subs), radio));
        }
        _celdas.Add(ln);
        // Each _altura entry lines up by index with _celdas: 0 at the top, 1 at the rim.
        _altura.Add(Mathf.Clamp01(cen.magnitude / (radio * Mathf.PI * 0.5f)));
    }

    private static Vector3 Proyectar(Vector2 p, float radio)
    {
        float r = p.magnitude;
        // The arc length over the radius is the angle down from the top, capped at 90° so nothing
        // goes below the base. For example, r = radio × π/2 lands on the rim at height 0.
        float th = Mathf.Min(r / radio, Mathf.PI * 0.5f);
        Vector2 d = r > 0.0001f ? p / r : Vector2.zero;
        float h = Mathf.Sin(th) * radio;
        return new Vector3(d.x * h, Mathf.Cos(th) * radio, d.y * h);
    }

    private void Update()
    {
        float now = Time.time;
        // Fades in over 0.8 s and out over the last 1.2 s. A dome shorter than 2 s never reaches
        // full visibility.
        float vis = Mathf.Min(Mathf.Clamp01((now - _inicio) / 0.8f), Mathf.Clamp01((_fin - now) / 1.2f));
        Pintar(vis);

        if (now >= _fin)
        {
            // Both materials are created per dome and freed only here.
            if (_mat != null) Destroy(_mat);
            if (_matRelleno != null) Destroy(_matRelleno);
            Destroy(gameObject);
        }
    }

    /// <summary>Una oleada que sube desde el borde y luego late suave.</summary>
    private void Pintar(float a)
    {
        float t = Time.time - _inicio;
        // Si la cúpula es corta, sin oleada: aparece entera y crece de tamaño.
        float oleada = _expande > 0f ? 1f : Mathf.Clamp01(t / 1.2f);

        if (_expande > 0f)
            transform.localScale = Vector3.one * Mathf.Lerp(0.2f, 1f, Mathf.SmoothStep(0f, 1f, t / _expande));

        for (int i = 0; i < _celdas.Count; i++)
        {
            float h = 1f - _altura[i];
            // Rim cells (h = 0) appear first and the top (h = 1) appears last. At oleada 0.5,
            // cells with h up to 0.375 are fully shown and those from 0.625 up are hidden.
            float visible = Mathf.Clamp01((oleada - h * 0.8f) / 0.2f);
            float tit = 0.5f + 0.5f * Mathf.Sin(t * 2.2f - h * 6f + i * 0.37f);
            Color cc = Verde;
            cc.a = a * visible * (0.35f + 0.5f * tit);
            _celdas[i].startColor = _celdas[i].endColor = cc;
        }

        Color cg = Verde;
        cg.a = a * (0.7f + 0.2f * Mathf.Sin(t * 3f));
        _anillo.startColor = _anillo.endColor = cg;

        Color cf = Verde;
        cf.a = a * 0.07f;
        // The fill stays at 7% of the overall visibility.
        _matRelleno.color = cf;
    }
}
