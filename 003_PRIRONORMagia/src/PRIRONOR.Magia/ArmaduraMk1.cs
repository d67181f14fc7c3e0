/*
 * Registers a forge-crafted equipment set with Jotunn: three single-stack material pieces, a chest
 * armour in two variants, a shield and a staff-based cannon. Each item is made by cloning a
 * vanilla prefab, rewriting its shared item data, hiding the cloned visuals and attaching meshes
 * loaded from OBJ files. Register runs from PrefabManager.OnVanillaPrefabsAvailable, and each
 * Registrar method adds its CustomItem only when its base prefab exists. Meshes and materials come
 * from Piece, which caches one Modelo per piece name in _cache until Recargar clears it together
 * with the skin and material caches. At runtime the Player helpers read equipment slots to tell
 * which suit variant, shield or cannon is in use. ReaplicarEscudo rebuilds the shield copy on the
 * equipped instance, using the same principal-axis fitting (Ejes) that places it on the prefab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Core.Economia;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// Set Mk-I: piezas de forja (casco + coraza + grebas) que se combinan en la armadura Mk-I,
    /// la armadura Mk-II, el escudo y el cañón rúnico.
    /// </summary>
    public static class ArmaduraMk1
    {
        /// <summary>
        /// A loaded piece: one mesh plus one material per submesh. Piece caches an empty Modelo
        /// (Mesh null) for a missing or unusable file, so callers test Mesh before use.
        /// </summary>
        public class Modelo
        {
            public Mesh Mesh;
            public Material[] Mats;
        }

        /// <summary>
        /// Prefab names used both to register the items and, through Is, to recognise them in a
        /// player's equipment slots.
        /// </summary>
        public const string PrefabMk2 = "MT_ArmaduraMk2";
        public const string Prefab = "MT_ArmaduraMk1";
        public const string Escudo = "MT_EscudoMk1";
        public const string Canon = "MT_CanonMk1";
        public const string Casco = "MT_CascoMk1";
        public const string Grebas = "MT_GrebasMk1";
        public const string Coraza = "MT_CorazaMk1";
        public static bool Powered;
        /// <summary>
        /// Names given to generated objects. ColocarEscudo skips any mesh whose name starts with
        /// "MT_Mk1", and ReaplicarEscudo deletes old shield copies by NombreEscudoMano.
        /// </summary>
        public const string NombreEscudoMano = "MT_Mk1_escudo_mano";
        public const string NombreCanonSoporte = "MT_Mk1_canon_soporte";
        /// <summary>
        /// Piece cache keyed by piece name ("escudo", "canon", ...). It is created lazily and reset
        /// to null by Recargar.
        /// </summary>
        private static Dictionary<string, Modelo> _cache;
        /// <summary>
        /// Shorthand for building the piece-to-bone pairs in PiezaEscudo and PiezaCanon.
        /// </summary>
        private static KeyValuePair<string, HumanBodyBones> P(string pieza, HumanBodyBones hueso)
            => new KeyValuePair<string, HumanBodyBones>(pieza, hueso);

        public static void Register()
        {
            // The handler unsubscribes itself first, so a later firing of the event does not
            // register the items a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // The three set pieces come first; the Mk-I chest lists them as ingredients and the
            // Mk-II chest lists the Mk-I chest. In each RequirementConfig the numbers are the
            // crafting amount and the per-upgrade-level amount, and the flag marks whether the
            // material is recovered.
            RegistrarPieza(Casco, PRIRONOR.Core.I18n.Tr.Token("magia_casco_mk1"),
                PRIRONOR.Core.I18n.Tr.Token("magia_casco_mk1_d"), "casco_mk1", 8f,
                new[] { new RequirementConfig("BlackMetal", 10, 0, true), new RequirementConfig("Iron", 10, 0, true), new RequirementConfig("Crystal", 3, 0, true) });
            RegistrarPieza(Coraza, PRIRONOR.Core.I18n.Tr.Token("magia_coraza_mk1"),
                PRIRONOR.Core.I18n.Tr.Token("magia_coraza_mk1_d"), "coraza_mk1", 30f,
                new[] { new RequirementConfig("BlackMetal", 30, 0, true), new RequirementConfig("Iron", 30, 0, true),
                        new RequirementConfig("Crystal", 10, 0, true), new RequirementConfig("SurtlingCore", 10, 0, true) });
            RegistrarPieza(Grebas, PRIRONOR.Core.I18n.Tr.Token("magia_grebas_mk1"),
                PRIRONOR.Core.I18n.Tr.Token("magia_grebas_mk1_d"), "grebas_mk1", 18f,
                new[] { new RequirementConfig("BlackMetal", 20, 0, true), new RequirementConfig("Iron", 20, 0, true), new RequirementConfig("SurtlingCore", 4, 0, true) });
            RegistrarArmadura();
            RegistrarArmaduraMk2();
            RegistrarEscudo();
            RegistrarCanon();
            Mk1Canon.EscucharBajas();
            // Fixed values are set for the four combined items only; the loose pieces get none
            // here.
            ValorObjeto.Fijar(Prefab, 2200f);
            ValorObjeto.Fijar(PrefabMk2, 1400f);
            ValorObjeto.Fijar(Escudo, 1000f);
            ValorObjeto.Fijar(Canon, 1100f);
        }

        /// <summary>
        /// El pecho Mk-I: se forja con las tres piezas del set.
        /// </summary>
        private static void RegistrarArmadura()
        {
            // Without the bronze chest to clone, the armour is silently skipped, and
            // RegistrarArmaduraMk2 makes the same check.
            if (PrefabManager.Instance.GetPrefab("ArmorBronzeChest") == null) return;
            CustomItem arm = new CustomItem(Prefab, "ArmorBronzeChest", new ItemConfig
            {
                Name = PRIRONOR.Core.I18n.Tr.Token("magia_armadura_mk1"),
                Description = PRIRONOR.Core.I18n.Tr.Token("magia_armadura_mk1_d"),
                Icon = MTMagiaPlugin.Icon("armadura_mk1"),
                CraftingStation = CraftingStations.Forge, MinStationLevel = 3,
                Requirements = new[] { new RequirementConfig(Casco, 1, 1, true), new RequirementConfig(Coraza, 1, 1, true), new RequirementConfig(Grebas, 1, 1, true),
                    new RequirementConfig("BlackMetal", 0, 10, true), new RequirementConfig("Crystal", 0, 5, true) }
            });
            var sh = arm.ItemDrop.m_itemData.m_shared;
            // Armour is the configured value plus 28. For example, a config value of 40 gives 68.
            sh.m_armor = MTMagiaPlugin.Mk1Armadura.Value + 28f;
            // A new list is built from the inherited modifiers, or from an empty list when they
            // are null, so the appended Frost entry goes into a fresh list object instead of the
            // one the clone carried.
            sh.m_damageModifiers = new List<HitData.DamageModPair>(sh.m_damageModifiers ?? new List<HitData.DamageModPair>())
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.VeryResistant }
            };
            sh.m_armorPerLevel = 4f;
            sh.m_weight = 60f;
            sh.m_movementModifier = 0f;
            sh.m_maxQuality = 3;
            sh.m_useDurability = true;
            sh.m_canBeReparied = true;
            sh.m_maxDurability = MTMagiaPlugin.Mk1Durabilidad.Value;
            // Durability per level is a quarter of the base. A config of 1000 gives 1000 at base
            // and 250 per level.
            sh.m_durabilityPerLevel = MTMagiaPlugin.Mk1Durabilidad.Value * 0.25f;
            // HideVisual must run before EnElSuelo. Otherwise the resting meshes EnElSuelo adds
            // would be disabled along with the cloned chest's renderers.
            HideVisual(arm.ItemPrefab);
            EnElSuelo(arm.ItemPrefab, new[] { "casco", "torso", "piernas" }, 1.9f);
            ItemManager.Instance.AddItem(arm);
        }

        /// <summary>
        /// El traje Mk-II: se forja a partir de la armadura Mk-I.
        /// </summary>
        private static void RegistrarArmaduraMk2()
        {
            if (PrefabManager.Instance.GetPrefab("ArmorBronzeChest") == null) return;
            CustomItem arm = new CustomItem(PrefabMk2, "ArmorBronzeChest", new ItemConfig
            {
                Name = PRIRONOR.Core.I18n.Tr.Token("magia_armadura_mk2"),
                Description = PRIRONOR.Core.I18n.Tr.Token("magia_armadura_mk2_d"),
                Icon = MTMagiaPlugin.Icon("armadura_mk2"),
                CraftingStation = CraftingStations.Forge, MinStationLevel = 3,
                Requirements = new[] { new RequirementConfig(Prefab, 1, 0, true), new RequirementConfig("BlackMetal", 20, 10, true),
                    new RequirementConfig("Crystal", 10, 5, true), new RequirementConfig("SurtlingCore", 5, 2, true) }
            });
            var sh = arm.ItemDrop.m_itemData.m_shared;
            // The Mk-II armour is the Mk-I value scaled by 1.25. With a config of 40 this is (40 +
            // 28) × 1.25 = 85.
            sh.m_armor = (MTMagiaPlugin.Mk1Armadura.Value + 28f) * 1.25f;
            sh.m_armorPerLevel = 4f;
            sh.m_weight = 60f;
            sh.m_movementModifier = 0f;
            sh.m_maxQuality = 3;
            sh.m_damageModifiers = new List<HitData.DamageModPair>(sh.m_damageModifiers ?? new List<HitData.DamageModPair>())
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.VeryResistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Lightning, m_modifier = HitData.DamageModifier.Resistant }
            };
            sh.m_useDurability = true;
            sh.m_canBeReparied = true;
            // With a config of 1000, the Mk-II suit gets 1500 durability and 350 per level.
            sh.m_maxDurability = MTMagiaPlugin.Mk1Durabilidad.Value * 1.5f;
            sh.m_durabilityPerLevel = MTMagiaPlugin.Mk1Durabilidad.Value * 0.35f;
            HideVisual(arm.ItemPrefab);
            // The "mk2:" prefix selects the Mk-II resting meshes and their material through
            // Mk1Skin and Mk1Material.
            EnElSuelo(arm.ItemPrefab, new[] { "mk2:casco", "mk2:torso", "mk2:piernas" }, 1.8f);
            ItemManager.Instance.AddItem(arm);
        }

        /// <summary>
        /// Una pieza suelta del set Mk-I: un material de forja (clon de BlackMetal) que se
        /// combina en la armadura.
        /// </summary>
        private static void RegistrarPieza(string prefab, string name, string desc, string icon, float weight, RequirementConfig[] req)
        {
            // Every piece is a clone of BlackMetal, so none are registered if that prefab is
            // missing.
            if (PrefabManager.Instance.GetPrefab("BlackMetal") == null) return;
            var cfg = new ItemConfig { Name = name, Description = desc, Icon = MTMagiaPlugin.Icon(icon),
                CraftingStation = CraftingStations.Forge, MinStationLevel = 3, Requirements = req };
            CustomItem it = new CustomItem(prefab, "BlackMetal", cfg);
            var sh = it.ItemDrop.m_itemData.m_shared;
            // Turned into a non-stacking, non-upgradable, teleportable material, used only as a
            // forge ingredient.
            sh.m_itemType = global::ItemDrop.ItemData.ItemType.Material;
            sh.m_maxStackSize = 1;
            sh.m_weight = weight;
            sh.m_maxQuality = 1;
            sh.m_teleportable = true;
            // Picks the resting mesh for the floor model: Casco gives "casco", Coraza gives
            // "torso", and any other prefab (Grebas) gives "piernas".
            var slot = prefab == Casco ? "casco" : prefab == Coraza ? "torso" : "piernas";
            HideVisual(it.ItemPrefab);
            EnElSuelo(it.ItemPrefab, new[] { slot }, 1.6f);
            ItemManager.Instance.AddItem(it);
        }

        /// <summary>
        /// True when the named equipment field of a non-null player holds the given prefab.
        /// </summary>
        public static bool WornPart(Player p, string field, string prefab)
            => p != null && Is(Slot(p, field), prefab);

        /// <summary>
        /// Returns 3 while either suit variant is on the chest and 0 otherwise; the individual
        /// pieces are not checked.
        /// </summary>
        public static int Piezas_(Player p)
        {
            if (!Worn(p)) return 0;
            return 3;
        }

        /// <summary>
        /// El escudo Mk-I, clon del escudo de torre (o del de bandas si no existe).
        /// </summary>
        private static void RegistrarEscudo()
        {
            // Prefers the iron tower shield as the clone base and falls back to the banded shield.
            // If neither exists the shield is not registered.
            string basePrefab = PrefabManager.Instance.GetPrefab("ShieldIronTower") != null ? "ShieldIronTower" : "ShieldBanded";
            if (PrefabManager.Instance.GetPrefab(basePrefab) == null) return;
            CustomItem sh = new CustomItem(Escudo, basePrefab, new ItemConfig
            {
                Name = PRIRONOR.Core.I18n.Tr.Token("magia_escudo_mk1"),
                Description = PRIRONOR.Core.I18n.Tr.Token("magia_escudo_mk1_d"),
                Icon = MTMagiaPlugin.Icon("escudo_mk1"),
                CraftingStation = CraftingStations.Forge, MinStationLevel = 3,
                Requirements = new[] { new RequirementConfig("BlackMetal", 15, 5, true), new RequirementConfig("Iron", 15, 5, true), new RequirementConfig("Crystal", 0, 3, true),
                    new RequirementConfig("SurtlingCore", 0, 1, true) }
            });
            var sh2 = sh.ItemDrop.m_itemData.m_shared;
            // Block power comes from config and rises by 8 per upgrade level.
            sh2.m_blockPower = MTMagiaPlugin.Mk1BloqueoEscudo.Value;
            sh2.m_blockPowerPerLevel = 8f;
            sh2.m_deflectionForce = 80f;
            sh2.m_weight = 18f;
            sh2.m_movementModifier = 0f;
            sh2.m_damageModifiers = new List<HitData.DamageModPair>(sh2.m_damageModifiers ?? new List<HitData.DamageModPair>())
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Lightning, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Spirit, m_modifier = HitData.DamageModifier.Immune }
            };
            // Durability is tripled from the base shield's own values rather than set from config.
            sh2.m_maxDurability *= 3f;
            sh2.m_durabilityPerLevel *= 3f;
            sh2.m_maxQuality = 3;
            // ShieldInHand adds the Mk-I mesh copy and then hides the clone's visuals.
            ShieldInHand(sh.ItemPrefab);
            ItemManager.Instance.AddItem(sh);
        }

        /// <summary>
        /// Las mallas en reposo de las piezas, colgadas del prefab y apoyadas en el suelo.
        /// </summary>
        private static void EnElSuelo(GameObject prefab, string[] piezas, float escala)
        {
            // All resting meshes hang from one root scaled by escala. Each child sits at identity
            // under the root, so mesh bounds share the root's local space.
            var root = new GameObject("MT_Mk1_suelo");
            root.transform.SetParent(prefab.transform, false);
            root.transform.localScale = Vector3.one * escala;
            Bounds? hueco = null;
            // The material is chosen from the first piece name only and reused for every mesh, so
            // piezas must not be empty.
            Material mat = Mk1Material.BodyDe(piezas[0]);
            foreach (string pieza in piezas)
            {
                // A piece with no resting mesh is skipped; if none resolve, the root stays empty
                // at the prefab origin.
                Mesh m = Mk1Skin.RestingMesh(pieza, 75f);
                if (m == null) continue;
                var cv = new GameObject(pieza);
                cv.transform.SetParent(root.transform, false);
                cv.AddComponent<MeshFilter>().sharedMesh = m;
                var r = cv.AddComponent<MeshRenderer>();
                if (mat != null) r.sharedMaterial = mat;
                // Grows one bounding box over every placed mesh; the first mesh seeds it.
                if (hueco == null) hueco = m.bounds;
                else { var b = hueco.Value; b.Encapsulate(m.bounds); hueco = b; }
            }
            if (hueco != null)
            {
                var b = hueco.Value;
                // Moves the root so the combined box's bottom-centre lands on the prefab origin,
                // which puts the model on the ground. For example, centre x 0.2, min y -0.4 and
                // escala 2 give the position (-0.4, 0.8, 0), which maps the bottom point to (0, 0,
                // 0).
                root.transform.localPosition = -new Vector3(b.center.x, b.min.y, b.center.z) * escala;
            }
        }

        /// <summary>
        /// El cañón en el suelo, acostado.
        /// </summary>
        private static void CanonEnSuelo(GameObject prefab)
        {
            Modelo mk = Piece("canon");
            if (mk.Mesh == null) return;
            var root = new GameObject("MT_Mk1_canon_suelo");
            root.transform.SetParent(prefab.transform, false);
            // Rotated 90° about X so the cannon lies flat on the ground.
            root.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            root.AddComponent<MeshFilter>().sharedMesh = mk.Mesh;
            var r = root.AddComponent<MeshRenderer>();
            r.sharedMaterials = mk.Mats;
        }

        /// <summary>
        /// Una copia oculta del cañón sobre la malla más grande del attach, alineada con sus ejes.
        /// </summary>
        private static void CanonParaSoporte(GameObject prefab)
        {
            // The copy is fitted to the largest mesh under "attach", compared by squared bounds
            // size. If there is no mesh it hangs from "attach" itself, unrotated, at that
            // transform's origin.
            var att = prefab.transform.Find("attach");
            Modelo mk = Piece("canon");
            if (att == null || mk.Mesh == null) return;
            MeshFilter src = null;
            foreach (MeshFilter mfx in att.GetComponentsInChildren<MeshFilter>(true))
                if (mfx.sharedMesh != null && (src == null || mfx.sharedMesh.bounds.size.sqrMagnitude > src.sharedMesh.bounds.size.sqrMagnitude)) src = mfx;
            Transform parent = src != null ? src.transform : att;
            Ejes(mk.Mesh, out Vector3 cg, out Vector3[] bax, out float[] blen);
            var rot = Quaternion.identity;
            var pcen = Vector3.zero;
            if (src != null)
            {
                Ejes(src.sharedMesh, out pcen, out var ax, out var _);
                // Turns the cannon's longest axis onto the source mesh's longest axis.
                rot = Quaternion.FromToRotation(bax[0], ax[0]);
            }
            // Scales the cannon so its longest extent measures 0.9 in world units, dividing out
            // the parent's X scale. For example, a length of 2 and a lossyScale of 0.5 give sc =
            // 0.9 / 2 / 0.5 = 0.9, and 2 × 0.9 × 0.5 = 0.9.
            float sc = 0.9f / Mathf.Max(0.01f, blen[0]) / Mathf.Max(0.0001f, parent.lossyScale.x);
            var root = new GameObject(NombreCanonSoporte);
            root.transform.SetParent(parent, false);
            root.transform.localRotation = rot;
            root.transform.localScale = Vector3.one * sc;
            // Places the scaled, rotated cannon centroid on the source centroid pcen, or on the
            // origin when there is no source.
            root.transform.localPosition = pcen - rot * (cg * sc);
            root.AddComponent<MeshFilter>().sharedMesh = mk.Mesh;
            var r = root.AddComponent<MeshRenderer>();
            r.sharedMaterials = mk.Mats;
            // The copy is built with its renderer off.
            r.enabled = false;
        }

        private static void ShieldInHand(GameObject root)
        {
            // Placement runs while the clone's renderers are still enabled, because soloVisibles =
            // true only considers enabled meshes. HideVisual then disables every renderer on the
            // prefab, the newly added copy included.
            bool colocar = ColocarEscudo(root, true, 1f);
            HideVisual(root);
            if (!colocar) MTMagiaPlugin.Log.LogWarning("Mk-I: no se pudo poner el escudo en la mano");
        }

        /// <summary>
        /// Pone una copia Mk-I del escudo sobre la malla más grande del clon <paramref name="root"/>,
        /// orientada y escalada según los ejes de las dos mallas y los ajustes de configuración.
        /// </summary>
        public static bool ColocarEscudo(GameObject root, bool soloVisibles, float extra = 1f)
        {
            MeshFilter src = null;
            Transform attach = root.transform.Find("attach");
            // Searches under "attach" when it exists, otherwise the whole root, for the largest
            // mesh that has a renderer. Names starting with "MT_Mk1" are skipped, so earlier
            // copies and the cannon support are never chosen.
            foreach (MeshFilter mf in (attach != null ? attach.gameObject : root).GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer r0 = mf.GetComponent<MeshRenderer>();
                if (mf.sharedMesh == null || r0 == null) continue;
                if (soloVisibles && !r0.enabled) continue;
                if (mf.name.StartsWith("MT_Mk1")) continue;
                if (src == null || mf.sharedMesh.bounds.size.sqrMagnitude > src.sharedMesh.bounds.size.sqrMagnitude) src = mf;
            }
            Modelo mk = Piece("escudo");
            if (src == null || mk.Mesh == null) return false;

            // Principal axes are fitted to both meshes: index 0 is the longest axis, and lengths
            // are the extent along each axis. Their signs come out arbitrary.
            Ejes(src.sharedMesh, out Vector3 cent, out Vector3[] ejesSrc, out float[] largoSrc);
            Ejes(mk.Mesh, out Vector3 centMk, out Vector3[] ejesMk, out float[] largoMk);
            // triedros a derechas
            if (Vector3.Dot(Vector3.Cross(ejesMk[0], ejesMk[1]), ejesMk[2]) < 0f) ejesMk[2] = -ejesMk[2];
            if (Vector3.Dot(Vector3.Cross(ejesSrc[0], ejesSrc[1]), ejesSrc[2]) < 0f) ejesSrc[2] = -ejesSrc[2];
            // The flip option negates two axes at once, which keeps the frame right-handed and
            // turns the model half a turn about its long axis.
            if (MTMagiaPlugin.Mk1EscudoManoVoltear.Value) { ejesMk[1] = -ejesMk[1]; ejesMk[2] = -ejesMk[2]; }
            var qSrc = Quaternion.LookRotation(ejesMk[2], ejesMk[0]);
            // Carries the Mk mesh frame (forward = third axis, up = longest axis) onto the source
            // frame. The configured Euler rotation sits rightmost, so it is applied in the model's
            // own space before the alignment.
            var qDst = Quaternion.LookRotation(ejesSrc[2], ejesSrc[0]) * Quaternion.Inverse(qSrc)
                       * Quaternion.Euler(MTMagiaPlugin.Mk1EscudoManoGiro.Value);

            // Matches the longest extents, then applies the config scale and extra. For example, a
            // source of 1.2 and a model of 0.6 with both factors at 1 give a scale of 2.
            var escale = largoSrc[0] / Mathf.Max(0.01f, largoMk[0]) * MTMagiaPlugin.Mk1EscudoManoEscala.Value * extra;
            // On a degenerate fit the code falls back to the config scale, the config rotation
            // alone and the bounds centres; ejesSrc is still used for the offsets below.
            if (float.IsNaN(escale) || float.IsInfinity(escale) || escale <= 0f || float.IsNaN(qDst.x))
            {
                MTMagiaPlugin.Log.LogWarning(string.Format("Mk-I: ajuste del escudo inválido (escala {0}); se usa tamaño 1", escale));
                escale = MTMagiaPlugin.Mk1EscudoManoEscala.Value;
                qDst = Quaternion.Euler(MTMagiaPlugin.Mk1EscudoManoGiro.Value);
                cent = src.sharedMesh.bounds.center;
                centMk = mk.Mesh.bounds.center;
            }
            var olay = new GameObject(NombreEscudoMano);
            olay.transform.SetParent(src.transform, false);
            olay.transform.localRotation = qDst;
            olay.transform.localScale = Vector3.one * escale;
            // The push direction is the source's third axis, signed to point toward the side where
            // the source centroid lies.
            var back = Vector3.Dot(cent, ejesSrc[2]) < 0f ? -ejesSrc[2] : ejesSrc[2];
            // Separation and height are world distances, so they are divided by the source's X
            // scale to give local units.
            var off = MTMagiaPlugin.Mk1EscudoManoSeparacion.Value / Mathf.Max(0.01f, src.transform.lossyScale.x);
            var eUp = ejesSrc[0];
            var up = MTMagiaPlugin.Mk1EscudoManoAltura.Value / Mathf.Max(0.01f, src.transform.lossyScale.x);
            // Lines up the two centroids, then shifts the copy outward by the separation and along
            // the long axis by the height.
            olay.transform.localPosition = cent - qDst * (centMk * escale) + back * off + eUp * up;
            // Takes the source's layer so the copy renders and is culled with the shield it
            // covers.
            olay.layer = src.gameObject.layer;
            olay.AddComponent<MeshFilter>().sharedMesh = mk.Mesh;
            var r = olay.AddComponent<MeshRenderer>();
            r.sharedMaterials = mk.Mats;
            return true;
        }

        /// <summary>
        /// Centro, ejes principales y largos de una malla; si no se puede leer, los de su caja.
        /// </summary>
        private static void Ejes(Mesh mesh, out Vector3 c, out Vector3[] ax, out float[] len)
        {
            // Unreadable meshes yield no vertices and go straight to the bounds fallback. At least
            // 3 vertices are needed for the vertex fit.
            Vector3[] verts = mesh.isReadable ? mesh.vertices : new Vector3[0];
            if (verts.Length >= 3)
            {
                Ejes(verts, out c, out ax, out len);
                // A zero or NaN main length (for example all vertices at one point) falls through
                // to the bounding box.
                if (!float.IsNaN(len[0]) && len[0] > 0f) return;
            }
            Bounds b = mesh.bounds;
            c = b.center;
            var dirs = new[] { Vector3.right, Vector3.up, Vector3.forward };
            var sizes = new[] { b.size.x, b.size.y, b.size.z };
            var orden = new[] { 0, 1, 2 };
            // Fallback axes are the unit axes ordered by box size, largest first. For example, a
            // size of (0.2, 1.5, 0.6) gives the axes up, forward, right with lengths 1.5, 0.6,
            // 0.2.
            Array.Sort(orden, (x, y) => sizes[y].CompareTo(sizes[x]));
            ax = new[] { dirs[orden[0]], dirs[orden[1]], dirs[orden[2]] };
            len = new[] { sizes[orden[0]], sizes[orden[1]], sizes[orden[2]] };
        }

        /// <summary>
        /// Vuelve a poner la copia Mk-I en el escudo que el jugador lleva en la mano izquierda.
        /// </summary>
        public static bool ReaplicarEscudo(Player p)
        {
            // Acts only when the left hand holds the Mk-I shield and its visual instance can be
            // found.
            if (p == null || !Is(Slot(p, "m_leftItem"), Escudo)) return false;
            VisEquipment vis = p.GetComponent<VisEquipment>();
            GameObject inst = vis != null ? Campos.InstanciaIzquierda(vis) : null;
            if (inst == null) return false;
            foreach (MeshRenderer mr in inst.GetComponentsInChildren<MeshRenderer>(true))
                if (mr.name == NombreEscudoMano) UnityEngine.Object.Destroy(mr.gameObject);
            // soloVisibles is false, so disabled renderers still count as candidates. The size
            // factor is the configured armour scale while a suit is worn, otherwise 1.
            return ColocarEscudo(inst, false, ConArmadura(p));
        }

        /// <summary>
        /// Ejes principales de una nube de vértices (iteración de potencia sobre la covarianza)
        /// y el largo de la nube a lo largo de cada uno.
        /// </summary>
        private static void Ejes(Vector3[] v, out Vector3 c, out Vector3[] ax, out float[] len)
        {
            c = Vector3.zero;
            foreach (Vector3 x in v) c += x;
            // Max(1, …) avoids dividing by zero on an empty array.
            c /= Mathf.Max(1, v.Length);
            // The covariance sums are left unnormalised; power iteration only needs directions, so
            // the vertex count doesn't matter.
            float xx = 0f, xy = 0f, xz = 0f, yy = 0f, yz = 0f, zz = 0f;
            foreach (Vector3 x in v)
            {
                Vector3 d = x - c;
                xx += d.x * d.x;
                xy += d.x * d.y;
                xz += d.x * d.z;
                yy += d.y * d.y;
                yz += d.y * d.z;
                zz += d.z * d.z;
            }
            Func<Vector3, Vector3> cov = a => new Vector3(
                xx * a.x + xy * a.y + xz * a.z,
                xy * a.x + yy * a.y + yz * a.z,
                xz * a.x + yz * a.y + zz * a.z);
            // The fixed seed plus 60 multiply-and-normalise steps converge on the dominant
            // eigenvector. If the covariance is zero, normalised returns the zero vector, which
            // yields zero lengths and triggers the caller's fallback.
            Vector3 e0 = new Vector3(0.3f, 0.9f, 0.2f);
            for (int k = 0; k < 60; k++) e0 = cov(e0).normalized;
            // The second axis starts perpendicular to e0. Crossing with up instead of right when
            // e0 is almost along X avoids a near-zero cross product.
            Vector3 e1 = Vector3.Cross(e0, Mathf.Abs(e0.x) < 0.9f ? Vector3.right : Vector3.up).normalized;
            for (int k = 0; k < 60; k++)
            {
                e1 = cov(e1);
                // Removing the e0 component each step deflates the iteration onto the second
                // eigenvector.
                e1 = (e1 - Vector3.Dot(e1, e0) * e0).normalized;
            }
            // The third axis completes the frame; its sign is not controlled, which is why
            // ColocarEscudo re-checks handedness.
            Vector3 e2 = Vector3.Cross(e0, e1).normalized;
            ax = new[] { e0, e1, e2 };
            len = new float[3];
            for (int k = 0; k < 3; k++)
            {
                float min = float.MaxValue;
                float max = float.MinValue;
                foreach (Vector3 x in v)
                {
                    float d = Vector3.Dot(x - c, ax[k]);
                    min = Mathf.Min(min, d);
                    max = Mathf.Max(max, d);
                }
                // The length is the spread of vertex projections on the axis, from the minimum to
                // the maximum.
                len[k] = max - min;
            }
        }

        /// <summary>
        /// Returns component indices ordered from largest to smallest. For example, (0.2, 1.5, 0.6)
        /// gives [1, 2, 0].
        /// </summary>
        private static int[] Axes(Vector3 s)
        {
            var a = new[] { 0, 1, 2 };
            Array.Sort(a, (x, y) => s[y].CompareTo(s[x]));
            return a;
        }
        /// <summary>
        /// Maps 0 to right and 1 to up; any other index gives forward.
        /// </summary>
        private static Vector3 Axis(int i) => i == 1 ? Vector3.up : (i == 0 ? Vector3.right : Vector3.forward);

        /// <summary>
        /// El cañón Mk-I, clon de un bastón de la magia elemental.
        /// </summary>
        private static void RegistrarCanon()
        {
            // Clones the ice-shards staff, or the fireball staff if that one is missing.
            string basePrefab = PrefabManager.Instance.GetPrefab("StaffIceShards") != null ? "StaffIceShards" : "StaffFireball";
            if (PrefabManager.Instance.GetPrefab(basePrefab) == null) return;
            CustomItem cn = new CustomItem(Canon, basePrefab, new ItemConfig
            {
                Name = PRIRONOR.Core.I18n.Tr.Token("magia_canon_mk1"),
                Description = PRIRONOR.Core.I18n.Tr.Token("magia_canon_mk1_d"),
                Icon = MTMagiaPlugin.Icon("canon_mk1"),
                CraftingStation = CraftingStations.Forge, MinStationLevel = 3,
                Requirements = new[] { new RequirementConfig("BlackMetal", 20, 5, true), new RequirementConfig("Iron", 10, 5, true), new RequirementConfig("SurtlingCore", 5, 2, true), new RequirementConfig("Crystal", 0, 3, true) }
            });
            var sh = cn.ItemDrop.m_itemData.m_shared;
            sh.m_itemType = global::ItemDrop.ItemData.ItemType.OneHandedWeapon;
            sh.m_skillType = Skills.SkillType.ElementalMagic;
            // Splits the configured bullet damage. For example, a config of 100 gives 50 blunt, 50
            // pierce and 20 fire.
            sh.m_damages = new HitData.DamageTypes { m_blunt = MTMagiaPlugin.Mk1DanoBala.Value * 0.5f, m_pierce = MTMagiaPlugin.Mk1DanoBala.Value * 0.5f, m_fire = MTMagiaPlugin.Mk1DanoBala.Value * 0.2f };
            sh.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 8f, m_pierce = 8f, m_fire = 3f };
            // Eitr cost is zeroed on both attacks and the inherited status effect is removed.
            sh.m_attack.m_attackEitr = 0f;
            sh.m_attackStatusEffect = null;
            sh.m_secondaryAttack.m_attackEitr = 0f;
            sh.m_weight = 12f;
            sh.m_maxQuality = 4;
            sh.m_useDurability = true;
            sh.m_canBeReparied = true;
            sh.m_maxDurability = MTMagiaPlugin.Mk1CanonDurabilidad.Value;
            // With a cannon durability of 400, each level adds 200.
            sh.m_durabilityPerLevel = MTMagiaPlugin.Mk1CanonDurabilidad.Value * 0.5f;
            // Order matters: the clone is hidden first, then the visible floor model is added,
            // then the support copy is added with its renderer already off.
            HideVisual(cn.ItemPrefab);
            CanonEnSuelo(cn.ItemPrefab);
            CanonParaSoporte(cn.ItemPrefab);
            ItemManager.Instance.AddItem(cn);
        }

        private static void HideVisual(GameObject prefab)
        {
            // Particle systems keep running but stop emitting; renderers and lights are simply
            // disabled.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true)) l.enabled = false;
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true)) { var em = ps.emission; em.enabled = false; }
        }

        /// <summary>
        /// Matches on the drop prefab's name, so it returns false for a null item or an item
        /// without a drop prefab.
        /// </summary>
        public static bool Is(global::ItemDrop.ItemData it, string prefab) => it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == prefab;

        public static global::ItemDrop.ItemData Slot(Player p, string field)
        {
            if (p == null) return null;
            switch (field)
            {
                case "m_chestItem":     return Campos.Pecho(p);
                case "m_rightItem":     return Campos.ManoDerecha(p);
                case "m_leftItem":      return Campos.ManoIzquierda(p);
                // Chest and hand slots go through Campos; any other field name is read by Harmony
                // reflection on the player.
                default: return Traverse.Create((object)p).Field(field).GetValue<global::ItemDrop.ItemData>();
            }
        }

        public static bool Worn(Player p) => Actual(p) != null;

        /// <summary>Factor del coste de magia según el rango del jugador en la escuela.</summary>
        public static float FactorMana(Player p)
        {
            // The rank in the Tierra school is clamped to 0..6. For example, rank 3 gives 0.76,
            // rank 9 clamps to 0.50, and a null player gives 1.0.
            int rango = p != null ? Mathf.Clamp(Escuelas.Rank(p, Escuela.Tierra), 0, ManaPorRango.Length - 1) : 0;
            return ManaPorRango[rango];
        }

        private static readonly float[] ManaPorRango = { 1.0f, 0.92f, 0.84f, 0.76f, 0.68f, 0.60f, 0.50f };

        /// <summary>
        /// True only when the chest holds the Mk-I prefab, not the Mk-II.
        /// </summary>
        public static bool WornMk1(Player p) => Actual(p) is var m && m == VarianteMk.Mk1;

        /// <summary>El mono llevado, o null si no hay ninguno.</summary>
        public static VarianteMk Actual(Player p)
        {
            if (p == null) return null;
            // Only the chest slot decides the variant; the Mk-I prefab is tested before Mk-II.
            var pecho = Slot(p, "m_chestItem");
            if (Is(pecho, Prefab)) return VarianteMk.Mk1;
            if (Is(pecho, PrefabMk2)) return VarianteMk.Mk2;
            return null;
        }

        public static float Mult(Player p, float valorMk1)
        {
            var m = Actual(p);
            // Without a suit the multiplier is neutral (1); otherwise the worn variant maps the
            // Mk-I value.
            return m == null ? 1f : m.Mult(valorMk1);
        }

        public static float Fuerza(Player p)
        {
            var m = Actual(p);
            return m == null ? 0f : m.Fuerza;
        }

        public static float Tamano(Player p)
        {
            var m = Actual(p);
            // The configured size is scaled by the variant's Escala, or left as it is when no suit
            // is worn.
            return MTMagiaPlugin.Mk1Tamano.Value * (m != null ? m.Escala : 1f);
        }

        public static float ConArmadura(Player p)
            => Worn(p) ? MTMagiaPlugin.Mk1ConArmaduraEscala.Value : 1f;

        /// <summary>
        /// ¿Va el jugador con el cañón en la mano?
        /// </summary>
        public static bool HoldsCanon(Player p) => p != null && Is(Slot(p, "m_rightItem"), Canon);

        /// <summary>Se vacían todas las cachés de modelo.</summary>
        public static void Recargar()
        {
            // Piece reloads from disk on its next call. Setting Rebuild asks ArmaduraMk1Ctrl to
            // rebuild with the fresh models.
            _cache = null;
            Mk1Skin.ClearCache();
            Mk1Material.ClearCache();
            ArmaduraMk1Ctrl.Rebuild = true;
        }

        /// <summary>
        /// File stem used for the "escudo" piece in place of its own name.
        /// </summary>
        public static string ArchivoEscudo => "escudo2";
        public static readonly KeyValuePair<string, HumanBodyBones>[] PiezaEscudo = { P("escudo", HumanBodyBones.LeftLowerArm) };
        public static readonly KeyValuePair<string, HumanBodyBones>[] PiezaCanon = { P("canon", HumanBodyBones.RightLowerArm) };

        public static Modelo Piece(string name)
        {
            if (_cache == null) _cache = new Dictionary<string, Modelo>();

            if (_cache.TryGetValue(name, out Modelo m)) return m;
            // For example, "canon" loads "mk1_canon.obj" and "escudo" loads "mk1_escudo2.obj",
            // with the path resolved by MkPuente.Modelo.
            string dir = MkPuente.Modelo("mk1_" + (name == "escudo" ? ArchivoEscudo : name) + ".obj");
            Mesh mesh = ObjModel.Load(dir, out List<string> mats);
            // A failed load is cached as an empty Modelo, so the file is not retried until
            // Recargar.
            if (mesh == null) { MTMagiaPlugin.Log.LogWarning(("Mk-I: falta la pieza " + dir)); return _cache[name] = new Modelo(); }
            mesh.RecalculateTangents();
            Material body = name == "escudo" ? Mk1Material.Escudo() : (name == "canon" ? Mk1Material.Canon() : Mk1Material.Armas());
            // A missing body material is also cached as empty, and the mesh is discarded.
            if (body == null) return _cache[name] = new Modelo();
            var mats2 = new Material[mesh.subMeshCount];
            // Submeshes whose material name contains "UnderArmor" get the joint material and the
            // rest get the body. mats is indexed per submesh, so the loader must return at least
            // one name per submesh.
            for (int i = 0; i < mats2.Length; i++) mats2[i] = mats[i].Contains("UnderArmor") ? Mk1Material.Joint() : body;
            return _cache[name] = new Modelo { Mesh = mesh, Mats = mats2 };
        }
    }
}
