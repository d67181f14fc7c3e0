using UnityEngine;

namespace PRIRONOR
{
    /// <summary>Efectos de partículas compartidos.</summary>
    public static class Magia_FxBridge
    {
        /// <summary>Polvo de aterrizaje en la posición dada (si el prefab existe).</summary>
        public static void Dust(Vector3 pos)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_land") : null;
            if (prefab != null)
                Object.Instantiate(prefab, pos, Quaternion.identity);
        }
    }
}
