/*
 * Holds two pure rules: which emote names are held as loops, and whether danger interrupts,
 * repeating the interruption only while resting.
 */
namespace PRIRONOR.Core.Npc
{
    public static class OcioRules
    {
        public static bool EsBucle(string gesto)
        {
            return gesto == "sit" || gesto == "rest" || gesto == "relax" || gesto == "kneel";
        }

        public static bool Interrumpir(bool peligro, bool yaInterrumpido, bool reposando)
        {
            return peligro && (!yaInterrumpido || reposando);
        }
    }
}
