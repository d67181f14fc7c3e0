using System;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    // Eventos del core para que otros mods reaccionen a lo que hacen los NPC, sin
    // depender de ellos: el suscriptor recibe el personaje y decide.
    public static class EventosNpc
    {
        // El NPC lanzó un token: recibe quién lo lanzó y el nombre del token.
        public static event Action<Character, string> AlLanzar;

        // El NPC curó a alguien. El suscriptor decide qué hacer; este evento solo
        // dice "ocurrió".
        public static event Action<Character, Character> AlCurar;

        /// <summary>
        /// A throwing subscriber is logged instead of reaching the NPC code, but the subscribers
        /// after it in the list do not run. objetivo may be null.
        /// </summary>
        public static void Curo(Character quien, Character objetivo)
        {
            if (AlCurar == null || quien == null)
                return;
            try { AlCurar(quien, objetivo); }
            catch (Exception e) { AvisoUnaVez.Log("EventosNpc.AlCurar", e); }
        }

        // El NPC consumió algo: recibe quién y el objeto.
        public static event Action<Character, string> AlConsumir;

        public static void Lanzo(Character quien, string nombreToken)
        {
            // A null or empty token name raises nothing.
            if (AlLanzar == null || quien == null || string.IsNullOrEmpty(nombreToken))
                return;
            try { AlLanzar(quien, nombreToken); }
            catch (Exception e) { AvisoUnaVez.Log("EventosNpc.AlLanzar", e); }
        }

        /// <summary>
        /// Unlike Lanzo, a null or empty objeto is still passed to subscribers.
        /// </summary>
        public static void Consumio(Character quien, string objeto)
        {
            if (AlConsumir == null || quien == null)
                return;
            try { AlConsumir(quien, objeto); }
            catch (Exception e) { AvisoUnaVez.Log("EventosNpc.AlConsumir", e); }
        }
    }
}
