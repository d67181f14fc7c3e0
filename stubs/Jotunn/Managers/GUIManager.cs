// Stand-in for Jotunn's GUIManager: the host draws (IMGUI is recorded), so it is not headless; BlockInput keeps the block count.
namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static int _bloqueos;

        /// <summary>True while some mod blocks the game's input (BlockInput(true) not yet released).</summary>
        internal static bool InputBlocked => _bloqueos > 0;

        /// <summary>
        /// Fixed false; Jotunn checks for headless.
        /// </summary>
        public static bool IsHeadless()
        {
            return false;
        }

        public static void BlockInput(bool state)
        {
            if (state)
                _bloqueos++;
            else if (_bloqueos > 0)
                _bloqueos--;
        }
    }
}
