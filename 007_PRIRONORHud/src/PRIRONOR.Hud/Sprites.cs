/*
 * Builds and caches the HUD's sprites. Obtener decodes each PNG embedded in the assembly once, and
 * Nordico, Barra, Pieza, Particula and ObtenerConBorde cut out or re-border regions of those
 * textures, while three properties draw small textures in code. Every result goes into one shared
 * Cache dictionary, keyed by name plus a prefix, coordinates or border so the kinds do not
 * collide. Cut-out rectangles are written with a top-left origin and flipped to Unity's
 * bottom-left origin before Sprite.Create. Textures and sprites are marked HideAndDontSave and are
 * only destroyed here when a PNG fails to decode.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace PRIRONOR.Hud;

// Sprites propios, metidos en el DLL como recurso embebido.
internal static class SpritesHud
{
    private static Sprite _blanco;
    private static Sprite _bordeRedondeado;
    private static Sprite _bordeElegido;
    /// <summary>
    /// Shared by all loaders. A stored null marks a resource already tried and missing, so later
    /// lookups return null without reading the assembly again.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
    /// <summary>
    /// Cell edges of a 4×4 particle grid: a row or column index 0–3 picks its start here and the
    /// next value as its end. For example, columna 1 spans x 313 to 627, which is 314 pixels wide.
    /// </summary>
    private static readonly int[] LimitesParticula = { 0, 313, 627, 940, 1254 };

    public static Sprite Nordico(string pieza)
    {
        var clave = "nordico_" + pieza;
        if (Cache.TryGetValue(clave, out var cache)) return cache;
        // Prefers the newer atlas name and falls back to the older one; both loads are optional,
        // so an absent atlas logs no warning.
        var atlas = Obtener("hud_nordic_valheim", 0f, true)
                    ?? Obtener("hud_nordic_atlas", 0f, true);   // instalaciones viejas
        if (atlas == null) return null;
        Rect r;
        switch (pieza)
        {
            case "estamina": r = new Rect(16, 84, 740, 114); break;
            case "vida": r = new Rect(776, 84, 744, 114); break;
            case "toki": r = new Rect(16, 230, 740, 114); break;
            case "mana": r = new Rect(776, 230, 744, 114); break;
            case "casilla": r = new Rect(46, 380, 200, 194); break;
            case "placa": r = new Rect(406, 445, 720, 114); break;
            case "izquierda": r = new Rect(21, 581, 330, 397); break;
            case "derecha": r = new Rect(378, 581, 331, 396); break;
            case "barra": r = new Rect(714, 811, 803, 133); break;
            default: return null;
        }
        // Flips the top-left rectangle to a bottom-left origin: with a 1024-tall atlas, vida's y
        // 84 and height 114 become 1024 − 84 − 114 = 826.
        r.y = atlas.texture.height - r.y - r.height;
        cache = Sprite.Create(atlas.texture, r, new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect);
        cache.name = clave; cache.hideFlags = HideFlags.HideAndDontSave;
        Cache[clave] = cache;
        return cache;
    }

    public static Sprite Barra(string pieza)
    {
        var clave = "barra_" + pieza;
        if (Cache.TryGetValue(clave, out var cache)) return cache;
        // Not optional, so a missing sheet logs one warning; later calls hit the null that Obtener
        // cached.
        var hoja = Obtener("hud_bars_v1", 0f, false);
        if (hoja == null) return null;
        Rect r;
        Vector4 borde = Vector4.zero;
        switch (pieza)
        {
            // Widths and heights are written as right minus left and bottom minus top edges. Only
            // marco gets a 9-slice border (left 89, bottom 39, right 90, top 38); the other pieces
            // stretch whole.
            case "marco": r = new Rect(35, 122, 767 - 35, 279 - 122); borde = new Vector4(89, 39, 90, 38); break;
            case "fondo": r = new Rect(830, 162, 1472 - 830, 241 - 162); break;
            case "vida": r = new Rect(54, 384, 714 - 54, 456 - 384); break;
            case "estamina": r = new Rect(822, 384, 1482 - 822, 456 - 384); break;
            case "toki": r = new Rect(54, 608, 714 - 54, 678 - 608); break;
            case "mana": r = new Rect(822, 608, 1482 - 822, 678 - 608); break;
            case "fuego": r = new Rect(39, 748, 753 - 39, 960 - 748); break;
            case "chispas": r = new Rect(805, 779, 1490 - 805, 958 - 779); break;
            default: return null;
        }
        cache = Recorte(hoja.texture, r, clave, borde);
        Cache[clave] = cache;
        return cache;
    }

    public static Sprite Pieza(string atlas, float original, float x, float y, float w, float h,
        Vector4 borde = default)
    {
        var clave = atlas + "_" + x + "_" + y;
        if (Cache.TryGetValue(clave, out var cache)) return cache;
        var hoja = Obtener(atlas, 0, true);
        // A missing atlas is cached as null under this key, so later calls return at once.
        if (hoja == null) { Cache[clave] = null; return null; }
        // Coordinates are given in a layout that is original units wide and are scaled to the real
        // texture. With original 1024 on a 2048-wide texture, esc is 2, so (10, 20, 30, 40)
        // becomes (20, 40, 60, 80) and the border doubles too.
        var esc = hoja.texture.width / original;   // el Player de 1024 mide 2048
        var r = new Rect(x * esc, y * esc, w * esc, h * esc);
        cache = Recorte(hoja.texture, r, clave, borde * esc);
        Cache[clave] = cache;
        return cache;
    }

    public static Sprite Particula(int fila, int columna)
    {
        var clave = "particula_" + fila + "_" + columna;
        if (Cache.TryGetValue(clave, out var cache)) return cache;
        var hoja = Obtener("hud_particles_v1", 0f, false);
        if (hoja == null) return null;
        // Only fila and columna 0–3 are valid, since each index also reads the following boundary.
        int x0 = LimitesParticula[columna], y0 = LimitesParticula[fila];
        var r = new Rect(x0, y0, LimitesParticula[columna + 1] - x0, LimitesParticula[fila + 1] - y0);
        cache = Recorte(hoja.texture, r, clave, Vector4.zero);
        Cache[clave] = cache;
        return cache;
    }

    // Rect en coordenadas de textura (origen abajo-izquierda), como AssetBundle.
    private static Sprite Recorte(Texture2D t, Rect r, string nombre, Vector4 borde)
    {
        // The incoming rectangle is measured from the top edge; this converts it to Unity's
        // bottom-left origin, the same way Nordico does.
        r.y = t.height - r.y - r.height;
        var s = Sprite.Create(t, r, new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect, borde);
        s.name = nombre; s.hideFlags = HideFlags.HideAndDontSave;
        return s;
    }

    // Versión del sprite con bordes de 9-slicing distintos (capturas de pantalla).
    public static Sprite ObtenerConBorde(string nombre, Vector4 borde)
    {
        // The key appends the border's text form, so each border gets its own sprite over the same
        // texture and rect. The source sprite itself is loaded with border 0.
        var clave = nombre + "#" + borde;
        if (Cache.TryGetValue(clave, out var cache)) return cache;
        var origen = Obtener(nombre, 0, true);
        cache = origen == null ? null : Sprite.Create(origen.texture, origen.rect,
            new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect, borde);
        Cache[clave] = cache;
        if (cache != null) { cache.name = clave; cache.hideFlags = HideFlags.HideAndDontSave; }
        return cache;
    }

    public static Sprite Obtener(string nombre, float borde = 0f, bool opcional = false)
    {
        // Cached by name alone, so the borde and opcional of the first call decide the result for
        // that name; other borders go through ObtenerConBorde.
        if (Cache.TryGetValue(nombre, out var cache)) return cache;
        // Null is stored before loading, so a missing or undecodable resource is attempted only
        // once.
        Cache[nombre] = null;
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("MT.Hud.Assets." + nombre + ".png");
        if (stream == null) {
            if (!opcional) MTHudPlugin.Log?.LogWarning("MT HUD: falta el sprite " + nombre + " (se usa un sustituto)");
            return null;
        }
        var datos = new byte[stream.Length];
        int leido = 0;
        // Read may return fewer bytes than requested, so the loop repeats until the buffer is full
        // or the stream ends.
        while (leido < datos.Length)
        {
            int n = stream.Read(datos, leido, datos.Length - leido);
            if (n <= 0) break;
            leido += n;
        }
        // LoadImage replaces the 2×2 size with the PNG's own dimensions.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
        if (!ImageConversion.LoadImage(t, datos)) { Object.Destroy(t); return null; }
        // The border is capped at one less than half the smaller side; for example, a 64×32 image
        // asked for 20 gets 15.
        var b = Mathf.Min(borde, Mathf.Min(t.width, t.height) / 2f - 1);
        // El dorado solo se queda en la mitad de arriba de los recursos (fila de iconos).
        Rect region = nombre == "hud_resource_ornate"
            ? new Rect(0, t.height * 0.30f, t.width, t.height * 0.38f)
            : nombre == "hud_group_ornate"
                // Miniatura de rareza: solo la porción superior muestra la copa.
                ? new Rect(0, t.height * 0.12f, t.width, t.height * 0.88f)
                : new Rect(0, 0, t.width, t.height);
        // In texture coordinates y grows upward, so hud_resource_ornate keeps the band from 30% to
        // 68% of the height and hud_group_ornate drops the bottom 12%.
        var sprite = Sprite.Create(t, region, new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect,
            b > 0 ? new Vector4(b, b, b, b) : Vector4.zero);
        sprite.name = nombre;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        Cache[nombre] = sprite;
        return sprite;
    }

    // Esquina muy redondeada para la moneda (dibujada, sin textura de ejemplo).
    public static Sprite BordeRedondeado
    {
        get
        {
            if (_bordeRedondeado != null) return _bordeRedondeado;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // This is a signed distance to a rounded square spanning 7–25 with corner
                    // radius 7. The dentro term fades the outer edge over about one pixel, and
                    // fuera clears everything more than 2.5 px inside, leaving a hollow outline.
                    // The center pixel gets d = −7 and alpha 0.
                    float cx = Mathf.Clamp(x + .5f, 7f, 25f), cy = Mathf.Clamp(y + .5f, 7f, 25f);
                    var d = Mathf.Sqrt((x + .5f - cx) * (x + .5f - cx) + (y + .5f - cy) * (y + .5f - cy)) - 7f;
                    float dentro = Mathf.Clamp01(.5f - d), fuera = Mathf.Clamp01(d + 2f + .5f);
                    px[y * 32 + x] = new Color32(255, 255, 255, (byte)(255f * dentro * fuera));
                }
            tex.SetPixels32(px); tex.Apply();
            // A border of 10 keeps the rounded corners from stretching when the sprite is
            // 9-sliced.
            _bordeRedondeado = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f), 100, 0,
                SpriteMeshType.FullRect, new Vector4(10, 10, 10, 10));
            _bordeRedondeado.hideFlags = HideFlags.HideAndDontSave;
            return _bordeRedondeado;
        }
    }

    // Anillo suave para marcar una casilla seleccionada (dibujado, sin textura de ejemplo).
    public static Sprite BordeElegido
    {
        get
        {
            if (_bordeElegido != null) return _bordeElegido;
            var tex = new Texture2D(48, 48, TextureFormat.RGBA32, false)
            { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[48 * 48];
            // esq 15 and max 33 bound the clamped center; with radius 9, the outline reaches 6 px
            // from each edge.
            float esq = 3f + 12f, max = 48f - esq;   // borde de 12 px por lado, esquinas redondas
            for (int y = 0; y < 48; y++)
                for (int x = 0; x < 48; x++)
                {
                    float cx = Mathf.Clamp(x + .5f, esq, max), cy = Mathf.Clamp(y + .5f, esq, max);
                    var d = Mathf.Sqrt((x + .5f - cx) * (x + .5f - cx) + (y + .5f - cy) * (y + .5f - cy)) - 9f;
                    // anillo is fully opaque for d from about −4 to −0.5, with half-alpha edges,
                    // forming a ring about 4 px thick. aura fades outward over 5 px at up to 45%;
                    // at d = 2.5 it is 0.5 × 0.45 = 0.225, which gives alpha 57.
                    float anillo = Mathf.Clamp01(.5f - d) * Mathf.Clamp01(d + 4f + .5f);
                    float aura = d > 0f ? Mathf.Clamp01(1f - d / 5f) * .45f : 0f;
                    px[y * 48 + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Max(anillo, aura)));
                }
            // Apply(false, true) uploads without mipmaps and drops the CPU copy of the pixels, so
            // this texture cannot be read or edited afterwards.
            tex.SetPixels32(px); tex.Apply(false, true);
            _bordeElegido = Sprite.Create(tex, new Rect(0, 0, 48, 48), new Vector2(.5f, .5f), 100, 0,
                SpriteMeshType.FullRect, new Vector4(18, 18, 18, 18));
            _bordeElegido.hideFlags = HideFlags.HideAndDontSave;
            return _bordeElegido;
        }
    }

    /// <summary>
    /// One white pixel with no border, created on first use and reused afterwards.
    /// </summary>
    public static Sprite Blanco
    {
        get
        {
            if (_blanco != null) return _blanco;
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            tex.SetPixel(0, 0, Color.white);
            tex.Apply();
            _blanco = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(.5f, .5f), 100);
            _blanco.hideFlags = HideFlags.HideAndDontSave;
            return _blanco;
        }
    }
}
