// Stand-in for Unity's SceneManager: the host runs one scene, so nothing is loaded or switched.
namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Empty here; Unity's SceneManager also has LoadScene and GetActiveScene.
    /// </summary>
    public static class SceneManager
    {
    }
}
