/*
 * Loads the leather HUD background from an embedded PNG on first access and caches the outcome,
 * failure included, so later reads never retry. A missing resource, a decode failure or any
 * exception leaves the texture null, and an exception also logs a warning.
 */
using System;
using System.IO;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>Leather background art for the HUD, loaded once from the embedded resource.</summary>
    internal static class HudCueroArte
    {
        private static Texture2D _fondo;
        /// <summary>
        /// Set before the load attempt, so after a failure every later read returns null without
        /// trying again.
        /// </summary>
        private static bool _intentado;

        internal static Texture2D Fondo
        {
            get
            {
                if (_intentado) return _fondo;
                _intentado = true;
                try
                {
                    using (var recurso = typeof(HudCueroArte).Assembly.GetManifestResourceStream("Grimorio/hud-cuero.png"))
                    using (var memoria = new MemoryStream())
                    {
                        // A missing resource returns null. _intentado is already set, so the
                        // property stays null from then on.
                        if (recurso == null) return null;
                        recurso.CopyTo(memoria);
                        // The 2x2 size is a placeholder; LoadImage replaces it with the image's
                        // own size.
                        _fondo = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        {
                            hideFlags = HideFlags.HideAndDontSave,
                            wrapMode = TextureWrapMode.Clamp,
                            filterMode = FilterMode.Bilinear,
                        };
                        // LoadImage is reached through reflection on the ImageConversion module.
                        // The final true argument asks it to mark the texture as no longer
                        // readable.
                        var cargar = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true)
                            .GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                        // On a decode failure the half-built texture is destroyed, so no invalid
                        // texture is cached.
                        if (!(bool)cargar.Invoke(null, new object[] { _fondo, memoria.ToArray(), true }))
                        {
                            UnityEngine.Object.Destroy(_fondo);
                            _fondo = null;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any texture created before the exception is destroyed before null is cached.
                    if (_fondo != null) UnityEngine.Object.Destroy(_fondo);
                    _fondo = null;
                    Debug.LogWarning("PRIRONOR.Magia: leather HUD artwork unavailable: " + e.Message);
                }
                return _fondo;
            }
        }
    }
}
