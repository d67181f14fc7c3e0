// Stand-in for Valheim's TerrainOp (assembly_valheim): a one-shot ground change; on Awake it is applied to the
// heightmap under it and the object goes away.
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    [System.Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;

        // Raising (or lowering, with a negative delta) the ground around the point: full at the centre, less towards the radius.
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower = 1f;
        public float m_raiseDelta;
    }

    public Settings m_settings = new Settings();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Heightmap hm = Heightmap.FindHeightmap(transform.position);
        if (hm != null)
            hm.GetAndCreateTerrainCompiler().ApplyOperation(this);
        Object.Destroy(gameObject);
    }
}
