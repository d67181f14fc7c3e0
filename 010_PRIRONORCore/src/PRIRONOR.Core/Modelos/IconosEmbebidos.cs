/*
 * Loads resources embedded in one assembly. Bytes reads a manifest resource stream into an array.
 * Textura decodes those bytes into a Texture2D by calling ImageConversion.LoadImage through
 * reflection. Get builds a centred Sprite from "Icons/<name>.png" and caches it by name. Every
 * failure logs a warning prefixed with the label and yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace PRIRONOR.Core.Modelos
{
    // Carga de recursos embebidos en un ensamblado de mod (imágenes PNG y texto).
    // La etiqueta encabeza los avisos en la consola.
    public sealed class IconosEmbebidos
    {
        public IconosEmbebidos(Assembly ensamblado, string etiqueta)
        {
            _ensamblado = ensamblado;
            _etiqueta = etiqueta;
        }

        public Sprite Get(string nombre)
        {
            // A failed load is cached as null as well, so TryGetValue succeeds next time and a
            // missing icon is neither reloaded nor warned about again.
            if (_cache.TryGetValue(nombre, out Sprite cached)) return cached;
            _cache[nombre] = cached = Cargar(nombre);
            return cached;
        }

        private Sprite Cargar(string nombre)
        {
            // The path goes straight to GetManifestResourceStream, so it has to match the manifest
            // resource name exactly.
            Texture2D tex = Textura($"Icons/{nombre}.png");
            if (tex == null) return null;

            // Pivot at the centre and 100 pixels per unit, so a 200×100 image becomes a 2×1-unit
            // sprite.
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 100f);
            sprite.name = nombre;
            return sprite;
        }

        public Texture2D Textura(string recurso)
        {
            try
            {
                byte[] bytes = Bytes(recurso);
                if (bytes == null)
                {
                    Debug.LogWarning($"[{_etiqueta}] Falta el recurso {recurso}");
                    return null;
                }

                // The 2×2 size is only a starting point, because LoadImage resizes the texture to
                // the decoded image; false means no mipmaps.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                // The type is resolved by its assembly-qualified name, and throwOnError sends a
                // missing module into the catch below.
                System.Type convert = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", throwOnError: true);
                var loadImage = convert.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                // On a failed decode the empty texture is destroyed so it does not linger.
                if (!(bool)loadImage.Invoke(null, new object[] { tex, bytes, false }))
                {
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }
                return tex;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[{_etiqueta}] No se pudo cargar {recurso}: {e.Message}");
                return null;
            }
        }

        public byte[] Bytes(string recurso)
        {
            using var stream = _ensamblado.GetManifestResourceStream(recurso);
            // A missing resource returns null without a warning here; Textura logs that case.
            if (stream == null) return null;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        private readonly Assembly _ensamblado;
        private readonly string _etiqueta;
        /// <summary>
        /// There is no eviction, so sprites stay referenced for as long as this instance lives.
        /// </summary>
        private readonly Dictionary<string, Sprite> _cache = new Dictionary<string, Sprite>();
    }
}
