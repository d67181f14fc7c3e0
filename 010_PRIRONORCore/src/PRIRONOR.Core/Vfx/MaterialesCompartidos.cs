using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace PRIRONOR.Core.Vfx
{
    // UN material de partículas por textura+blend+cola en todo el juego:
    // cada ParticleSystem con sharedMaterial propio es un drawcall aparte.
    public static class MaterialesCompartidos
    {
        private static readonly Dictionary<long, Material> Cache = new Dictionary<long, Material>();

        public static Material Particulas(bool aditivo, Texture textura, int cola = -1)
        {
            // The instance ID is shifted left by 20, cola+1 by 1, and the blend flag takes bit 0.
            // With ID 5, cola -1 and additive, the key is 5242880 ^ 0 ^ 1 = 5242881. A null
            // texture uses ID 0.
            long key = ((long)(textura != null ? textura.GetInstanceID() : 0) << 20) ^ (long)(cola + 1) << 1 ^ (aditivo ? 1L : 0);
            // A cached material that has since been destroyed is created again.
            if (Cache.TryGetValue(key, out Material cacheado) && cacheado != null) return cacheado;
            Shader sh = Shader.Find(aditivo ? "Legacy Shaders/Particles/Additive" : "Legacy Shaders/Particles/Alpha Blended")
                     ?? Shader.Find("Sprites/Default");
            // DontUnloadUnusedAsset keeps the material alive through unused-asset unloads, so the
            // cache never hands back a dead material.
            Material mat = new Material(sh) { mainTexture = textura, hideFlags = HideFlags.DontUnloadUnusedAsset };
            // A cola of -1 keeps the shader's own queue.
            if (cola >= 0) mat.renderQueue = cola;
            Cache[key] = mat;
            return mat;
        }

        private static Shader _shaderSolido;
        public static Shader ShaderSolidoSeguro()
        {
            // The first shader found is kept for good. If none is found, null is returned and the
            // search runs again on the next call.
            if (_shaderSolido != null) return _shaderSolido;
            // Intento 1 nombres conocidos.
            _shaderSolido = Shader.Find("Custom/Piece")
                          ?? Shader.Find("Custom/Lit")
                          ?? Shader.Find("Sprites/Default")
                          ?? Shader.Find("Unlit/Texture");
            // Intento 2 shader real de las armas base via PrefabManager.
            if (_shaderSolido == null && PrefabManager.Instance != null)
            {
                GameObject club = PrefabManager.Instance.GetPrefab("Club");
                Renderer r = club?.GetComponentInChildren<Renderer>(true);
                // Any missing link in this chain leaves the result null.
                _shaderSolido = r?.sharedMaterial?.shader;
            }
            return _shaderSolido;
        }

        // Material sólido: copia de la plantilla o, sin ella, con el shader seguro.
        public static Material CrearMaterialSolido(Material plantilla = null)
        {
            if (plantilla != null) return new Material(plantilla);
            Shader sh = ShaderSolidoSeguro();
            return sh != null ? new Material(sh) : null;
        }
    }
}
