using UnityEngine;

namespace PRIRONOR.Paso
{
    // Polvo del suelo (fx_land) al usar la habilidad.
    public static class PolvoPaso
    {
        public static void Soltar(Vector3 pos)
        {
            // Without a ZNetScene or the fx_land prefab, no dust is spawned and no error is
            // raised.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_land") : null;
            if (prefab != null)
                Object.Instantiate(prefab, pos, Quaternion.identity);
        }
    }
}
