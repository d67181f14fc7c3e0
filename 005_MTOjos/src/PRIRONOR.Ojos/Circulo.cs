using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Ojos;

/// <summary>
/// El círculo del ojo de identificar, a los pies del objetivo.
///
/// Imagen, no geometría: dos quads con una textura generada cada uno, que giran en sentidos
/// contrarios y se encienden con el alfa que se les pase.
/// </summary>
public static class Circulo
{
    /// <summary>
    /// _int is a child of _ext, so activating or deactivating _ext shows or hides both rings.
    /// </summary>
    private static GameObject _ext;
    private static GameObject _int;
    private static Material _mExt;
    private static Material _mInt;

    public static void Actualizar(Component objetivo, float alfa)
    {
        if (objetivo == null || alfa <= 0f)
        {
            if (_ext) _ext.SetActive(false);
            return;
        }
        // If no shader is found, Crear fails and nothing is cached, so it is tried again on every
        // call.
        if (!_ext && !Crear()) return;

        var col = objetivo.GetComponent<Collider>();
        // The radius is 2.6 times the larger horizontal half-extent, clamped to the range 1 to 8.
        // A collider extent of 1 gives 2.6. With no collider, 0.5 gives 1.3.
        var r = Mathf.Clamp((col != null ? Mathf.Max(col.bounds.extents.x, col.bounds.extents.z) : 0.5f) * 2.6f, 1f, 8f);
        // An alpha of 0 shrinks the ring to 85% of its size. An alpha of 1 leaves it at full size.
        r *= 0.85f + 0.15f * alfa;

        var pos = objetivo.transform.position;
        if (col != null) pos.y = col.bounds.min.y;               // los pies, no el centro
        _ext.transform.position = pos + Vector3.up * 0.06f;
        _ext.transform.localScale = Vector3.one * r;

        // Dos giros: este grande y lento, el de dentro más rápido y al revés.
        _ext.transform.rotation = Quaternion.Euler(90f, Time.time * 25f, 0f);
        _int.transform.localRotation = Quaternion.Euler(0f, 0f, -Time.time * 70f);

        // Respira un poco: que se vea que está vivo.
        var pulso = 0.75f + 0.25f * Mathf.Sin(Time.time * 3f);
        Pintar(_mExt, new Color(0.65f, 0.35f, 1f, 0.80f * alfa * pulso));
        Pintar(_mInt, new Color(0.85f, 0.60f, 1f, 0.70f * alfa));

        if (!_ext.activeSelf) _ext.SetActive(true);
    }

    private static void Pintar(Material m, Color c)
    {
        m.color = c;
        // The legacy additive particle shader doubles _TintColor, so halving it keeps the result
        // near the given colour.
        if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c * 0.5f);
    }

    private static bool Crear()
    {
        var shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
        if (shader == null) return false;

        _ext = Quad("MT_CirculoIdent", shader, Textura(exterior: true), out _mExt);
        Object.DontDestroyOnLoad(_ext);

        _int = Quad("Interior", shader, Textura(exterior: false), out _mInt);
        _int.transform.SetParent(_ext.transform, false);
        _int.transform.localScale = Vector3.one * 0.62f;
        // The small Z offset keeps the inner quad out of the outer quad's plane.
        _int.transform.localPosition = new Vector3(0, 0, -0.001f);
        return true;
    }

    private static GameObject Quad(string nombre, Shader shader, Texture2D tex, out Material mat)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // Without its collider the ring cannot block or be hit by physics.
        Object.Destroy(go.GetComponent<Collider>());
        go.name = nombre;

        var r = go.GetComponent<Renderer>();
        mat = new Material(shader) { mainTexture = tex };
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go;
    }

    // Fuera: dos anillos finos con doce muescas en la vuelta. Dentro: un anillo con dos
    // triángulos cruzados inscritos.
    private static Texture2D Textura(bool exterior)
    {
        const int n = 256;
        // Mipmaps are on, and Apply(true) rebuilds them from the pixels just written.
        var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
        var px = new Color[n * n];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
            {
                // Pixel centres map to the range -1 to 1, so r = 1 is the edge of the inscribed
                // circle. The corners reach about 1.41 and stay transparent.
                var u = (x + 0.5f) / n * 2f - 1f;
                var v = (y + 0.5f) / n * 2f - 1f;
                var r = Mathf.Sqrt(u * u + v * v);
                var ang = Mathf.Atan2(v, u);

                float a;
                if (exterior)
                {
                    // Interno más fino, con un hueco entre los dos.
                    a = Mathf.Max(Anillo(r, 0.96f, 0.015f), Anillo(r, 0.84f, 0.010f));
                    // Doce muescas en el hueco, y un borde tenue a cada lado de cada una.
                    var frac0 = Mathf.Abs(Mathf.Repeat(ang / (Mathf.PI * 2f) * 12f, 1f) - 0.5f);
                    if (r > 0.86f && r < 0.94f && frac0 < 0.06f) a = 1f;
                    if (r > 0.87f && r < 0.93f && frac0 > 0.20f && frac0 < 0.24f) a = Mathf.Max(a, 0.6f);
                }
                else
                {
                    // Dos triángulos equiláteros, girados 60° uno del otro, con los vértices en el aro.
                    a = Anillo(r, 0.95f, 0.02f);
                    for (var k = 0; k < 2; k++)
                    for (var j = 0; j < 3; j++)
                    {
                        // The first triangle starts at 90°, with its vertex on top. k = 1 turns
                        // the second by 60°, giving a six-pointed star.
                        var a1 = k * (Mathf.PI / 3f) + j * (Mathf.PI * 2f / 3f) + Mathf.PI / 2f;
                        var a2 = a1 + Mathf.PI * 2f / 3f;
                        var p1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * 0.95f;
                        var p2 = new Vector2(Mathf.Cos(a2), Mathf.Sin(a2)) * 0.95f;
                        a = Mathf.Max(a, Segmento(new Vector2(u, v), p1, p2, 0.015f));
                    }
                }
                px[y * n + x] = new Color(1f, 1f, 1f, a);
            }
        t.SetPixels(px);
        t.Apply(true);
        return t;
    }

    /// <summary>
    /// Alpha falls off linearly: 1 on the centre line and 0 at grosor away. For example, r = 0.9675
    /// against 0.96 and 0.015 gives 0.5.
    /// </summary>
    private static float Anillo(float r, float centro, float grosor) => Mathf.Clamp01(1f - Mathf.Abs(r - centro) / grosor);

    private static float Segmento(Vector2 p, Vector2 a, Vector2 b, float grosor)
    {
        var d = b - a;
        // The projection is clamped to the segment, so the line ends come out rounded instead of
        // running on.
        var t = Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude);
        return Mathf.Clamp01(1f - Vector2.Distance(p, a + d * t) / grosor);
    }
}
