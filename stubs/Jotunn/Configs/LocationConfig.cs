// Stand-in for Jotunn's LocationConfig.
namespace Jotunn.Configs
{
    public class LocationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public int Quantity { get; set; }
        public bool Priotized { get; set; }
        public float ExteriorRadius { get; set; }
        public bool ClearArea { get; set; }
        public bool RandomRotation { get; set; } = true;
        public float MinAltitude { get; set; }
        public float MaxTerrainDelta { get; set; } = 2f;
        public float MinDistanceFromSimilar { get; set; }
        public Heightmap.BiomeArea BiomeArea { get; set; } = Heightmap.BiomeArea.Everything;
        public float MaxAltitude { get; set; } = 1000f;
        public bool InForest { get; set; }
        public bool SlopeRotation { get; set; }
    }
}
