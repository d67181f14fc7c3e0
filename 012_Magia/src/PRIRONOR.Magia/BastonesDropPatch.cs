/*
 * A Harmony postfix on CharacterDrop.GenerateDropList that adds extra magic loot to the list the
 * game already built. The creature is identified by its GameObject name without the "(Clone)"
 * suffix and looked up in Table. Each listed item is rolled separately, so one kill can yield
 * several entries, each a single unit. Items missing from ObjectDB are not added.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // Botín mágico extra por tipo de enemigo o jefe.
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    public static class BastonesDropPatch
    {
        /// <summary>
        /// An immutable pair: an item prefab name and its chance, from 0 to 1, for one roll.
        /// </summary>
        internal class Drop
        {
            public readonly string Item;
            public readonly float Chance;
            public Drop(string item, float chance) { Item = item; Chance = chance; }
        }

        const string P = Bastones.Pergamino, G = Bastones.Grimorio, PG = Bastones.PergaminoGravedad;

        /// <summary>
        /// Keys are creature prefab names. Bosses list the ordinary scroll at chance 1, and
        /// SeekerQueen is the only entry that gives GranGrimorio.
        /// </summary>
        internal static readonly Dictionary<string, Drop[]> Table = new Dictionary<string, Drop[]>
        {
            { "Greydwarf",          new[]{ B(P, 0.02f) } },
            { "Greydwarf_Elite",    new[]{ B(Bastones.Aprendiz, 0.02f), B(P, 0.05f) } },
            { "Greydwarf_Shaman",   new[]{ B(Bastones.Aprendiz, 0.04f), B(G, 0.01f), B(P, 0.12f) } },
            { "Skeleton",           new[]{ B(Bastones.Aprendiz, 0.01f), B(P, 0.05f) } },
            { "Skeleton_Poison",    new[]{ B(Bastones.Aprendiz, 0.02f), B(P, 0.08f) } },
            { "Ghost",              new[]{ B(Bastones.Adepto, 0.03f), B(P, 0.08f) } },
            { "Draugr",             new[]{ B(Bastones.Adepto, 0.02f), B(P, 0.05f) } },
            { "Draugr_Elite",       new[]{ B(Bastones.Adepto, 0.04f), B(P, 0.08f) } },
            { "Wraith",             new[]{ B(Bastones.Adepto, 0.05f), B(Bastones.Agua, 0.02f), B(G, 0.02f), B(P, 0.10f) } },
            { "Fenring_Cultist",    new[]{ B(Bastones.Adepto, 0.05f), B(G, 0.02f), B(P, 0.10f) } },
            { "Goblin",             new[]{ B(P, 0.03f) } },
            { "GoblinShaman",       new[]{ B(Bastones.Maestro, 0.05f), B(Bastones.Silfide, 0.02f), B(G, 0.02f), B(P, 0.12f) } },
            { "DvergerMage",        new[]{ B(Bastones.Maestro, 0.05f), B(Bastones.Rudeus, 0.02f), B(G, 0.02f), B(P, 0.10f) } },
            { "DvergerMageFire",    new[]{ B(Bastones.Maestro, 0.05f), B(G, 0.02f), B(P, 0.10f) } },
            { "DvergerMageIce",     new[]{ B(Bastones.Maestro, 0.05f), B(G, 0.02f), B(P, 0.10f) } },
            { "DvergerMageSupport", new[]{ B(Bastones.Maestro, 0.05f), B(G, 0.02f), B(P, 0.10f) } },
            { "Charred_Melee",      new[]{ B(P, 0.03f) } },
            { "Charred_Mage",       new[]{ B(Bastones.Archimago, 0.04f), B(G, 0.02f), B(P, 0.12f) } },
            { "Charred_Twitcher",   new[]{ B(Bastones.Tempestad, 0.02f), B(P, 0.05f) } },
            { "Eikthyr",            new[]{ B(P, 1f) } },
            { "gd_king",            new[]{ B(P, 1f) } },
            { "Bonemass",           new[]{ B(P, 1f) } },
            { "Dragon",             new[]{ B(P, 1f), B(PG, 0.5f), B(Bastones.AquaHeartia, 0.10f), B(Bastones.Azurith, 0.10f) } },
            { "GoblinKing",         new[]{ B(P, 1f), B(PG, 0.5f), B(Bastones.Zefiria, 0.15f) } },
            { "SeekerQueen",        new[]{ B(Bastones.GranGrimorio, 1f), B(P, 1f), B(PG, 0.3f), B(Bastones.Nihilum, 0.15f) } },
            { "Fader",              new[]{ B(P, 1f), B(Bastones.Ignivar, 0.10f), B(Bastones.Aurelia, 0.10f) } },
        };

        internal static Drop B(string item, float chance) => new Drop(item, chance);

        static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            // Without the game's list or the item database there is nothing to add to.
            if (__result == null || ObjectDB.instance == null) return;
            string key = __instance.gameObject.name.Replace("(Clone)", "").Trim();
            if (!Table.TryGetValue(key, out var drops)) return;
            foreach (var d in drops)
            {
                // pergamino raro sube con el factor de configuración
                float eff = d.Item == P ? d.Chance * MTMagiaPlugin.PergaminoProbMult.Value : d.Chance;
                // Random.value lies in 0..1 inclusive, so an effective chance of 1 or more always
                // passes, and 0.05 passes about one roll in twenty. The multiplier also applies to
                // boss scroll entries: at 3, a shaman's 0.12 becomes 0.36, and at 0.5 a boss's
                // guaranteed scroll becomes a 0.5 chance.
                if (Random.value > eff) continue;
                var prefab = ObjectDB.instance.GetItemPrefab(d.Item);
                // An item name unknown to ObjectDB is skipped silently.
                if (prefab != null) __result.Add(new KeyValuePair<GameObject, int>(prefab, 1));
            }
        }
    }
}
