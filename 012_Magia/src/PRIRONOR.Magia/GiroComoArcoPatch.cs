using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia;

// mientras se conjura con foco, el personaje gira siempre con la cámara.
[HarmonyPatch(typeof(Player), nameof(Player.AlwaysRotateCamera))]
public static class GiroComoArcoPatch
{
    private static void Postfix(Player __instance, ref bool __result)
    {
        // This only turns false into true. It never forces a rotation off that the game had
        // already turned on.
        if (!__result && __instance == Player.m_localPlayer && Caster.IsActiveCasting && Focus.HasFocus(__instance))
            __result = true;
    }
}
