/*
 * A Harmony postfix on CharacterDrop.GenerateDropList. When the creature's last recorded hit dealt
 * fire damage, it swaps raw meat and fish in the finished drop list for their cooked prefabs,
 * keeping each stack size.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // Si el último golpe llevaba fuego, la carne cruda cae ya asada.
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    public static class CookedDropPatch
    {
        /// <summary>
        /// Keys are matched against the exact name of the dropped prefab. Several raw fish all map
        /// to the same cooked fish.
        /// </summary>
        private static readonly Dictionary<string, string> Cooked =
            new Dictionary<string, string>
            {
                { "RawMeat", "CookedMeat" },
                { "DeerMeat", "CookedDeerMeat" },
                { "NeckTail", "NeckTailGrilled" },
                { "WolfMeat", "CookedWolfMeat" },
                { "LoxMeat", "CookedLoxMeat" },
                { "SerpentMeat", "SerpentMeatCooked" },
                { "HareMeat", "CookedHareMeat" },
                { "ChickenMeat", "CookedChickenMeat" },
                { "BugMeat", "CookedBugMeat" },
                { "AsksvinMeat", "CookedAsksvinMeat" },
                { "VoltureMeat", "CookedVoltureMeat" },
                { "MooseMeat", "CookedMooseMeat" },
                { "BjornMeat", "CookedBjornMeat" },
                { "BoneMawSerpentMeat", "CookedBoneMawSerpentMeat" },
                { "SealBlubber", "CookedSealBlubber" },
                { "Fish1", "FishCooked" },
                { "Fish2", "FishCooked" },
                { "Fish3", "FishCooked" },
                { "Fish5", "FishCooked" },
                { "Fish6", "FishCooked" },
                { "Fish7", "FishCooked" },
                { "Fish8", "FishCooked" },
                { "Fish9", "FishCooked" }
            };

        private static void Postfix(CharacterDrop __instance,
            List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null || ObjectDB.instance == null)
            {
                return;
            }
            var character = __instance.GetComponent<Character>();
            HitData golpe = character != null
                ? PRIRONOR.Core.Campos.UltimoGolpe.Invoke(character)
                : null;
            // Any fire damage above zero counts, however small; a hit with no fire leaves the
            // drops raw.
            if (golpe == null || golpe.m_damage.m_fire <= 0f)
            {
                return;
            }
            // Entries are replaced in place, so the order and the count of the list stay the same.
            for (int i = 0; i < __result.Count; i++)
            {
                if (Cooked.TryGetValue(__result[i].Key.name, out string asado))
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(asado);
                    // If the cooked prefab is missing, the raw drop stays.
                    if (prefab != null)
                    {
                        // KeyValuePair cannot be changed, so a new pair is built that keeps the
                        // original amount.
                        __result[i] = new KeyValuePair<GameObject, int>(prefab, __result[i].Value);
                    }
                }
            }
        }
    }
}
