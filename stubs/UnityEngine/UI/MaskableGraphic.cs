// Stand-in for Unity's UI MaskableGraphic.
namespace UnityEngine.UI
{
    /// <summary>
    /// Empty here; Unity's MaskableGraphic also has the maskable switch.
    /// </summary>
    public abstract class MaskableGraphic : Graphic
    {
    }
}
