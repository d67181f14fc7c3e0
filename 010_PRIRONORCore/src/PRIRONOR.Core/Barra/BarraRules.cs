/*
 * Pure rules for a bar's slot list, plus two loaders for embedded textures. A bar's slots live in
 * one comma-joined string: Leer splits it into a fixed-length array, Asignar edits that array, and
 * Escribir joins it back. GrimorioArte and InsigniasPacks each read a PNG from the assembly's
 * manifest resources and decode it through reflection into ImageConversion.LoadImage. Each loader
 * remembers a failed attempt so it is not repeated.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Core.Barra
{
    /// <summary>Las reglas puras de la barra.</summary>
    public static class BarraRules
    {
        /// <summary>
        /// BarraArtes.Asignar only tests for a result above zero and equal to zero, so the sign
        /// carries the meaning: fixed, removed or rejected.
        /// </summary>
        public const int Puesto = 1;   // se fija
        public const int Quitado = 0;
        public const int NoVale = -1;
        public static string[] Leer(string valor, int casillas)
        {
            // The result always has exactly casillas entries (none when casillas is negative),
            // each one non-null. Extra parts are ignored and missing ones stay "", e.g. Leer("a,
            // b", 4) gives ["a", "b", "", ""].
            string[] r = new string[casillas < 0 ? 0 : casillas];
            for (int i = 0; i < r.Length; i++) r[i] = "";
            if (string.IsNullOrEmpty(valor)) return r;
            string[] partes = valor.Split(',');
            for (int i = 0; i < r.Length && i < partes.Length; i++) r[i] = partes[i].Trim();
            return r;
        }
        /// <summary>
        /// Empty slots survive as empty fields: ["a", "", "", ""] becomes "a,,,", which Leer reads
        /// back to the same array.
        /// </summary>
        public static string Escribir(string[] casillas) { return casillas == null ? "" : string.Join(",", casillas); }

        /// <summary>Fija un id en una casilla (apartándolo de las demás) o lo quita si ya estaba en ella.</summary>
        public static int Asignar(string[] casillas, int casilla, string id)
        {
            // An id containing a comma is rejected because it would split into two slots once
            // written and read back.
            if (casillas == null || casilla < 0 || casilla >= casillas.Length
                || string.IsNullOrEmpty(id) || id.IndexOf(',') >= 0) return NoVale;
            // Example: with ["x", "", "", ""], Asignar(.., 2, "x") clears slot 0 and sets slot 2,
            // giving ["", "", "x", ""] and Puesto. Repeating it clears slot 2 and returns Quitado.
            // An id therefore sits in one slot at most.
            bool estaba = casillas[casilla] == id;
            for (int i = 0; i < casillas.Length; i++) if (casillas[i] == id) casillas[i] = "";   // fijar en una la aparta de la otra
            if (!estaba) casillas[casilla] = id;                              // si ya estaba aquí, se aparta
            return estaba ? Quitado : Puesto;
        }
    }

    /// <summary>El fondo de pergamino del grimorio, cargado una vez del recurso incrustado.</summary>
    internal static class GrimorioArte
    {
        private static Texture2D _fondo;
        /// <summary>
        /// Set before loading, so only one attempt is made, whatever its outcome.
        /// </summary>
        private static bool _intentado;

        /// <summary>La textura del grimorio, o null si el recurso no está o no se pudo cargar.</summary>
        internal static Texture2D Fondo
        {
            get
            {
                if (_intentado) return _fondo;
                _intentado = true;
                try
                {
                    using (var recurso = typeof(GrimorioArte).Assembly.GetManifestResourceStream("Diario/grimorio-grupos.png"))
                    using (var flujo = new System.IO.MemoryStream())
                    {
                        if (recurso == null) return null;
                        recurso.CopyTo(flujo);
                        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                        // Assigned before decoding so the catch block can destroy a half-built
                        // texture.
                        _fondo = t;
                        // Type.GetType is told to throw, so a missing ImageConversion module ends
                        // up in the catch block; the final true argument makes the decoded texture
                        // non-readable.
                        bool ok = (bool)Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }).Invoke(null, new object[] { t, flujo.ToArray(), true });
                        if (!ok) { UnityEngine.Object.Destroy(t); _fondo = null; }
                    }
                }
                catch (Exception e)
                { if (_fondo != null) UnityEngine.Object.Destroy(_fondo); _fondo = null; MTCorePlugin.Log.LogWarning($"Grupos: no se pudo cargar el grimorio: {e.Message}"); }
                return _fondo;
            }
        }

    }

    /// <summary>Las insignias de los kits de los Packs, cargadas una vez por archivo.</summary>
    internal static class InsigniasPacks
    {
        /// <summary>
        /// Keyed by file name, so "tecnicas" and "armas" share one texture; a null value means the
        /// file was tried and failed.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Texture2D> Cache =
            new System.Collections.Generic.Dictionary<string, UnityEngine.Texture2D>();
        private static readonly System.Collections.Generic.Dictionary<string, string> Archivos =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "tecnicas", "kit_sword.png" }, { "armas", "kit_sword.png" },
                { "arco", "kit_bow.png" }, { "magia", "kit_magic.png" },
            };

        public static UnityEngine.Texture2D Obtener(string kit)
        {
            string archivo;
            // An unknown or empty kit returns null without touching the cache.
            if (string.IsNullOrEmpty(kit) || !Archivos.TryGetValue(kit, out archivo)) return null;
            if (Cache.TryGetValue(archivo, out UnityEngine.Texture2D cached)) return cached;
            // Marking the file as tried before loading means a missing resource or a decode
            // failure leaves null cached, so it is not retried on every refresh.
            Cache[archivo] = null; // intentado: no reintentar cada refresco
            try
            {
                using (var recurso = typeof(InsigniasPacks).Assembly.GetManifestResourceStream("GroupKits/" + archivo))
                using (var flujo = new System.IO.MemoryStream())
                {
                    if (recurso == null) return null;
                    recurso.CopyTo(flujo);
                    UnityEngine.Texture2D t = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false)
                    { hideFlags = UnityEngine.HideFlags.HideAndDontSave, wrapMode = UnityEngine.TextureWrapMode.Clamp, filterMode = UnityEngine.FilterMode.Bilinear };
                    // La carga por reflexión a ImageConversion.LoadImage.
                    bool ok = (bool)Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }).Invoke(null, new object[] { t, flujo.ToArray(), true });
                    if (!ok) { UnityEngine.Object.Destroy(t); return null; }
                    Cache[archivo] = t;
                    return t;
                }
            }
            catch (System.Exception e) { MTCorePlugin.Log?.LogWarning($"No se pudo cargar la insignia del kit {kit}: {e.Message}"); return null; }
        }
    }
}
