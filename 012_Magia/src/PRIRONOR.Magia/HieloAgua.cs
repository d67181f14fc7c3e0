/*
 * Lays a temporary sheet of ice over water. Freeze walks a grid of points inside a circle at the
 * zone's water level and places a flat cube wherever the water is deep enough. It parents all the
 * cubes to one holder object. The holder carries a Deshielo component, which destroys it with
 * every child once the given time passes. The ice material is looked up among the scene prefabs on
 * first use and cached for every later call.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Magia
{
    public static class HieloAgua
    {
        /// <summary>
        /// Grid spacing in metres. It is also each cube's width and depth, so neighbouring cubes
        /// touch edge to edge.
        /// </summary>
        private const float Paso = 2.5f;
        /// <summary>
        /// Ice material shared by every cube. Mat builds it on first use, and it is kept for later
        /// casts.
        /// </summary>
        private static Material _mat;

        /// <summary>Freezes the water inside the area: one small ice cube per free point.</summary>
        public static int Freeze(Vector3 center, float radius, float seconds)
        {
            // Without the zone system there is no water level to read, so nothing is created and
            // zero is returned.
            if (ZoneSystem.instance == null) return 0;
            var level = ZoneSystem.instance.m_waterLevel;
            var padre = new GameObject("MT_HieloAgua");
            int capa = LayerMask.NameToLayer("static_solid");
            int count = 0;
            for (float dx = -radius; dx <= radius; dx += Paso)
                for (float dz = -radius; dz <= radius; dz += Paso)
                {
                    // Clips the square grid to the circle. With radius 5 the offsets on each axis
                    // are -5, -2.5, 0, 2.5 and 5. A corner point such as (5, 5) is skipped because
                    // 50 > 25.
                    if (dx * dx + dz * dz > radius * radius) continue;
                    var spot = new Vector3(center.x + dx, level, center.z + dz);
                    // Skips points where the water is shallower than 0.4 m, which includes ground
                    // that is at or above the surface.
                    if (level - ZoneSystem.instance.GetGroundHeight(spot) < 0.4f) continue;
                    var cubo = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    cubo.name = "MT_Hielo";
                    // NameToLayer returns -1 when no layer has that name, and then the cube keeps
                    // its default layer.
                    if (capa >= 0) cubo.layer = capa;
                    cubo.transform.SetParent(padre.transform, false);
                    // The 0.4 m thick slab is centred 0.15 m below the surface, so its top sits
                    // 0.05 m above the water.
                    cubo.transform.position = new Vector3(spot.x, level - 0.15f, spot.z);
                    cubo.transform.localScale = new Vector3(Paso, 0.4f, Paso);
                    var r = cubo.GetComponent<Renderer>();
                    r.sharedMaterial = Mat();
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    count++;
                }
            // When no point in the circle has deep enough water, the empty holder is removed at
            // once and zero is returned, so no thaw timer is left behind.
            if (count == 0) { Object.Destroy(padre); return 0; }
            // The thaw time is absolute, in Time.time seconds, and Deshielo compares against it
            // every frame.
            padre.AddComponent<Deshielo>().Until = Time.time + seconds;
            return count;
        }

        /// <summary>The game's own ice material, copied from the material of any prefab that uses ice.</summary>
        private static Material Mat()
        {
            // The search below runs only until a material is cached; after that every call returns
            // the same instance.
            if (_mat != null) return _mat;
            if (ZNetScene.instance != null)
                foreach (var go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) continue;
                    foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        var src = r.sharedMaterial;
                        if (src == null) continue;
                        var n = src.name.ToLowerInvariant();
                        // Takes the first mesh material whose lower-case name starts with "ice" or
                        // contains "_ice" or " ice". Which one is found depends on the order of
                        // the prefab list.
                        if (!n.StartsWith("ice") && !n.Contains("_ice") && !n.Contains(" ice")) continue;
                        // A new Material built from the source is a copy, so the cubes do not
                        // share the prefab's own material object.
                        _mat = new Material(src);
                        MTMagiaPlugin.Log.LogInfo("Cero Absoluto: material de hielo " + src.name + " (" + go.name + ")");
                        return _mat;
                    }
                }
            // Fallback when no prefab matches: a translucent light-blue material on a white
            // texture.
            _mat = Vfx.NewMaterial(Texture2D.whiteTexture, new Color(0.6f, 0.85f, 1f, 0.6f));
            MTMagiaPlugin.Log.LogInfo("Cero Absoluto: sin material de hielo del juego, uso uno azul");
            return _mat;
        }

        /// <summary>When the time passes it cracks in pieces and disappears.</summary>
        private class Deshielo : MonoBehaviour
        {
            public float Until;
            private void Update()
            {
                // Does nothing until the stored time is reached.
                if (Time.time < Until) return;
                int i = 0;
                // Plays the shattering effect only on every fourth cube (children 0, 4, 8 and so
                // on). Destroying the holder afterwards removes all of its cubes with it.
                foreach (Transform cubo in transform)
                    if (i++ % 4 == 0) Fx.Visual("vfx_ice_destroyed", cubo.position, 1f);
                Destroy(gameObject);
            }
        }
    }
}
