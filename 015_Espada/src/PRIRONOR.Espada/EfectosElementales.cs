/*
 * Spawns short-lived elemental visual effects. Each public method of EfectosElementales plays its
 * sound before it checks the EfectosTajo setting, so the sound still plays when visuals are turned
 * off. The visuals combine shared helpers with EsquirlaElemental shards. Each shard is its own
 * GameObject that builds a pyramid mesh, moves and scales itself in Update, and frees that mesh
 * when it is destroyed.
 */
using PRIRONOR.Core;
using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Espada;

/// <summary>
/// Esquirla translúcida: crece, avanza en su dirección y vuelve a
/// disolverse antes de desaparecer.
/// </summary>
internal sealed class EsquirlaElemental : MonoBehaviour
{
    private Mesh _malla;
    private float _vida;
    private float _edad;
    private float _velocidad;
    private Vector3 _direccion;

    /// <summary>
    /// Builds the shard in one call and schedules its destruction after vida seconds. ancho is the
    /// half-width of the square base and largo is the height of the apex.
    /// </summary>
    internal static void Crear(Vector3 pos, Vector3 dir, Color color, float ancho, float largo, float vida, float velocidad)
    {
        var go = new GameObject("MT_EsquirlaElemental");
        go.transform.position = pos;
        // The mesh apex sits on local up, so this rotation points the tip along dir.
        go.transform.rotation = Quaternion.FromToRotation(Vector3.up, dir);
        var esquirla = go.AddComponent<EsquirlaElemental>();
        esquirla._vida = vida;
        esquirla._direccion = dir;
        esquirla._velocidad = velocidad;
        esquirla._malla = new Mesh();
        esquirla._malla.vertices = new[] { new Vector3(-ancho, 0, -ancho), new Vector3(ancho, 0, -ancho), new Vector3(ancho, 0, ancho), new Vector3(-ancho, 0, ancho), Vector3.up * largo };
        // The four side faces meet at vertex 4, the apex, and the last two triangles close the
        // base.
        esquirla._malla.triangles = new[] { 0, 4, 1, 1, 4, 2, 2, 4, 3, 3, 4, 0, 0, 1, 2, 0, 2, 3 };
        esquirla._malla.colors = new[] { color, color, color, color, Color.Lerp(color, Color.white, .5f) };
        esquirla._malla.RecalculateNormals();
        go.AddComponent<MeshFilter>().sharedMesh = esquirla._malla;
        var render = go.AddComponent<MeshRenderer>();
        render.sharedMaterial = MaterialesCompartidos.Particulas(false, Texture2D.whiteTexture);
        render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        render.receiveShadows = false;
        Destroy(go, vida);
    }

    private void Update()
    {
        _edad += Time.deltaTime;
        transform.position += _direccion * (_velocidad * Time.deltaTime);
        // Scale grows over the first 0.12 s and shrinks over the last 0.25 s, using whichever is
        // smaller. With vida 0.7 and age 0.6, salida is 0.4 and wins. A vida under 0.37 never
        // reaches full size.
        float entrada = Mathf.Clamp01(_edad / .12f), salida = Mathf.Clamp01((_vida - _edad) / .25f);
        transform.localScale = Vector3.one * Mathf.Min(entrada, salida);
    }

    /// <summary>
    /// The mesh was created for this instance alone, so it is destroyed together with the
    /// GameObject.
    /// </summary>
    private void OnDestroy() { if (_malla != null) Destroy(_malla); }
}

public static class EfectosElementales
{
    private static readonly Color Veneno = new(.5f, .85f, .12f), Rayo = new(.55f, .85f, 1f), Escarcha = new(.65f, .9f, 1f), Fuego = new(.15f, 1f, .3f);
    public static void Cienaga(Vector3 punto, float radio)
    {
        SonidoHabilidad.Reproducir(punto, "rotura", 1, 0f);
        if (!MTEspadaPlugin.EfectosTajo.Value) return;
        ArcoVfx.HumoColor(punto, radio, 3f, Veneno); TrazosViento.Giro(punto + Vector3.up * .5f, radio, 8, -1f, Veneno, 3f); OndaRadial.Emitir(punto + Vector3.up * .5f, Veneno, radio, .45f);
    }
    public static void Trueno(Vector3 punto)
    {
        SonidoHabilidad.Reproducir(punto, "trueno", 1, 0f);
        if (!MTEspadaPlugin.EfectosTajo.Value) return;
        var go = new GameObject("MT_RayoTecnica"); var l = TajoRecursos.NuevaLinea(go.transform, true, AnimationCurve.Constant(0,1,.16f)); l.positionCount = 10; l.startColor = l.endColor = Rayo;
        // The ten points step down from 8 units above punto in drops of 8/9 unit, each with
        // horizontal jitter of up to 0.55. The last point has no jitter, so the bolt lands exactly
        // on punto.
        for (int i = 0; i < 10; i++) { float h = 8f * (1f - i / 9f); Vector3 zig = i == 9 ? Vector3.zero : new(Random.Range(-.55f,.55f), 0, Random.Range(-.55f,.55f)); l.SetPosition(i, punto + Vector3.up * h + zig); }
        Object.Destroy(go, .22f); PasivasNuevasVfx.Chispas(punto + Vector3.up * .2f, Vector3.up, Rayo); OndaRadial.Emitir(punto + Vector3.up * .15f, Rayo, 2.5f, .35f);
    }
    public static void Hielo(Vector3 centro, float radio)
    {
        SonidoHabilidad.Reproducir(centro, "hielo", 4, .3f);
        if (!MTEspadaPlugin.EfectosTajo.Value) return;
        OndaRadial.Emitir(centro, Escarcha, radio, .55f); TrazosViento.Giro(centro, radio, 10, -1f, Escarcha, 2.4f);
        // Twelve shards at 30° steps start at 0.35 of the radius. They fly outward at radio units
        // per second for 0.7 s, so they end about 1.05 radii from the centre.
        for (int i = 0; i < 12; i++) { float a = i * Mathf.PI / 6f; Vector3 horizontal = new(Mathf.Cos(a), 0, Mathf.Sin(a)); EsquirlaElemental.Crear(centro + horizontal * radio * .35f, horizontal, Escarcha, .25f, 1.4f, .7f, radio); }
    }
    public static void Ira(Vector3 pies, float radio)
    {
        SonidoHabilidad.Reproducir(pies, "rotura", 4, .35f);
        if (!MTEspadaPlugin.EfectosTajo.Value) return;
        OndaRadial.Emitir(pies + Vector3.up * .3f, Fuego, radio, .6f);
        // Eight shards with speed 0 stand upright at 45° steps, 0.75 of the radius out, for 2 s.
        // Each one gets its own swirl and flames.
        for (int i = 0; i < 8; i++) { float a = i * Mathf.PI / 4f; Vector3 dir = new(Mathf.Cos(a), 0, Mathf.Sin(a)), p = pies + dir * radio * .75f; EsquirlaElemental.Crear(p, Vector3.up, new Color(.12f,.16f,.12f), .6f, 2.2f, 2f, 0f); TrazosViento.Giro(p + Vector3.up * .8f, .6f, 4, 1f, Fuego, 3f); PasivasNuevasVfx.Llamas(p, Fuego); }
    }
}
