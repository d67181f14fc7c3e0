// Stand-in for Valheim's TerrainModifier (assembly_valheim): the ground paint kinds.
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }
}
