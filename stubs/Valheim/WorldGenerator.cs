// Stand-in for Valheim's WorldGenerator (assembly_valheim): a plain deterministic world. Flat land a little above
// the sea, biomes in rings around the origin (Meadows in the middle), open ocean past the world's edge.
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    // Height of the land (the sea is at ZoneSystem.m_waterLevel = 30; world placements want dry land a few metres above it) and of the sea floor.
    internal const float AlturaSuelo = 36f;
    internal const float AlturaFondo = 10f;
    internal const float RadioMundo = 10000f;

    public WorldGenerator()
    {
        instance = this;
    }

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        if (r > RadioMundo)
            return Heightmap.Biome.Ocean;
        if (r < 1500f) return Heightmap.Biome.Meadows;
        if (r < 3000f) return Heightmap.Biome.BlackForest;
        if (r < 4500f) return Heightmap.Biome.Swamp;
        if (r < 6000f) return Heightmap.Biome.Mountain;
        if (r < 7500f) return Heightmap.Biome.Plains;
        if (r < 9000f) return Heightmap.Biome.Mistlands;
        return wy >= 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
    }

    public Heightmap.Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        return GetBiome(point.x, point.z, oceanLevel, waterAlwaysOcean);
    }

    public float GetHeight(float wx, float wy)
    {
        return GetBiome(wx, wy) == Heightmap.Biome.Ocean ? AlturaFondo : AlturaSuelo;
    }

    // The stand-in world is the same for every seed: its seed is the world name's hash, as the game derives it.
    public int GetSeed() => ZNet.NombreMundo.GetStableHashCode();
}
