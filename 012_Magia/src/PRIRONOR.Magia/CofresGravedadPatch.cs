/*
 * A Harmony postfix runs after a container fills its default loot. For the chest prefabs listed
 * here, it adds one gravity scroll with a chance taken from the plugin's config.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // A veces deja un pergamino de gravedad en ciertos cofres.
    [HarmonyPatch(typeof(Container), "AddDefaultItems")]
    public static class CofresGravedadPatch
    {
        private static readonly string[] Cofres =
        {
            "TreasureChest_mountaincave", "TreasureChest_mountains",
            "TreasureChest_plainsfortress_hildir",
            "TreasureChest_plains_stone", "TreasureChest_dvergrtower",
            "TreasureChest_dvergrtown", "TreasureChest_charredfortress"
        };

        private static void Postfix(Container __instance)
        {
            // Quita el sufijo "(Clone)" que el cofre lleva al instanciarse.
            string nombre = __instance.gameObject.name.Replace("(Clone)", "").Trim();
            // Random.value is a number from 0 to 1, so a config value of 0.1 skips about 90% of
            // the time. Chests not on the list are never touched.
            if (System.Array.IndexOf(Cofres, nombre) < 0 ||
                Random.value > MTMagiaPlugin.CofreGravedad.Value)
            {
                return;
            }
            // If ObjectDB is not ready yet or the item is not registered, nothing is added.
            var prefab = ObjectDB.instance?.GetItemPrefab("MT_PergaminoGravedad");
            if (prefab != null)
            {
                __instance.GetInventory().AddItem(prefab, 1);
            }
        }
    }
}
