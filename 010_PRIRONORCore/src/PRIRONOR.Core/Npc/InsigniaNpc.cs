using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    /// Lo pone el paquete del clan. Cualquiera de los suyos la lee: el propio, el jefe, el pack Grupos.

    public class InsigniaNpc : MonoBehaviour
    {
        public Sprite Icono;

        public static Sprite De(Character c)
        {
            if (c == null) return null;
            var n = c.GetComponent<InsigniaNpc>();
            return n != null ? n.Icono : null;
        }
    }
}
