using System.Collections;
using HarmonyLib;
using PRIRONOR.Core.Barra;
using UnityEngine;

namespace PRIRONOR.Espada
{
    // Estocada en postura: con la postura de estocada activa, el ataque secundario lanza la estocada
    // un instante después.
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class EstocadaSecundarioPatch
    {
        static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // Only a secondary attack that really started, made by the local player, can schedule
            // the thrust. Other humanoids and remote players are ignored.
            if (!__result || !secondaryAttack || !(__instance is Player p) || p != Player.m_localPlayer)
                return;
            if (p.GetSEMan() is SEMan se && se.HaveStatusEffect(SE_PosturaEstocada.Hash))
                p.StartCoroutine(Lanzar(p));
        }

        static IEnumerator Lanzar(Player p)
        {
            // The player can die or be destroyed during the 0.15 s wait, so this is checked again
            // before the thrust.
            yield return new WaitForSeconds(0.15f);
            if (p != null && !p.IsDead()) EstocadaPostura.Intentar(p);
        }
    }
}
