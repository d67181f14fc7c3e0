/*
 * Loads the book's background image from a PNG embedded in the assembly, on the first read of
 * Fondo, and keeps it for later reads. Only one attempt is made. A missing resource, a failed
 * decode or any exception leaves the result null, and the book is then drawn without it.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace PRIRONOR.Core.Diario
{
    // ---------- El libro como objeto: la ilustración de fondo ----------
    internal static class LibroArte
    {
        private static Texture2D _fondo;
        private static bool _intentado;

        internal static Texture2D Fondo
        {
            get
            {
                if (_intentado) return _fondo;
                // Set before loading so a failure is not retried on every read; each later read
                // returns whatever _fondo ended as, texture or null.
                _intentado = true;
                try
                {
                    // La imagen va incrustada en el dll como recurso.
                    using (var s = typeof(LibroArte).Assembly
                               .GetManifestResourceStream("Diario/libro-nordico.png"))
                    using (var ms = new MemoryStream())
                    {
                        // Sin recurso: libro sin ilustración. LoadImage se
                        // llama por reflexión.
                        if (s == null) return null;
                        s.CopyTo(ms);
                        // LoadImage resizes the texture to the decoded image. HideAndDontSave
                        // keeps it out of the hierarchy and away from unused-asset unloading.
                        _fondo = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        {
                            hideFlags = HideFlags.HideAndDontSave,
                            wrapMode = TextureWrapMode.Clamp,
                            filterMode = FilterMode.Bilinear
                        };
                        var decode = Type.GetType(
                            "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true)
                            .GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                        // The last argument makes the texture non-readable after upload, freeing
                        // its CPU copy; a false return destroys the texture so Fondo yields null.
                        bool ok = (bool)decode.Invoke(null, new object[] { _fondo, ms.ToArray(), true });
                        if (!ok) { UnityEngine.Object.Destroy(_fondo); _fondo = null; }
                    }
                }
                catch (Exception e)
                {
                    if (_fondo != null) UnityEngine.Object.Destroy(_fondo);
                    _fondo = null;
                    MTCorePlugin.Log.LogWarning("Diario: artwork unavailable: " + e.Message);
                }
                return _fondo;
            }
        }
    }
}
