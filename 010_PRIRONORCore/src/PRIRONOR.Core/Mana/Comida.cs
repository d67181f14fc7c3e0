/*
 * Lets the player hold more food items than the game's three, using a configured count clamped to
 * 3..8. Two transpilers rewrite Player.CanEat and Player.EatFood so that each literal 3 loads
 * Max() instead. A Hud Awake postfix clones the last food bar, icon and timer entries so the HUD
 * has as many rows as Max(). The HUD is left alone when ModCompat reports that another mod owns
 * it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using PRIRONOR.Core.Compat;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Core.Mana;

public static class Comida
{
    public static int Max()
    {
        // A config value of 10 gives 8 and a value of 1 gives 3.
        return Mathf.Clamp(CoreConfig.RanurasComida.Value, 3, 8);
    }

    // El literal 3 de Player.CanEat y Player.EatFood pasa a ser una llamada a Max().
    public static IEnumerable<CodeInstruction> ReplaceThree(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo? max = AccessTools.Method(typeof(Comida), nameof(Max));
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Ldc_I4_3)
            {
                // MoveLabelsFrom keeps any branch that targeted the replaced ldc.i4.3 pointing at
                // the new call; without it those jumps would lose their target.
                yield return new CodeInstruction(OpCodes.Call, max).MoveLabelsFrom(instruction);
            }
            else
            {
                yield return instruction;
            }
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.CanEat), MethodType.Normal)]
public static class CanEatSlotsPatch
{
    /// <summary>
    /// Harmony finds this method by its name Transpiler and passes the original CanEat body.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> i)
    {
        return Comida.ReplaceThree(i);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.EatFood), MethodType.Normal)]
public static class EatFoodSlotsPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> i)
    {
        return Comida.ReplaceThree(i);
    }
}

// El HUD de comida gana filas hasta el número de ranuras configurado, siguiendo el paso de las existentes.
[HarmonyPatch(typeof(Hud), "Awake")]
[HarmonyPriority(HarmonyLib.Priority.Last)]
public static class FoodHudPatch
{
    /// <summary>
    /// Runs at the last priority so that other Awake postfixes have already built the arrays it
    /// extends.
    /// </summary>
    private static void Postfix(Hud __instance)
    {
        if (ModCompat.FoodHudTaken)
        {
            return;
        }
        int max = Comida.Max();
        // At least two entries are needed to measure the spacing between rows; an array already at
        // max is left as is.
        if (__instance.m_foodIcons == null || __instance.m_foodIcons.Length >= max || __instance.m_foodIcons.Length < 2)
        {
            return;
        }
        if (__instance.m_foodBars == null || __instance.m_foodTime == null)
        {
            return;
        }
        try
        {
            // All three arrays are built before any is assigned, so an exception leaves the HUD's
            // fields unchanged.
            Image[] bars = Extend(__instance.m_foodBars, max);
            Image[] icons = Extend(__instance.m_foodIcons, max);
            TMP_Text[] times = Extend(__instance.m_foodTime, max);
            __instance.m_foodBars = bars;
            __instance.m_foodIcons = icons;
            __instance.m_foodTime = times;
        }
        catch (System.Exception e)
        {
            MTCorePlugin.Log.LogWarning("HUD de comida modificado por otro mod; no se añaden iconos extra (" + e.Message + ")");
        }
    }

    private static T[] Extend<T>(T[] arr, int max) where T : Component
    {
        var lista = arr.ToList();
        // The casts throw if an element is not a RectTransform; the caller catches that.
        var ultimo = (RectTransform)arr[arr.Length - 1].transform;
        var penultimo = (RectTransform)arr[arr.Length - 2].transform;
        // Spacing is the offset between the last two existing rows, repeated for each new row.
        Vector2 paso = ultimo.anchoredPosition - penultimo.anchoredPosition;
        while (lista.Count < max)
        {
            // Each new row is a clone of the last existing row, placed under the same parent.
            var nuevo = UnityEngine.Object.Instantiate(arr[arr.Length - 1], ultimo.parent);
            ((RectTransform)nuevo.transform).anchoredPosition = ultimo.anchoredPosition + paso * (lista.Count - arr.Length + 1);
            lista.Add(nuevo);
        }
        return lista.ToArray();
    }
}
