// Stand-in for Unity's SceneManagement namespace.
namespace UnityEngine.SceneManagement
{
}
