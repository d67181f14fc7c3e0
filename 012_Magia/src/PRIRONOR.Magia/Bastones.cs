/*
 * Registers the magic staffs, books and scrolls as Jotunn custom items, and gives other code two
 * lookups: a tier value per staff prefab name and a school per core staff. Register runs when
 * vanilla prefabs become available. Staffs are cloned from StaffGreenRoots and other objects from
 * Resin; each clone gets new shared item data and an OBJ model from the plugin's model folder,
 * then goes to ItemManager. After that, Register calls the consumable-scroll, potion and pricing
 * registrations. A builder registers nothing when its base prefab is not found.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core.I18n;

namespace PRIRONOR.Magia
{
    public static class Bastones
    {
        /// <summary>
        /// These are the prefab names of every registered item. The drop table, Tier and Nucleos
        /// all key on these strings, so renaming one changes what those lookups match.
        /// </summary>
        public const string Aprendiz = "MT_BastonAprendiz";
        public const string Adepto = "MT_BastonAdepto";
        public const string Maestro = "MT_BastonMaestro";
        public const string Archimago = "MT_BastonArchimago";
        public const string GranGrimorio = "MT_GranGrimorio";
        public const string Grimorio = "MT_GrimorioRunico";
        public const string Pergamino = "MT_PergaminoMagiaRara";
        public const string PergaminoGravedad = "MT_PergaminoGravedad";
        public const string Agua = "MT_BastonAgua";
        public const string Rudeus = "MT_BastonRudeus";
        public const string Silfide = "MT_BastonSilfide";
        public const string Tempestad = "MT_BastonTempestad";
        public const string AquaHeartia = "MT_BastonAquaHeartia";
        public const string Azurith = "MT_BastonAzurith";
        public const string Ignivar = "MT_BastonIgnivar";
        public const string Aurelia = "MT_BastonAurelia";
        public const string Nihilum = "MT_BastonNihilum";
        public const string Zefiria = "MT_BastonZefiria";

        /// <summary>
        /// Only the six core staffs have an entry, and two of them share the water school. Any
        /// other prefab finds nothing here, including the four upgrade-only staffs Agua, Rudeus,
        /// Silfide and Tempestad.
        /// </summary>
        public static readonly Dictionary<string, Escuela> Nucleos = new Dictionary<string, Escuela>
        {
            { AquaHeartia, Escuela.Agua }, { Azurith, Escuela.Agua },
            { Ignivar, Escuela.Fuego },
            { Aurelia, Escuela.Sanacion },
            { Nihilum, Escuela.Gravedad },
            { Zefiria, Escuela.Viento },
        };

        /// <summary>
        /// Maps a staff prefab name to a fixed value that rises with rank, from 0.05 for the
        /// apprentice staff to 0.30 for the core staffs. The four upgrade-only staffs get 0.20, the
        /// same as Archimago.
        /// </summary>
        public static float Tier(string prefab)
        {
            switch (prefab)
            {
                case Aprendiz: return 0.05f;
                case Adepto: return 0.10f;
                case Maestro: return 0.15f;
                case Archimago: return 0.20f;
                case Agua: case Rudeus: case Silfide: case Tempestad: return 0.20f;
                case AquaHeartia: case Azurith: case Ignivar: case Aurelia: case Nihilum: case Zefiria: return 0.30f;
                // Any other name, such as a grimoire or scroll, returns -1, so callers can tell a
                // non-staff from a staff.
                default: return -1f;
            }
        }

        public static void Register()
        {
            // Unhooks itself first, so a later raise of the event does not register the same items
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            // The four crafted tiers climb in station and materials: Workbench, then Forge, then
            // the Galdr table at levels 1 and 3. R takes an item, a base amount and a per-level
            // amount, e.g. FineWood 10 to craft and 4 per upgrade level.
            Baston(Aprendiz, "baston_aprendiz", Tr.Token("magia_baston_aprendiz"), Tr.Token("magia_baston_aprendiz_d"),
                weight: 1.5f, station: CraftingStations.Workbench, stationLevel: 2, durability: 150f, durabilityPerLevel: 50f,
                recipe: new[] { R("FineWood", 10, 4), R("GreydwarfEye", 10, 5), R("Resin", 5, 3), R("SurtlingCore", 1, 1) });

            Baston(Adepto, "baston_adepto", Tr.Token("magia_baston_adepto"), Tr.Token("magia_baston_adepto_d"),
                weight: 2.5f, station: CraftingStations.Forge, stationLevel: 2, durability: 200f, durabilityPerLevel: 50f,
                recipe: new[] { R("ElderBark", 10, 4), R("Iron", 4, 2), R("Guck", 5, 2), R("SurtlingCore", 2, 1) });

            Baston(Maestro, "baston_maestro", Tr.Token("magia_baston_maestro"), Tr.Token("magia_baston_maestro_d"),
                weight: 3.0f, station: CraftingStations.GaldrTable, stationLevel: 1, durability: 250f, durabilityPerLevel: 50f,
                recipe: new[] { R("YggdrasilWood", 10, 4), R("Silver", 5, 2), R("Eitr", 10, 4) });

            Baston(Archimago, "baston_archimago", Tr.Token("magia_baston_archimago"), Tr.Token("magia_baston_archimago_d"),
                weight: 3.5f, station: CraftingStations.GaldrTable, stationLevel: 3, durability: 300f, durabilityPerLevel: 50f,
                recipe: new[] { R("Blackwood", 10, 4), R("FlametalNew", 4, 2), R("Eitr", 15, 5), R("MoltenCore", 2, 1) });

            // Shared recipe for the four upgrade-only staffs. Every base amount is 0, so only
            // per-level amounts are charged, and soloMejora also blocks crafting them from
            // scratch. They enter play as loot from BastonesDropPatch.
            var legend = new[] { R("YggdrasilWood", 0, 4), R("Eitr", 0, 6), R("BlackCore", 0, 1) };
            Baston(Agua, "baculo_aqua_heartia_v2", Tr.Token("magia_baculo_aqua_heartia_v2"),
                Tr.Token("magia_baculo_aqua_heartia_v2_d"), weight: 3f, station: CraftingStations.GaldrTable, stationLevel: 1,
                durability: 300f, durabilityPerLevel: 50f, soloMejora: true, recipe: legend);
            Baston(Rudeus, "baston_rudeus_inspirado", Tr.Token("magia_baston_rudeus_inspirado"),
                Tr.Token("magia_baston_rudeus_inspirado_d"), weight: 3f, station: CraftingStations.GaldrTable, stationLevel: 1,
                durability: 300f, durabilityPerLevel: 50f, soloMejora: true, recipe: legend);
            Baston(Silfide, "baston_silfide", Tr.Token("magia_baston_silfide"),
                Tr.Token("magia_baston_silfide_d"), weight: 2.5f, station: CraftingStations.GaldrTable, stationLevel: 1,
                durability: 300f, durabilityPerLevel: 50f, soloMejora: true, recipe: legend);
            Baston(Tempestad, "baston_tempestad", Tr.Token("magia_baston_tempestad"),
                Tr.Token("magia_baston_tempestad_d"), weight: 3f, station: CraftingStations.GaldrTable, stationLevel: 1,
                durability: 300f, durabilityPerLevel: 50f, soloMejora: true, recipe: legend);
            // A heavier per-level recipe for the six core staffs, which also get 400 durability
            // and 100 per level instead of 300 and 50.
            var fuerte = new[] { R("Eitr", 0, 10), R("BlackCore", 0, 2), R("DragonTear", 0, 2) };
            // These staffs pass their display name as a plain string instead of a Tr token, so
            // only the description is localized.
            Baston(AquaHeartia, "baculo_aqua_heartia_v3", "Aqua Heartia",
                Tr.Token("magia_baculo_aqua_heartia_v3_d"), weight: 3f, station: CraftingStations.GaldrTable, stationLevel: 1,
                durability: 400f, durabilityPerLevel: 100f, soloMejora: true, recipe: fuerte);
            Baston(Azurith, "baston_azurith", "Azurith", Tr.Token("magia_baston_azurith_d"),
                weight: 3f, station: CraftingStations.GaldrTable, stationLevel: 1, durability: 400f, durabilityPerLevel: 100f, soloMejora: true, recipe: fuerte);
            Baston(Ignivar, "baston_ignivar", "Ignivar", Tr.Token("magia_baston_ignivar_d"),
                weight: 2.5f, station: CraftingStations.GaldrTable, stationLevel: 1, durability: 400f, durabilityPerLevel: 100f, soloMejora: true, recipe: fuerte);
            Baston(Aurelia, "baston_aurelia", "Aurelia", Tr.Token("magia_baston_aurelia_d"),
                weight: 2.5f, station: CraftingStations.GaldrTable, stationLevel: 1, durability: 400f, durabilityPerLevel: 100f, soloMejora: true, recipe: fuerte);
            Baston(Nihilum, "baston_nihilum", "Nihilum", Tr.Token("magia_baston_nihilum_d"),
                weight: 3f, station: CraftingStations.GaldrTable, stationLevel: 1, durability: 400f, durabilityPerLevel: 100f, soloMejora: true, recipe: fuerte);
            Baston(Zefiria, "baston_zefiria", "Zefiria", Tr.Token("magia_baston_zefiria_d"),
                weight: 2.5f, station: CraftingStations.GaldrTable, stationLevel: 1, durability: 400f, durabilityPerLevel: 100f, soloMejora: true, recipe: fuerte);

            // The positional arguments are weight, max stack and usable. These objects get no
            // recipe; BastonesDropPatch hands them out as loot.
            Objeto(Grimorio, "grimorio_runico", Tr.Token("magia_grimorio_runico"), Tr.Token("magia_grimorio_runico_d"), 2f, 1, true);
            Objeto(GranGrimorio, "gran_grimorio", Tr.Token("magia_gran_grimorio"), Tr.Token("magia_gran_grimorio_d"), 3f, 1, true);
            Objeto(Pergamino, "pergamino_magia_rara", Tr.Token("magia_pergamino_magia"), Tr.Token("magia_pergamino_magia_d"), 0.2f, 20, true);
            // The gravity scroll is the only object here with a recipe, made at the Galdr table
            // with a stack limit of 5; the output amount keeps its default of 1.
            Objeto(PergaminoGravedad, "pergamino_gravedad", Tr.Token("magia_pergamino_gravedad"),
                Tr.Token("magia_pergamino_gravedad_d"), 0.2f, 5, true,
                new[] { new RequirementConfig("DragonTear", 3), new RequirementConfig("Crystal", 10), new RequirementConfig("Obsidian", 10) },
                CraftingStations.GaldrTable);
            // These follow-up registrations run in the same pass, after the staffs and objects
            // above are added.
            PergaminosConsumibles.Registrar();
            Pociones.Registrar();
            PreciosMagia.Fijar();
            MTMagiaPlugin.Log.LogInfo("Equipo mágico registrado: 8 bastones, 6 legendarios, grimorio y pergamino");
        }

        /// <summary>
        /// Builds a requirement from an item, a base amount and a per-level amount, with Jotunn's
        /// recover flag set to true.
        /// </summary>
        static RequirementConfig R(string item, int amount, int perLevel)
            => new RequirementConfig(item, amount, perLevel, true);

        /// <summary>
        /// Clones StaffGreenRoots into a new staff and reduces it to a plain hit that trains
        /// Elemental Magic. Neither attack costs eitr, and it has no status effect, no spawn on hit
        /// and no projectile.
        /// </summary>
        static void Baston(string prefab, string model, string name, string description, float weight, string station, int stationLevel,
            float durability, float durabilityPerLevel, RequirementConfig[] recipe, bool soloMejora = false)
        {
            // Without the base prefab there is nothing to clone, so this staff is skipped
            // silently.
            if (PrefabManager.Instance.GetPrefab("StaffGreenRoots") == null) return;
            var item = new CustomItem(prefab, "StaffGreenRoots", new ItemConfig
            {
                Name = name, Description = description, Icon = MTMagiaPlugin.Icon(model),
                CraftingStation = station, MinStationLevel = stationLevel,
                RepairStation = CraftingStations.Workbench, Requirements = recipe
            });
            var s = item.ItemDrop.m_itemData.m_shared;
            s.m_skillType = Skills.SkillType.ElementalMagic;     // bastón mágico: necesita Elemental Magic, no Blunt (v0.17.8)
            s.m_attack.m_attackEitr = 0f; s.m_secondaryAttack.m_attackEitr = 0f;
            s.m_attackStatusEffect = null; s.m_attack.m_spawnOnHit = null; s.m_attack.m_attackProjectile = null;
            // A fresh DamageTypes replaces every damage type of the clone and leaves only 4 blunt.
            s.m_damages = new HitData.DamageTypes { m_blunt = 4f };
            s.m_weight = weight;
            s.m_maxQuality = 4;                                    // máx. reforzable (como los clubs)
            // Desgaste applies durability and per-level gain after the other shared fields are
            // set.
            Desgaste.Configurar(s, durability, durabilityPerLevel);
            SetModel(item.ItemPrefab, model);
            // The upgrade-only flag below is set after AddItem. It is skipped when no recipe
            // object exists.
            ItemManager.Instance.AddItem(item);
            // Solo mejora: el bastón nunca se craftea desde cero.
            if (soloMejora && item.Recipe?.Recipe != null) item.Recipe.Recipe.m_noCraftOnlyUpgrade = true;   // v0.18.7: solo mejora
        }

        /// <summary>
        /// Clones Resin into a stackable object with zero trade value; usable objects become
        /// Consumables. Recipe, station and output amount are applied only when a recipe is given;
        /// otherwise station and amount are ignored.
        /// </summary>
        internal static void Objeto(string prefab, string model, string name, string description, float weight, int stack, bool usable,
            RequirementConfig[] recipe = null, string station = null, int amount = 1)
        {
            if (PrefabManager.Instance.GetPrefab("Resin") == null) return;
            var cfg = new ItemConfig { Name = name, Description = description, Icon = MTMagiaPlugin.Icon(model) };
            if (recipe != null) { cfg.Requirements = recipe; cfg.CraftingStation = station; cfg.Amount = amount; }
            var item = new CustomItem(prefab, "Resin", cfg);
            var s = item.ItemDrop.m_itemData.m_shared;
            s.m_weight = weight; s.m_maxStackSize = stack;
            s.m_value = 0;
            if (usable) s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // These objects force a zero ground rotation, while staffs pass null.
            SetModel(item.ItemPrefab, model, groundEuler: UnityEngine.Vector3.zero);
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Loads &lt;model&gt;.obj from the plugin's model folder along with its .mtl sibling, and
        /// builds materials on top of the Club's renderer material. It replaces the prefab's visual
        /// using grip rotation and offset looked up by prefab name, then lets Agarre finish the
        /// setup for that name.
        /// </summary>
        static void SetModel(UnityEngine.GameObject prefab, string model, UnityEngine.Vector3? groundEuler = null)
        {
            var obj = System.IO.Path.Combine(MTMagiaPlugin.ModelDir, model + ".obj");
            var mesh = ObjModel.Load(obj, out var mtls);
            // When the model cannot be loaded, only a warning is logged and the item stays
            // registered with the cloned vanilla look.
            if (mesh == null) { MTMagiaPlugin.Log.LogWarning("Modelo no encontrado: " + obj); return; }
            // This is null when Club or its renderer is absent, and that null is passed on to
            // ObjModel.Materials.
            var baseMat = PrefabManager.Instance.GetPrefab("Club")?.GetComponentInChildren<UnityEngine.MeshRenderer>(true)?.sharedMaterial;
            string staffName = prefab.name;
            ObjModel.ReplaceVisual(prefab, mesh, ObjModel.Materials(mtls, baseMat, System.IO.Path.ChangeExtension(obj, ".mtl")),
                Agarre.Rotation(staffName), Agarre.Offset(staffName), groundEuler);
            Agarre.Setup(staffName, prefab);
        }
    }
}
