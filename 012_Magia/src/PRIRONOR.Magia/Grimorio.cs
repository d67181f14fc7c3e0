/*
 * Reads the per-player list of hidden spell ids, which is saved as comma-separated text in the
 * player's custom data. Also loads the grimoire background texture from an embedded image on first
 * use. IsHidden always returns false, so Set calls Toggle only when asked to hide.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PRIRONOR.Magia;

// grimorio: hechizos ocultos. Hidden lee la lista guardada (CSV) en los datos del jugador; IsHidden y Toggle ya no
// ocultan nada.
public static class Grimorio
{
    private const string Key = "MT.Magia.Ocultos"; // CSV de ids ocultos
    /// <summary>
    /// Duplicate ids collapse into one entry. A null player, missing key or empty value gives an
    /// empty set. Each call builds a new set, so editing it leaves the saved text unchanged.
    /// </summary>
    public static HashSet<string> Hidden(Player p) =>
        p != null && p.m_customData.TryGetValue(Key, out string v) && !string.IsNullOrEmpty(v)
            ? new HashSet<string>(v.Split(','))
            : new HashSet<string>();

    public static bool IsHidden(Player p, string id) => false;
    public static bool Toggle(Player p, string id) => false;
    public static void Set(Player p, string id, bool hidden)
    {
        if (IsHidden(p, id) != hidden) Toggle(p, id);
    }
}

internal static class GrimorioArte
{
    private static Texture2D _fondo;
    private static bool _intentado;
    internal static Texture2D Fondo
    {
        get
        {
            if (_intentado) return _fondo;
            // The flag is set before loading, so a missing or broken image is tried only once.
            // Later reads return the cached texture or null.
            _intentado = true;
            try
            {
                using var st = typeof(GrimorioArte).Assembly.GetManifestResourceStream("Grimorio/libro-arcano.png");
                using var ms = new System.IO.MemoryStream();
                if (st == null) return null;
                st.CopyTo(ms);
                _fondo = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                // LoadImage is reached by reflection and resizes the 2×2 placeholder to the
                // decoded image. If it fails, the texture is destroyed and null is kept.
                if (!(bool)System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true)
                        .GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                        .Invoke(null, new object[] { _fondo, ms.ToArray(), true }))
                { Object.Destroy(_fondo); _fondo = null; }
            }
            catch (System.Exception e)
            {
                // La portada del grimorio es opcional
                if (_fondo != null) Object.Destroy(_fondo);
                _fondo = null;
                UnityEngine.Debug.LogWarning("MT.Magia: grimoire artwork unavailable: " + e.Message);
            }
            return _fondo;
        }
    }
}
