// Stand-in for Unity's Cursor: keeps whether it is shown and how it is locked.
namespace UnityEngine
{
    public static class Cursor
    {
        private static bool s_visible = true;
        private static CursorLockMode s_lockState = CursorLockMode.None;

        public static bool visible
        {
            get { return s_visible; }
            set { s_visible = value; }
        }

        public static CursorLockMode lockState
        {
            get { return s_lockState; }
            set { s_lockState = value; }
        }
    }
}
