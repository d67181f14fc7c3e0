using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    /// <summary>Rol explícito del NPC aventurero, guardado en su ZDO.</summary>
    public static class RolNpc
    {
        public const string Zdo = "mt_rol";
        public const int Cualquiera = -1;                                     // sin rol: el de siempre, por semilla
        public const int Total = 5;                                           // los cinco roles rellenos

        /// <summary>-1 si no hay rol elegido; el índice de MochilaRules.RolAventurero si lo hay.</summary>
        public static int Elegido(ZDO z)
        {
            return z != null ? Valido(z.GetInt(Zdo, Cualquiera)) : Cualquiera;
        }

        /// <summary>El rol de la mochila: el elegido, o el de siempre si no se ha elegido.</summary>
        public static MochilaRules.RolAventurero De(ZDO z)
        {
            int rol = Elegido(z);
            return rol >= 0 ? (MochilaRules.RolAventurero)rol : MochilaRules.Rol(SemillaNpc.De(z));
        }

        public static void Fijar(ZDO z, int rol)
        {
            if (z != null && Valido(rol) >= 0) z.Set(Zdo, rol);
        }

        private static int Valido(int r) => r >= 0 && r < Total ? r : Cualquiera;
    }
}
