// Stand-in for Valheim's Heightmap (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}
