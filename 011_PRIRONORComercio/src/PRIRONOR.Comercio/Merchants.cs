using HarmonyLib;
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Modelos;

namespace PRIRONOR.Comercio
{
    /// <summary>Perfil de comercio del vendedor ambulante del juego.</summary>
    public static class MercaderValheim
    {
        /// <summary>
        /// Food and materials are paid at full affinity as its trade. Other categories are paid at
        /// 0.45, with up to 2000 gold on hand.
        /// </summary>
        public static readonly PerfilComercio Ambulante = new PerfilComercio
        {
            Id = "valheim_mercader",
            NombreKey = "com_traveling_trader",
            Oficio = new[] { Categoria.Comida, Categoria.Material },
            Afinidad = 0.45f,
            OroMaximo = 2000
        };
    }

    /// <summary>Añade el componente de comercio al vendedor ambulante al arrancar.</summary>
    [HarmonyPatch(typeof(Trader), "Start")]
    public static class MercaderValheimAlta
    {
        static void Postfix(Trader __instance)
        {
            if (__instance != null) ComercianteNpc.Agregar(__instance.gameObject, MercaderValheim.Ambulante);
        }
    }

    /// <summary>La interacción alternativa (sin mantener pulsado) abre el comercio;
    /// si se abre, se salta la interacción del juego.</summary>
    [HarmonyPatch(typeof(Trader), "Interact")]
    public static class MercaderValheimInteract
    {
        static bool Prefix(Trader __instance, Humanoid __0, bool __1, bool __2, ref bool __result)
        {
            // __0 is the user, __1 is hold and __2 is alt. Only a plain alt press by a Player is
            // taken over; anything else runs the game's interaction.
            if (!__2 || __1 || __0 as Player == null) return true;
            var npc = __instance.GetComponent<ComercianteNpc>();
            if (npc == null) return true;
            __result = npc.Abrir(__0 as Player);
            // The game's Interact is skipped only when the trade window actually opened.
            return !__result;
        }
    }

    /// <summary>Agrega la palabra comerciar en el prompt del Vendedor ambulante.</summary>
    [HarmonyPatch(typeof(Trader), "GetHoverText")]
    public static class MercaderValheimHover
    {
        static void Postfix(Trader __instance, ref string __result)
        {
            // Only traders that got a ComercianteNpc in Start show the extra hint.
            if (__instance != null && __instance.GetComponent<ComercianteNpc>() != null)
                __result = __result + "\n[<color=yellow><b>L.Shift + " + PRIRONOR.Core.TeclasHover.Usar + "</b></color>] " + Tr.Get("com_sell_anything");
        }
    }
}
