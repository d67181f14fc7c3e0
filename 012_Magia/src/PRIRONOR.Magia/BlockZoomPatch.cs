using HarmonyLib;
using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Magia
{
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    public static class BlockZoomPatch
    {
        // Alt + wheel browses the grimoire spinner, so the scroll is zeroed then and the camera doesn't also zoom. While the spinner itself reads the wheel, the value passes through.
        private static void Postfix(ref float __result)
        {
            // The spinner's own call must get the real value. A zero scroll needs no change.
            if (Caster.ReadingWheel || __result == 0) return;
            // With no local player, the wheel always passes through.
            if (Player.m_localPlayer == null) return;
            if (ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false)) __result = 0;
        }
    }
}
