// Stand-in for Valheim's TerrainModifier (assembly_valheim): the ground paint kinds.
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }

    // How the modifier levels, smooths and paints the ground around it (kept as set).
    public bool m_level;
    public float m_levelRadius = 2f;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;
    public bool m_paintCleared = true;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;
    public float m_paintStrength = 1f;
    public bool m_playerModifiction;
}
