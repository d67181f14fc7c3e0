// Stand-in for Unity's UI Outline effect: a Shadow drawn on every side.
namespace UnityEngine.UI
{
    public class Outline : Shadow
    {
    }
}
