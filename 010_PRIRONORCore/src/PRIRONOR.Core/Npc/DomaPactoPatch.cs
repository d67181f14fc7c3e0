using HarmonyLib;
using PRIRONOR.Core.Modelos;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    // Un animal salvaje no toma por enemigo a un compañero que tiene el sello de respetar.
    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
    public static class DomaPactoPatch
    {
        static void Postfix(BaseAI __instance, ref Character __result)
        {
            if (__result == null || !DomaNpc.Respeta(__result)) return;
            // The enemy is dropped only when the searcher itself counts as wild; any other
            // searcher keeps the enemy FindEnemy chose.
            if (DomaNpc.Salvaje(__instance.GetComponent<Character>())) __result = null;
        }
    }
}
