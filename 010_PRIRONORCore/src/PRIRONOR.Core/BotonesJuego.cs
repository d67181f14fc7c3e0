/*
 * Draws IMGUI buttons and background plates with a nine-slice leather texture that is loaded once
 * from embedded resources, falling back to the skin's plain button when that texture is missing.
 * Both short overloads and Volver end in the four-argument Dibujar. It calls Cargar, sizes the
 * shared GUIStyle, tints GUI.color by state and draws the frame through Fondo, then lets
 * GUI.Button draw the text on top and report the click. Placa reuses the same texture for plates
 * that cannot be clicked. The texture, material and style are static and shared, so every call
 * overwrites the style's font size and boldness.
 */
using PRIRONOR.Core.Modelos;
using UnityEngine;

namespace PRIRONOR.Core;

public static class BotonesJuego
{
    private static readonly IconosEmbebidos Recursos = new IconosEmbebidos(typeof(BotonesJuego).Assembly, "PRIRONOR.Core");
    private static Texture2D _madera;
    private static MaterialBoton _materialMadera;
    /// <summary>
    /// Set before the load attempt, so a missing texture is looked up only once and later calls
    /// keep using the plain fallback.
    /// </summary>
    private static bool _cargado;
    private static GUIStyle _texto;

    public static bool Dibujar(Rect rect, string texto, bool principal = false)
    {
        return Dibujar(rect, texto, principal, null);
    }

    public static bool Volver(Rect cerrar, string texto, float escala, MaterialBoton material = null)
    {
        // La misma anchura siempre, sea cual sea la etiqueta
        float ancho = 120f * escala;
        // Example: with escala 1 and cerrar at x 500, the button spans x 372 to 492. That leaves
        // an 8-pixel gap to the left of cerrar, at the same y and height.
        return Dibujar(new Rect(cerrar.x - ancho - 8f * escala, cerrar.y, ancho, cerrar.height), "‹ " + texto, false, material);
    }

    public static bool Dibujar(Rect rect, string texto, bool principal, MaterialBoton material)
    {
        Cargar();
        material = material ?? _materialMadera;
        if (_texto == null)
        {
            _texto = new GUIStyle(GUI.skin.button) { wordWrap = true, clipping = TextClipping.Clip };
        }
        _texto.font = MTGui.Style(17, MTGui.Texto, TextAnchor.MiddleLeft, false).font;
        // The text shrinks with short buttons. A 27-pixel-high rect at scale 1 gives a = 0.75 and
        // a font of 13 (17 × 0.75 = 12.75, rounded). The size never drops below 11.
        float a = Mathf.Min(MTGui.Scale, rect.height / 36f);
        _texto.fontSize = Mathf.Max(11, Mathf.RoundToInt(17f * a));
        // Padding is replaced only when it differs, so a new RectOffset is not created on every
        // call.
        if (_texto.padding.left != 8)
        {
            _texto.padding = new RectOffset(8, 8, 3, 3);
        }
        _texto.fontStyle = principal ? FontStyle.Bold : FontStyle.Normal;
        // Sin textura: botón normal del skin
        if (material == null || material.Textura == null)
        {
            return GUI.Button(rect, texto, _texto);
        }

        bool sobre = rect.Contains(Event.current.mousePosition);
        Color anterior = GUI.color;
        // Tinte según el estado: apagado, principal o normal; más claro al pasar por
        // encima y algo más oscuro al pulsar.
        Color tinte = !GUI.enabled ? material.Apagado : (principal ? material.Principal : material.Normal);
        if ((GUI.enabled) && sobre)
        {
            tinte = Color.Lerp(tinte, Color.white, 0.45f);
        }
        // A nonzero hotControl while the pointer is over the button counts as being pressed, and
        // the tint darkens by 15%.
        if ((GUI.enabled) && (sobre) && (GUIUtility.hotControl != 0))
        {
            tinte *= 0.85f;
        }
        GUI.color = anterior * tinte;

        Fondo(rect, a, material);
        GUI.color = anterior;
        // El marco ya está dibujado debajo: el texto va sin fondo propio.
        _texto.normal.background = null;
        _texto.hover.background = null;
        _texto.active.background = null;
        _texto.focused.background = null;
        _texto.hover.textColor = _texto.active.textColor = _texto.focused.textColor = _texto.normal.textColor = MTGui.Texto;
        _texto.focused.textColor = MTGui.Oro;
        return GUI.Button(rect, texto, _texto);
    }

    private static void Cargar()
    {
        if (_cargado)
        {
            return;
        }
        _cargado = true;
        _madera = Recursos.Textura("UI/boton_cuero_v3.png");
        if (_madera != null)
        {
            _materialMadera = new MaterialBoton(_madera, 0.055f, 0.15f, Color.white, new Color(1f, 0.93f, 0.73f),
                new Color(0.5f, 0.5f, 0.5f));
        }
    }

    // Placa de fondo: más clara si está seleccionada, gris si no está disponible
    public static void Placa(Rect rect, bool seleccionada = false, bool disponible = true, float alpha = 1f)
    {
        Cargar();
        if (_madera == null)
        {
            return;
        }
        Color anterior = GUI.color;
        Color color = seleccionada ? new Color(1f, 0.88f, 0.66f, alpha) : new Color(0.73f, 0.67f, 0.57f, alpha);
        if (!disponible)
        {
            color = new Color(0.48f, 0.46f, 0.43f, alpha);
        }
        GUI.color = anterior * color;
        Fondo(rect, MTGui.Scale, _materialMadera);
        GUI.color = anterior;
    }

    /// <summary>Las esquinas con su tamaño real, no estiradas al ancho del botón.</summary>
    private static void Fondo(Rect r, float escala, MaterialBoton m)
    {
        // The corner size is the smallest of 6 × escala and a quarter of the height and width, so
        // corners never overlap on small rects. Example: a 40×20 rect at scale 1 gives corners of
        // 5.
        MarcosJuego.NuevePiezas(r, m.Textura, m.MargenX, m.MargenY, Mathf.Min(new[] { 6f * escala, r.height / 4f, r.width / 4f }));
    }
}
