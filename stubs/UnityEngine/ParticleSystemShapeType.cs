// Stand-in for Unity's ParticleSystemShapeType.
namespace UnityEngine
{
    public enum ParticleSystemShapeType
    {
        /// <summary>
        /// Unity's obsolete values 1, 3, 7, 9 and 11 are absent here.
        /// </summary>
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        ConeVolume = 8,
        Circle = 10,
        SingleSidedEdge = 12,
        MeshRenderer = 13,
        SkinnedMeshRenderer = 14,
        BoxShell = 15,
        BoxEdge = 16,
        Donut = 17,
        Rectangle = 18,
        Sprite = 19,
        SpriteRenderer = 20
    }
}
