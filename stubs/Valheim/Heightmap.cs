// Stand-in for Valheim's Heightmap (assembly_valheim): the ground under a square of the world. Its height comes
// from WorldGenerator; terrain operations land on its TerrainComp.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    // Side of the covered square = m_width * m_scale, centred on the object.
    public int m_width = 64;
    public float m_scale = 1f;

    private void Awake()
    {
        s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in s_heightmaps)
            if (hm != null && hm.Cubre(point))
                return hm;
        return null;
    }

    private bool Cubre(Vector3 point)
    {
        float mitad = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return point.x >= c.x - mitad && point.x <= c.x + mitad && point.z >= c.z - mitad && point.z <= c.z + mitad;
    }

    public Biome GetBiome(Vector3 point)
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point.x, point.z) : Biome.None;
    }

    // Lava only lies in the Ashlands.
    public bool IsLava(Vector3 worldPos, float lavaValue = 0.6f)
    {
        return GetBiome(worldPos) == Biome.AshLands;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = GetComponent<TerrainComp>();
        if (comp == null)
            comp = gameObject.AddComponent<TerrainComp>();
        return comp;
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap hm = FindHeightmap(point);
        if (hm != null) return hm.GetBiome(point);
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point.x, point.z) : Biome.None;
    }
}
