/*
 * ValorPrefab is the entry point: it caches results per prefab id, guards against recipe cycles
 * and calls Calcular, which tries the game value, the table, then the larger of a recipe and a
 * stat estimate before small fixed fallbacks. Valor adds a quality multiplier for a concrete item,
 * CategoriaDe maps item types to market categories that Calcular also uses to pick its stat
 * formula, and Estado gives the durability fraction. Fijar and LimpiarCache change prices and
 * invalidate cached results; Calcular and CategoriaDe both need ObjectDB.instance loaded to find
 * prefabs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core.Economia
{
    // Valor estimado de un objeto del juego. El SharedData.m_value casi siempre es 0, así que
    // se toma de una tabla por defecto de materiales o se deriva de la receta (suma de los costes
    // de materiales) y de las estadísticas del objeto.
    public static class ValorObjeto
    {
        /// <summary>
        /// Consulted only when the game's own m_value is 0; Fijar adds or overwrites entries at
        /// runtime.
        /// </summary>
        static readonly Dictionary<string, float> Tabla = new Dictionary<string, float>
        {
            // Flechas y saetas
            {"ArrowWood", 3}, {"ArrowFlint", 4}, {"ArrowFire", 4}, {"ArrowBronze", 5},
            {"ArrowIron", 6}, {"ArrowObsidian", 5}, {"ArrowPoison", 7}, {"ArrowFrost", 8},
            {"ArrowSilver", 8}, {"ArrowNeedle", 8}, {"ArrowCarapace", 10},
            {"BoltBone", 4}, {"BoltIron", 6}, {"BoltBlackmetal", 8}, {"BoltCarapace", 10},
            // Materiales base
            {"Wood", 1}, {"Stone", 1}, {"Resin", 1}, {"Flint", 1}, {"LeatherScraps", 1},
            {"Feathers", 1}, {"DeerHide", 2}, {"Honey", 2}, {"GreydwarfEye", 2}, {"BoneFragments", 1},
            {"Raspberry", 1}, {"Mushroom", 1}, {"Blueberries", 1}, {"RawMeat", 2}, {"DeerMeat", 2},
            {"NeckTail", 2}, {"Dandelion", 1}, {"Thistle", 2}, {"Carrot", 2}, {"CarrotSeeds", 1},
            {"FineWood", 2}, {"RoundLog", 2}, {"Coal", 1}, {"CopperOre", 2}, {"TinOre", 2},
            {"Copper", 4}, {"Tin", 4}, {"Bronze", 8},
            // Bosque oscuro / acero negro
            {"SurtlingCore", 10}, {"TrollHide", 4}, {"AncientSeed", 4}, {"HardAntler", 6},
            {"ElderBark", 2}, {"Guck", 3}, {"Bloodbag", 3}, {"Entrails", 1}, {"Ooze", 2}, {"Root", 3},
            {"IronScrap", 4}, {"Iron", 8}, {"Chain", 12},
            // Llanura
            {"Turnip", 2}, {"TurnipSeeds", 1}, {"WitheredBone", 3}, {"Obsidian", 3},
            {"Crystal", 5}, {"WolfPelt", 5}, {"WolfFang", 4}, {"FreezeGland", 5}, {"SilverOre", 6},
            {"Silver", 12}, {"DragonEgg", 50},
            // Hemanta
            {"Onion", 2}, {"OnionSeeds", 1}, {"Flax", 2}, {"Barley", 2}, {"LinenThread", 4}, {"Needle", 4},
            {"LoxPelt", 8}, {"LoxMeat", 4}, {"BlackMetalScrap", 8}, {"BlackMetal", 18}, {"Tar", 4}, {"GoblinTotem", 20},
            // Profundidades / Mar
            {"Chitin", 4}, {"BugMeat", 3}, {"Carapace", 8}, {"Eitr", 12}, {"Sap", 4}, {"Softtissue", 6},
            {"YggdrasilWood", 3}, {"BlackMarble", 2}, {"BlackCore", 25}, {"Bilebag", 6}, {"Mandible", 8},
            {"DvergrNeedle", 8}, {"MechanicalSpring", 15}, {"RoyalJelly", 6}, {"Magecap", 3}, {"JotunPuffs", 3},
            // Cenizas
            {"FlametalOre", 15}, {"FlametalNew", 30}, {"Flametal", 30}, {"CharredBone", 4}, {"Grausten", 2},
            {"Blackwood", 3}, {"Ashwood", 3}, {"AskHide", 12}, {"MorgenSinew", 15}, {"MorgenHeart", 35},
            {"CharredCogwheel", 25}, {"MoltenCore", 25}, {"ProustitePowder", 8}, {"Sulfur", 6},
            {"CelestialFeather", 40}, {"BellFragments", 30}, {"GemStoneBlue", 80}, {"GemStoneRed", 80}, {"GemStoneGreen", 80},
            {"VoltureMeat", 5}, {"VoltureEgg", 8}, {"AsksvinMeat", 6}, {"BonemawMeat", 10}, {"BonemawTooth", 12},
            {"SmokePuff", 3}, {"Fiddlehead", 3}
        };

        /// <summary>
        /// Holds every computed price, zero and fallbacks included; Fijar drops only its own id, so
        /// items valued from that ingredient keep old prices until LimpiarCache.
        /// </summary>
        static readonly Dictionary<string, float> Cache = new Dictionary<string, float>();
        /// <summary>
        /// Ids whose computation is in progress, used to break recipe cycles.
        /// </summary>
        static readonly HashSet<string> Calculando = new HashSet<string>();

        public static void LimpiarCache() { Cache.Clear(); }

        // Fija el precio de un prefab en la tabla y descarta su valor en caché.
        public static void Fijar(string id, float valor)
        {
            // Empty ids and non-positive prices are ignored, so Fijar cannot set a price to zero.
            if (string.IsNullOrEmpty(id) || valor <= 0f) return;
            Tabla[id] = valor;
            Cache.Remove(id);
        }

        public static string Id(ItemDrop.ItemData item)
        {
            // Null when the item or its drop prefab is missing; Valor then returns 0.
            return item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        }

        public static float Valor(ItemDrop.ItemData item)
        {
            string id = Id(item);
            if (id == null || id == "Coins") return 0f;
            float v = ValorPrefab(id);
            // Each quality level above 1 adds 60% of the base price: quality 3 gives 1 + 0.6 * 2 =
            // 2.2 times.
            if (item.m_quality > 1) v *= 1f + 0.6f * (item.m_quality - 1); // calidad sube el valor
            return v;
        }

        // Valor estimado de un prefab por su id (derivado de la tabla/receta/stats).
        public static float ValorPrefab(string id)
        {
            if (string.IsNullOrEmpty(id) || id == "Coins") return 0f;
            if (Cache.TryGetValue(id, out float c)) return c;
            // In a cycle, such as A needing B and B needing A, the inner call for A returns 0; B
            // is then cached with A counted as 0.
            if (!Calculando.Add(id)) return 0f; // se llama a si mismo: corta la recursion
            float v;
            // finally clears the in-progress mark even if Calcular throws, in which case nothing
            // is cached.
            try { v = Calcular(id); }
            finally { Calculando.Remove(id); }
            Cache[id] = v;
            return v;
        }

        static float Calcular(string id)
        {
            ObjectDB odb = ObjectDB.instance;
            GameObject go = odb != null ? odb.GetItemPrefab(id) : null;
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData sh = d != null ? d.m_itemData.m_shared : null;
            // Ids unknown to ObjectDB, or without an ItemDrop, are worth 0.
            if (sh == null) return 0f;
            // A positive game value wins over the table and every estimate.
            if (sh.m_value > 0) return sh.m_value; // si el juego fija valor, se usa

            // 1) Valor por defecto de la tabla de materiales.
            float value;
            if (Tabla.TryGetValue(id, out value)) return value;

            float fromRecipe = 0f;

            // 2) Valor por receta (materiales * %), o por estadisticas del objeto.
            Recipe r = odb.GetRecipe(d.m_itemData);
            if (r != null && r.m_resources != null && r.m_resources.Length > 0)
            {
                for (int i = 0; i < r.m_resources.Length; i++)
                {
                    Piece.Requirement req = r.m_resources[i];
                    if (req == null || req.m_resItem == null) continue;
                    fromRecipe += req.m_amount * ValorPrefab(req.m_resItem.gameObject.name);
                }
                // Ingredient cost gets a 25% markup and is divided per crafted unit: 2 Wood at 1
                // plus 1 Bronze at 8 is 10, giving 12.5 for a recipe yielding one item or 2.5 for
                // one yielding 5.
                if (fromRecipe > 0f) fromRecipe = fromRecipe * 1.25f / Mathf.Max(1, r.m_amount);
            }
            float fromStats = 0f;
            Categoria categoria = CategoriaDe(d.m_itemData);
            if (categoria == Categoria.Arma)
            {
                float dmg = d.m_itemData.GetDamage().GetTotalDamage();
                // Weapons earn 3 per damage point plus 4.5 more per point above 40, capped at
                // 1200: 60 damage gives 180 + 90 = 270.
                if (dmg > 0f) fromStats = Mathf.Min(1200f, dmg * 3f + (dmg > 40f ? (dmg - 40f) * 4.5f : 0f));
            }
            else if (categoria == Categoria.Armadura)
            {
                float arm = d.m_itemData.GetArmor();
                // Armor earns 5 per point plus 9 more per point above 10, capped at 700, so 20
                // armor gives 100 + 90 = 190; items with no armor but some block power use 2.5 per
                // block point up to 450.
                if (arm > 0f) fromStats = Mathf.Min(700f, arm * 5f + (arm > 10f ? (arm - 10f) * 9f : 0f));
                else if (sh.m_blockPower > 0f)
                    fromStats = Mathf.Min(450f, sh.m_blockPower * 2.5f);
            }
            // The recipe price is compared with 75% of the stat price and the larger wins: recipe
            // 100 against stats 270 gives 202.5.
            if (fromRecipe > 0f) return Mathf.Max(fromRecipe, fromStats * 0.75f); // el mayor de fabricarlo/evaluarlo
            if (fromStats > 0f) return fromStats;
            // With neither estimate, trophies are 10, unstackable items 5 and everything else 1.
            if (sh.m_itemType == ItemDrop.ItemData.ItemType.Trophy) return 10f;
            if (sh.m_maxStackSize <= 1) return 5f;
            return 1f;
        }


        // === CATEGORIAS DEL MERCADO ===
        public static Categoria CategoriaDe(string prefabId)
        {
            // Otro when the id is empty, ObjectDB is not loaded or the prefab has no ItemDrop.
            if (string.IsNullOrEmpty(prefabId)) return Categoria.Otro;
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabId) : null;
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            return d != null ? CategoriaDe(d.m_itemData) : Categoria.Otro;
        }

        public static Categoria CategoriaDe(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData sh = item?.m_shared;
            if (sh == null) return Categoria.Otro;
            // Torches count as weapons, consumables split on whether they give food, and materials
            // with a game value of their own become Valioso.
            switch (sh.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return Categoria.Arma;
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                    return Categoria.Armadura;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Categoria.Municion;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return sh.m_food > 0f ? Categoria.Comida : Categoria.Pocion;
                case ItemDrop.ItemData.ItemType.Fish:
                    return Categoria.Comida;
                case ItemDrop.ItemData.ItemType.Trophy:
                    return Categoria.Trofeo;
                case ItemDrop.ItemData.ItemType.Tool:
                    return Categoria.Herramienta;
                case ItemDrop.ItemData.ItemType.Material:
                    return sh.m_value > 0 ? Categoria.Valioso : Categoria.Material;
                default:
                    return Categoria.Otro;
            }
        }

        public static float Estado(ItemDrop.ItemData item)
        {
            // Returns remaining durability as a fraction from 0 to 1; items without durability, or
            // with a maximum of 0, count as whole.
            if (item == null || item.m_shared == null || !item.m_shared.m_useDurability) return 1f;
            float max = item.GetMaxDurability();
            return max > 0f ? Mathf.Clamp01(item.m_durability / max) : 1f;
        }
    }
}
