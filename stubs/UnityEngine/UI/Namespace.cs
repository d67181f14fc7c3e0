// Stand-in for Unity's UI namespace (uGUI).
namespace UnityEngine.UI
{
}
