using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Al generar el botín de un boss de la lista, con la probabilidad de la config añade
    /// una de sus armas legendarias, elegida al azar.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    public static class ArmasLegendariasBotinPatch
    {
        private static readonly HashSet<int> Hechos = new HashSet<int>();
        private static int _frame = -1;

        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null || ObjectDB.instance == null || ArmasLegendarias.Probabilidad == null) return;
            // Strips the clone suffix so the instance name matches a boss key in Botin.
            string prefab = __instance.gameObject.name.Replace("(Clone)", "").Trim();
            string[] catalogo;
            if (!ArmasLegendarias.Botin.TryGetValue(prefab, out catalogo)) return;

            // Clearing on a new frame keeps the set from growing; repeat calls for one instance in
            // the same frame get no second roll.
            if (_frame != Time.frameCount) { _frame = Time.frameCount; Hechos.Clear(); }
            // Una sola tirada por instancia y fotograma.
            if (!Hechos.Add(__instance.GetInstanceID())) return;

            // At 1 the check always passes; at 0.5 about half of deaths add a weapon.
            if (Random.value > ArmasLegendarias.Probabilidad.Value) return;
            // The int max of Random.Range is exclusive, so each listed weapon is equally likely.
            GameObject item = ObjectDB.instance.GetItemPrefab(catalogo[Random.Range(0, catalogo.Length)]);
            if (item != null) __result.Add(new KeyValuePair<GameObject, int>(item, 1));
        }
    }
}
