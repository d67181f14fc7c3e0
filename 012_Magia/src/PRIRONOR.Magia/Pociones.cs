/*
 * Defines a fixed table of potions and oils and registers each one as two items: a base brewed at
 * the cauldron, and a finished consumable that the fermenter makes from that base. Registrar walks
 * Todas once, skipping any entry whose game meads are absent, and swaps in a custom .obj model
 * where one exists. When the local player uses an item whose drop prefab matches a Def Id,
 * PocionUsePatch replaces the game's use logic with Beber. Beber checks and then sets a
 * per-category cooldown kept in EsperasConsumibles, and applies the effect. The item is removed
 * only when Beber returns true.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Touki;
using UnityEngine;
namespace PRIRONOR.Magia
{
    /// <summary>
    /// Pociones de magia: vida, maná, estamina, antídoto, elixir de toki, celeridad y aceites.
    ///
    /// Cada una sale de una base que se cuece en el caldero y fermenta después. Usan un hidromiel del juego como
    /// prefabricado y llevan encima su modelo propio.
    /// </summary>
    public static class Pociones
    {
        /// <summary>
        /// One potion's data. Id is the finished item's prefab name and Base is the brewed
        /// intermediate. Clave builds the translation tokens and the icon and model file names.
        /// Modelo and ModeloBase name the game meads cloned for each item. Pila is the finished
        /// stack size and NivelCaldero the cauldron level needed to brew the base.
        /// </summary>
        public sealed class Def
        {
            public string Id, Base, Clave, Modelo, ModeloBase;
            public string Categoria;                  // vida, mana, estamina, limpieza o utilidad
            public string Tipo;                       // lo que pasa al beber, cuando no es curar: toki, celeridad y los aceites
            /// <summary>
            /// Amount used to heal or to add eitr, stamina or mantle. The haste and oil entries
            /// leave it at 0, since their branches in Beber never read it.
            /// </summary>
            public float Cantidad;
            public int Pila = 100, NivelCaldero = 1;
            public RequirementConfig[] Receta;
        }

        /// <summary>
        /// De returns the first matching Id, so Ids must be unique. Categoria picks the shared
        /// cooldown: both health potions share one wait, and the toki elixir shares the mana wait
        /// because its Categoria is mana.
        /// </summary>
        public static readonly Def[] Todas =
        {
            new Def { Id = "MT_PocionVidaMenor", Base = "MT_BasePocionVidaMenor", Clave = "health_minor", Categoria = "vida", Cantidad = 35,
                Modelo = "MeadHealthMinor", ModeloBase = "MeadBaseHealthMinor",
                Receta = new[] { Rq("Raspberry", 10), Rq("Blueberries", 5), Rq("Dandelion", 3), Rq("Honey", 3) } },
            new Def { Id = "MT_PocionVidaMayor", Base = "MT_BasePocionVidaMayor", Clave = "health_major", Categoria = "vida", Cantidad = 70, NivelCaldero = 2,
                Modelo = "MeadHealthMedium", ModeloBase = "MeadBaseHealthMedium",
                Receta = new[] { Rq("Cloudberry", 10), Rq("Bloodbag", 3), Rq("Dandelion", 3), Rq("Honey", 5) } },
            new Def { Id = "MT_PocionManaMenor", Base = "MT_BasePocionManaMenor", Clave = "mana_minor", Categoria = "mana", Cantidad = 40,
                Modelo = "MeadEitrMinor", ModeloBase = "MeadBaseEitrMinor",
                Receta = new[] { Rq("Thistle", 5), Rq("GreydwarfEye", 5), Rq("Blueberries", 5), Rq("Honey", 2) } },
            new Def { Id = "MT_PocionManaMayor", Base = "MT_BasePocionManaMayor", Clave = "mana_major", Categoria = "mana", Cantidad = 80, NivelCaldero = 2,
                Modelo = "MeadEitrMinor", ModeloBase = "MeadBaseEitrMinor",
                Receta = new[] { Rq("Thistle", 5), Rq("Ectoplasm", 3), Rq("MushroomYellow", 5), Rq("Honey", 5) } },
            new Def { Id = "MT_PocionEstaminaMenor", Base = "MT_BasePocionEstaminaMenor", Clave = "stamina_minor", Categoria = "estamina", Cantidad = 50,
                Modelo = "MeadStaminaMinor", ModeloBase = "MeadBaseStaminaMinor",
                Receta = new[] { Rq("Mushroom", 10), Rq("Raspberry", 5), Rq("Honey", 3) } },
            new Def { Id = "MT_PocionEstaminaMayor", Base = "MT_BasePocionEstaminaMayor", Clave = "stamina_major", Categoria = "estamina", Cantidad = 100, NivelCaldero = 2,
                Modelo = "MeadStaminaMedium", ModeloBase = "MeadBaseStaminaMedium",
                Receta = new[] { Rq("Cloudberry", 10), Rq("Turnip", 5), Rq("Honey", 5) } },
            new Def { Id = "MT_Antidoto", Base = "MT_BaseAntidoto", Clave = "antidote", Categoria = "limpieza", Cantidad = 0, Pila = 50,
                Modelo = "MeadPoisonResist", ModeloBase = "MeadBasePoisonResist",
                Receta = new[] { Rq("Thistle", 5), Rq("Guck", 2), Rq("Honey", 3) } },
            new Def { Id = "MT_ElixirToki", Base = "MT_BaseElixirToki", Clave = "toki_elixir", Categoria = "mana", Tipo = "toki", Cantidad = 40, Pila = 50, NivelCaldero = 2,
                Modelo = "MeadTasty", ModeloBase = "MeadBaseTasty",
                Receta = new[] { Rq("Cloudberry", 5), Rq("Thistle", 3), Rq("Honey", 5) } },
            new Def { Id = "MT_PocionCeleridad", Base = "MT_BasePocionCeleridad", Clave = "haste", Categoria = "utilidad", Tipo = "celeridad", Pila = 50,
                Modelo = "MeadFrostResist", ModeloBase = "MeadBaseFrostResist",
                Receta = new[] { Rq("Dandelion", 5), Rq("Feathers", 3), Rq("Honey", 3) } },
            new Def { Id = "MT_AceiteFuego", Base = "MT_BaseAceiteFuego", Clave = "oil_fire", Categoria = "utilidad", Tipo = "aceite_fuego", Pila = 50,
                Modelo = "BarleyWine", ModeloBase = "BarleyWineBase",
                Receta = new[] { Rq("Resin", 5), Rq("SurtlingCore", 1), Rq("Coal", 3) } },
            new Def { Id = "MT_AceiteHielo", Base = "MT_BaseAceiteHielo", Clave = "oil_frost", Categoria = "utilidad", Tipo = "aceite_hielo", Pila = 50, NivelCaldero = 2,
                Modelo = "MeadFrostResist", ModeloBase = "MeadBaseFrostResist",
                Receta = new[] { Rq("Resin", 5), Rq("FreezeGland", 1), Rq("Coal", 2) } },
            new Def { Id = "MT_AceiteVeneno", Base = "MT_BaseAceiteVeneno", Clave = "oil_poison", Categoria = "utilidad", Tipo = "aceite_veneno", Pila = 50,
                Modelo = "MeadPoisonResist", ModeloBase = "MeadBasePoisonResist",
                Receta = new[] { Rq("Resin", 5), Rq("Ooze", 2), Rq("Coal", 2) } },
            new Def { Id = "MT_AceiteEspiritu", Base = "MT_BaseAceiteEspiritu", Clave = "oil_spirit", Categoria = "utilidad", Tipo = "aceite_espiritu", Pila = 50, NivelCaldero = 2,
                Modelo = "MeadTasty", ModeloBase = "MeadBaseTasty",
                Receta = new[] { Rq("Resin", 5), Rq("Silver", 1), Rq("Thistle", 2) } },
        };

        /// <summary>
        /// Builds a recipe requirement of n units with zero per-level increase and recover set to
        /// true.
        /// </summary>
        private static RequirementConfig Rq(string item, int n) => new RequirementConfig(item, n, 0, true);

        /// <summary>
        /// Returns null for an empty or null name and for any item not in the table. PocionUsePatch
        /// relies on that null to let ordinary items through.
        /// </summary>
        public static Def De(string prefab) => string.IsNullOrEmpty(prefab) ? null : Array.Find(Todas, d => d.Id == prefab);

        /// <summary>Cada una sale de su hidromiel por prefabricado, con el modelo de este y lo que beber.</summary>
        public static void Registrar()
        {
            foreach (var d in Todas)
            {
                // CustomItem clones both meads, so both must exist. If either is missing, the
                // whole entry is skipped with a warning, base and potion alike.
                if (PrefabManager.Instance.GetPrefab(d.ModeloBase) == null || PrefabManager.Instance.GetPrefab(d.Modelo) == null)
                {
                    MTMagiaPlugin.Log.LogWarning($"Poción {d.Id}: falta el hidromiel del juego que hace de modelo ({d.Modelo} / {d.ModeloBase}).");
                    continue;
                }

                // The base is the only crafted item: one unit, brewed with the Def's recipe at a
                // cauldron of at least level NivelCaldero.
                var base_ = new ItemConfig
                {
                    Name = Tr.Token("magia_potion_base_" + d.Clave),
                    Description = Tr.Token("magia_potion_base_d"),
                    Icon = MTMagiaPlugin.Icon("base_" + d.Clave),
                    CraftingStation = CraftingStations.Cauldron,
                    MinStationLevel = d.NivelCaldero,
                    Requirements = d.Receta,
                    Amount = 1,
                };
                var custB = new CustomItem(d.Base, d.ModeloBase, base_);
                // Bases always stack to 10, whatever Pila says.
                custB.ItemDrop.m_itemData.m_shared.m_maxStackSize = 10;
                PonerModelo(custB.ItemPrefab, "base_" + d.Clave);
                ItemManager.Instance.AddItem(custB);

                var cfg = new ItemConfig
                {
                    Name = Tr.Token("magia_potion_" + d.Clave),
                    Description = Tr.Token("magia_potion_" + d.Clave + "_d"),
                    Icon = MTMagiaPlugin.Icon("pocion_" + d.Clave),
                };
                // The finished potion gets no recipe; it comes only from the fermenter conversion
                // added below.
                var cust = new CustomItem(d.Id, d.Modelo, cfg);
                var sh = cust.ItemDrop.m_itemData.m_shared;
                sh.m_maxStackSize = d.Pila;
                sh.m_weight = 0.5f;
                // Clearing the cloned mead's status effect leaves Beber as the only source of the
                // potion's effect.
                sh.m_consumeStatusEffect = null;
                sh.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                PonerModelo(cust.ItemPrefab, "pocion_" + d.Clave);
                ItemManager.Instance.AddItem(cust);

                // Fermenting the base yields the finished potion, which closes the
                // cauldron-then-fermenter chain.
                ItemManager.Instance.AddItemConversion(new CustomItemConversion(new FermenterConversionConfig
                {
                    FromItem = d.Base,
                    ToItem = d.Id,
                }));
            }
        }

        /// <summary>
        /// Pone el modelo propio (.obj con su .mtl) sobre el prefabricado; si falta, se queda el del juego.
        /// </summary>
        private static void PonerModelo(GameObject prefab, string modelo)
        {
            // Looks for ModelDir/<name>.obj, with its materials in the .mtl of the same name, for
            // example base_health_minor.obj and base_health_minor.mtl.
            var ruta = System.IO.Path.Combine(MTMagiaPlugin.ModelDir, modelo + ".obj");
            var mesh = ObjModel.Load(ruta, out var porGrupo);
            if (mesh == null)
            {
                MTMagiaPlugin.Log.LogWarning($"Falta el modelo propio {ruta}; se conserva el modelo del juego.");
                return;
            }
            // The Club prefab's first mesh renderer, inactive children included, supplies the
            // reference material for ObjModel.Materials. If Club or its renderer is missing, null
            // is passed instead.
            var ref_ = PrefabManager.Instance.GetPrefab("Club");
            Material calibrado = ref_?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
            var mats = ObjModel.Materials(porGrupo, calibrado, System.IO.Path.ChangeExtension(ruta, ".mtl"));
            ObjModel.ReplaceVisual(prefab, mesh, mats, Vector3.zero, Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// Bebe la poción: cura, rellena o aplica su efecto según el tipo. Tras beber, esa categoría espera treinta
        /// segundos; cada categoría lleva su propia espera.
        /// </summary>
        public static bool Beber(Player p, Def d)
        {
            // The cooldown check comes first. A potion still on cooldown has no effect, returns
            // false and is not used up.
            if (!EsperasConsumibles.Listo(p, d.Categoria))
            {
                return false;
            }
            // Tipo takes priority over Categoria. The elixir has Categoria mana but Tipo toki, so
            // it refills the mantle rather than eitr; entries without a Tipo dispatch on
            // Categoria.
            switch (d.Tipo ?? d.Categoria)
            {
                case "toki":
                    // A return at or below zero counts as nothing refilled. The method then
                    // returns before Gastar, so no cooldown starts and the item is kept.
                    if (Manto.Rellenar(p, d.Cantidad) <= 0f)
                    {
                        p.Message(MessageHud.MessageType.Center, Tr.Get("magia_potion_toki_need_mantle"));
                        return false;
                    }
                    Vfx.Heal(p, new Color(1f, 0.55f, 0.12f));
                    break;
                case "celeridad":
                    Fx.AddSE(p, "MT_Celeridad", 0f);
                    break;
                case "aceite_fuego": case "aceite_hielo": case "aceite_veneno": case "aceite_espiritu":
                    // No se acumulan dos aceites: se quitan los demás antes de poner el nuevo.
                    var sem = p.GetSEMan();
                    // Every listed oil effect is removed, including one of the same kind. A
                    // repeated oil is therefore removed and then added fresh rather than stacked.
                    foreach (var otro in MagicEffects.Aceites)
                    {
                        sem.RemoveStatusEffect(otro.GetStableHashCode(), true);
                    }
                    Fx.AddSE(p, MagicEffects.Aceite(d.Tipo), 0f);
                    break;
                case "vida":
                    // Heals by Cantidad, for example 35 for the minor health potion; the true
                    // argument is the game's show-text flag.
                    p.Heal(d.Cantidad, true);
                    Vfx.Heal(p, Vfx.Verde);
                    break;
                case "mana":
                    // Adds Cantidad directly, for example 80 eitr for the major mana potion.
                    p.AddEitr(d.Cantidad);
                    Vfx.Heal(p, new Color(0.45f, 0.65f, 1f));
                    break;
                case "estamina":
                    p.AddStamina(d.Cantidad);
                    Vfx.Heal(p, new Color(1f, 0.85f, 0.35f));
                    break;
                case "limpieza":
                    // The antidote purifies the drinker locally, then adds the MT_Resistencia
                    // effect.
                    Purify.Local(p, true);
                    Fx.AddSE(p, "MT_Resistencia", 0f);
                    break;
            }
            // The cooldown starts only after an effect succeeds. It is keyed by Categoria, not
            // Tipo, so haste and every oil share the single utility wait.
            EsperasConsumibles.Gastar(d.Categoria);
            p.Message(MessageHud.MessageType.Center, Tr.Get("magia_potion_used", Tr.Get("magia_potion_" + d.Clave)));
            return true;
        }
    }

    /// <summary>
    /// Las esperas de las pociones, por categoría: todas las de utilidad comparten la misma.
    /// </summary>
    public static class EsperasConsumibles
    {
        /// <summary>
        /// Each category name must match the Categoria strings in Pociones.Todas exactly, since
        /// both are used as the same dictionary keys.
        /// </summary>
        public const string Vida = "vida", Mana = "mana", Estamina = "estamina", Limpieza = "limpieza", Utilidad = "utilidad";
        public const float Segundos = 30f;

        /// <summary>
        /// Maps a category to the Time.time at which it is ready again. Entries are only
        /// overwritten, and all of them go at once when the owner changes.
        /// </summary>
        private static readonly Dictionary<string, float> Listas = new Dictionary<string, float>();
        /// <summary>
        /// Player the stored deadlines belong to. Meeting a different Player object wipes them all.
        /// </summary>
        private static Player _dueno;

        /// <summary>Lo que te falta para poder beberse otra de la misma clase.</summary>
        public static float Falta(Player p, string cat)
        {
            // Only this reader checks the owner. Gastar takes no player and writes under whichever
            // owner Falta saw last; Beber keeps that consistent by calling Listo first.
            if (_dueno != p)
            {
                _dueno = p;
                Listas.Clear();
            }
            // Remaining seconds, clamped at zero. With a deadline of 100 and Time.time at 88.4 it
            // returns 11.6; a category never used returns 0.
            return Listas.TryGetValue(cat, out var hasta) ? Mathf.Max(0f, hasta - Time.time) : 0f;
        }

        /// <summary>Avisa y deja pasar solo si te toca.</summary>
        public static bool Listo(Player p, string cat)
        {
            var falta = Falta(p, cat);
            if (falta <= 0f)
            {
                return true;
            }
            // The shown wait is rounded up, so 11.6 seconds left displays as 12.
            p.Message(MessageHud.MessageType.Center, Tr.Get("magia_consumable_wait", Mathf.CeilToInt(falta)));
            return false;
        }

        /// <summary>
        /// Sets the deadline to 30 seconds from now, replacing any earlier one.
        /// </summary>
        public static void Gastar(string cat) => Listas[cat] = Time.time + Segundos;
    }

    /// <summary>Beberse una poción (se consume solo si hace efecto).</summary>
    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "UseItem")]
    public static class PocionUsePatch
    {
        /// <summary>
        /// Harmony prefix: returning true lets the game's UseItem run, false skips it. The
        /// inventory and the item arrive positionally as __0 and __1.
        /// </summary>
        private static bool Prefix(Humanoid __instance, Inventory __0, ItemDrop.ItemData __1)
        {
            var d = Pociones.De(__1?.m_dropPrefab?.name);
            if (d == null)
            {
                // Anything that is not a potion falls through to the game untouched.
                return true;
            }
            // A potion used by any other humanoid, or by a player who is not local, is blocked
            // with no effect and is not consumed.
            if (!(__instance is Player p) || p != Player.m_localPlayer)
            {
                return false;
            }
            // Removes one unit only if Beber succeeded. It uses the inventory that was passed in,
            // or the player's own when none was.
            if (Pociones.Beber(p, d))
            {
                (__0 ?? p.GetInventory()).RemoveOneItem(__1);
            }
            // Always false for potions, so the cloned mead's own use never runs.
            return false;
        }
    }
}
