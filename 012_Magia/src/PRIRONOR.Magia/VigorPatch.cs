using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia;

// El vigor multiplica la salud que da la comida.
[HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
[HarmonyPriority(Priority.Low)]   // el resto de SEs suben la comida: el vigor se calcula el último
public static class VigorPatch
{
    private static void Postfix(Player __instance, ref float hp)
    {
        if (__instance != Player.m_localPlayer) return;
        // A Value of 25 turns 100 food health into 125. Only the local player is affected.
        if (__instance.GetSEMan().GetStatusEffect("MT_Vigor".GetStableHashCode()) is SE_Vigor v)
            hp *= 1f + v.Value / 100f;
    }
}
