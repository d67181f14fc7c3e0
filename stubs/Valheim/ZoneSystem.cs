// Stand-in for Valheim's ZoneSystem (assembly_valheim): sea level, ground height and the world's global keys.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    // The ground is the world generator's flat land, raised or lowered where terrain operations changed its heightmap.
    public float GetGroundHeight(Vector3 p)
    {
        float altura = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : m_waterLevel;
        Heightmap hm = Heightmap.FindHeightmap(p);
        TerrainComp cambios = hm != null ? hm.GetComponent<TerrainComp>() : null;
        return cambios != null ? altura + cambios.GetHeightDelta(p) : altura;
    }

    // The height of what stands solid under p (ground, pieces, rock), looking down from heightMargin above it.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        Vector3 desde = new Vector3(p.x, p.y + heightMargin, p.z);
        if (Physics.Raycast(desde, Vector3.down, out RaycastHit hit, heightMargin * 2f + 1000f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle")))
            height = Mathf.Max(height, hit.point.y);
        return true;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());

    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return WorldGenerator.instance != null;
    }

    // Solid ground under the point: the land (placed pieces are not solid ground in the stand-in).

    // The world's locations: which location stands in which zone. The stand-in world places none of its own.
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public float m_exteriorRadius = 10f;
        // Where and how many the world's generation places (ZoneSystem.GenerateLocations).
        public Heightmap.Biome m_biome;
        public int m_quantity;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    public Dictionary<Vector2i, LocationInstance>.ValueCollection GetLocationList() => m_locationInstances.Values;

    // The vanilla locations the world's generation places (ArranqueJuego fills it from its list, kind `location`).
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    // As the game does when it makes the world: each location in as many zones of its biome as its quantity, the zones
    // drawn from the world's seed and the location's name; one location a zone, inside the zone clear of its edges.
    // Only the records are placed (the locations' contents are not in the stand-in); the flat world is all there, so placed.
    public void GenerateLocations()
    {
        if (WorldGenerator.instance == null) return;
        const int zonas = (int)(WorldGenerator.RadioMundo / 64f);
        foreach (ZoneLocation l in m_locations)
        {
            System.Random azar = new System.Random(WorldGenerator.instance.GetSeed() + l.m_prefabName.GetStableHashCode());
            int puestos = 0;
            for (int intento = 0; intento < 100000 && puestos < l.m_quantity; intento++)
            {
                Vector2i zona = new Vector2i(azar.Next(-zonas, zonas + 1), azar.Next(-zonas, zonas + 1));
                float margen = Mathf.Max(0f, 32f - l.m_exteriorRadius);
                Vector3 p = new Vector3(zona.x * 64f + ((float)azar.NextDouble() * 2f - 1f) * margen, 0f,
                    zona.y * 64f + ((float)azar.NextDouble() * 2f - 1f) * margen);
                if (m_locationInstances.ContainsKey(zona) || (WorldGenerator.instance.GetBiome(p) & l.m_biome) == 0) continue;
                p.y = GetGroundHeight(p);
                m_locationInstances[zona] = new LocationInstance { m_location = l, m_position = p, m_placed = true };
                puestos++;
            }
        }
    }
}
