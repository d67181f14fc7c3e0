/*
 * Registers five custom items with Jotunn. Three single-stack crafting components are cloned from
 * BlackMetal. A chest armor cloned from ArmorBronzeChest uses those components in its recipe. A
 * shield and a one-handed weapon are cloned from vanilla shields and staffs. Each item gets its
 * stats written on its shared item data, and its inherited visuals are hidden and replaced with
 * OBJ meshes that Piece loads and caches until Recargar clears them. ColocarEscudo fits the shield
 * mesh onto a base mesh by matching principal axes computed in Ejes, once on the prefab and again
 * on a player's left-hand instance through ReaplicarEscudo. The player helpers read equipped slots
 * and compare drop prefab names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Magia
{
    public static class ArmaduraMk1
    {
        /// <summary>
        /// Prefab names of the registered items. Is compares them with ItemData.m_dropPrefab.name,
        /// so renaming one changes which equipped items count as this gear.
        /// </summary>
        public const string Prefab = "MT_ArmaduraMk1";
        public const string Escudo = "MT_EscudoMk1";
        public const string Canon = "MT_CanonMk1";
        public const string Casco = "MT_CascoMk1";
        public const string Grebas = "MT_GrebasMk1";
        public const string Coraza = "MT_CorazaMk1";

        public static bool Powered;

        /// <summary>
        /// Fifteen pairs that map a piece name to the humanoid bone it follows, with right and left
        /// limbs listed as pairs.
        /// </summary>
        public static readonly KeyValuePair<string, HumanBodyBones>[] Piezas =
        {
            P("cabeza", HumanBodyBones.Head), P("pecho", HumanBodyBones.Chest),
            P("cadera", HumanBodyBones.Hips),
            P("brazo_der", HumanBodyBones.RightUpperArm),
            P("brazo_izq", HumanBodyBones.LeftUpperArm),
            P("antebrazo_der", HumanBodyBones.RightLowerArm),
            P("antebrazo_izq", HumanBodyBones.LeftLowerArm),
            P("mano_der", HumanBodyBones.RightHand), P("mano_izq", HumanBodyBones.LeftHand),
            P("muslo_der", HumanBodyBones.RightUpperLeg),
            P("muslo_izq", HumanBodyBones.LeftUpperLeg),
            P("pierna_der", HumanBodyBones.RightLowerLeg),
            P("pierna_izq", HumanBodyBones.LeftLowerLeg),
            P("pie_der", HumanBodyBones.RightFoot), P("pie_izq", HumanBodyBones.LeftFoot),
        };

        /// <summary>
        /// Single-entry table that attaches the escudo piece to the left forearm bone.
        /// </summary>
        public static readonly KeyValuePair<string, HumanBodyBones>[] PiezaEscudo =
        {
            P("escudo", HumanBodyBones.LeftLowerArm),
        };

        /// <summary>
        /// Single-entry table that attaches the canon piece to the right forearm bone.
        /// </summary>
        public static readonly KeyValuePair<string, HumanBodyBones>[] PiezaCanon =
        {
            P("canon", HumanBodyBones.RightLowerArm),
        };

        /// <summary>
        /// Shorthand that keeps the bone tables above on few lines.
        /// </summary>
        private static KeyValuePair<string, HumanBodyBones> P(string pieza, HumanBodyBones hueso)
        {
            return new KeyValuePair<string, HumanBodyBones>(pieza, hueso);
        }

        /// <summary>
        /// One loaded OBJ model with one material per submesh. An instance whose Mesh is null marks
        /// a model that failed to load, and it is cached like a good one.
        /// </summary>
        public class Modelo
        {
            public Mesh Mesh;
            public Material[] Mats;
        }

        /// <summary>
        /// Keyed by piece name. It stays null until the first Piece call, and Recargar sets it back
        /// to null so the next call reloads from disk.
        /// </summary>
        private static Dictionary<string, Modelo> _cache;

        public static void Register()
        {
            // Detaching first means a later raise of the event cannot register the items a second
            // time.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            // The three components take recipe amounts only, because each has max quality 1 and
            // never upgrades.
            RegistrarPieza(Casco, PRIRONOR.Core.I18n.Tr.Token("magia_casco_mk1"),
                PRIRONOR.Core.I18n.Tr.Token("magia_casco_mk1_d"), "casco_mk1", 8f,
                new RequirementConfig("BlackMetal", 10), new RequirementConfig("Iron", 10),
                new RequirementConfig("Crystal", 3));

            RegistrarPieza(Coraza, PRIRONOR.Core.I18n.Tr.Token("magia_coraza_mk1"),
                PRIRONOR.Core.I18n.Tr.Token("magia_coraza_mk1_d"), "coraza_mk1", 30f,
                new RequirementConfig("BlackMetal", 30), new RequirementConfig("Iron", 30),
                new RequirementConfig("Crystal", 10), new RequirementConfig("SurtlingCore", 10));

            RegistrarPieza(Grebas, PRIRONOR.Core.I18n.Tr.Token("magia_grebas_mk1"),
                PRIRONOR.Core.I18n.Tr.Token("magia_grebas_mk1_d"), "grebas_mk1", 18f,
                new RequirementConfig("BlackMetal", 20), new RequirementConfig("Iron", 20),
                new RequirementConfig("SurtlingCore", 4));

            // Must run after the components are registered, because the armor recipe names Casco,
            // Coraza and Grebas.
            RegistrarArmadura();

            RegistrarEscudo();

            RegistrarCanon();
        }

        private static void RegistrarArmadura()
        {
            // If the base prefab is missing, the armor is skipped silently instead of failing.
            if (PrefabManager.Instance.GetPrefab("ArmorBronzeChest") == null) return;

            // Jotunn's RequirementConfig(item, amount, amountPerLevel): crafting costs one of each
            // component, and each upgrade costs another set plus 10 BlackMetal and 5 Crystal,
            // which appear only on upgrades.
            CustomItem ci = new CustomItem(Prefab, "ArmorBronzeChest", new ItemConfig
            {
                Name = PRIRONOR.Core.I18n.Tr.Token("magia_armadura_mk1"),
                Description = PRIRONOR.Core.I18n.Tr.Token("magia_armadura_mk1_d"),
                Icon = MTMagiaPlugin.Icon("armadura_mk1"),
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 3,
                Requirements = new[]
                {
                    new RequirementConfig(Casco, 1, 1), new RequirementConfig(Coraza, 1, 1),
                    new RequirementConfig(Grebas, 1, 1),
                    new RequirementConfig("BlackMetal", 0, 10),
                    new RequirementConfig("Crystal", 0, 5),
                },
            });
            // m_shared is the data every instance of the item reads, so the writes below set the
            // stats for all copies.
            ItemDrop.ItemData.SharedData sh = ci.ItemDrop.m_itemData.m_shared;
            // With m_armorPerLevel 4, a config value of 20 gives 48 armor at quality 1 and 56 at
            // quality 3.
            sh.m_armor = MTMagiaPlugin.Mk1Armadura.Value + 28f;
            // Builds a new list from the inherited modifiers, or from an empty list when they are
            // null, and appends Frost VeryResistant. The base item's list object is left as it
            // was.
            sh.m_damageModifiers = new List<HitData.DamageModPair>(sh.m_damageModifiers ??
                new List<HitData.DamageModPair>())
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.VeryResistant },
            };
            sh.m_armorPerLevel = 4f;
            sh.m_weight = 60f;
            sh.m_movementModifier = 0f;
            sh.m_maxQuality = 3;
            sh.m_useDurability = true;
            sh.m_canBeReparied = true;

            // Each upgrade adds a quarter of the base durability: a config of 400 gives 500 at
            // quality 2 and 600 at quality 3.
            sh.m_maxDurability = MTMagiaPlugin.Mk1Durabilidad.Value;
            sh.m_durabilityPerLevel = MTMagiaPlugin.Mk1Durabilidad.Value * 0.25f;

            // HideVisual must run before EnElSuelo, or it would also disable the renderers
            // EnElSuelo adds.
            HideVisual(ci.ItemPrefab);
            EnElSuelo(ci.ItemPrefab, new[] { "casco", "torso", "piernas" }, 2.3f);

            ItemManager.Instance.AddItem(ci);
        }

        /// <summary>
        /// Builds one crafting component on a BlackMetal clone. Any prefab other than Casco or
        /// Coraza gets the "piernas" ground model.
        /// </summary>
        private static void RegistrarPieza(string prefab, string name, string desc,
            string icon, float weight, params RequirementConfig[] req)
        {
            if (PrefabManager.Instance.GetPrefab("BlackMetal") == null) return;

            CustomItem ci = new CustomItem(prefab, "BlackMetal", new ItemConfig
            {
                Name = name, Description = desc, Icon = MTMagiaPlugin.Icon(icon),
                CraftingStation = CraftingStations.Forge, MinStationLevel = 3,
                Requirements = req,
            });
            ItemDrop.ItemData.SharedData sh = ci.ItemDrop.m_itemData.m_shared;
            // Material type keeps the component out of equipment slots. Stack size 1 and quality 1
            // make each one a single non-upgradable object.
            sh.m_itemType = ItemDrop.ItemData.ItemType.Material;
            sh.m_maxStackSize = 1;
            sh.m_weight = weight;
            sh.m_maxQuality = 1;
            // Set explicitly, since the value would otherwise be inherited from the metal base.
            sh.m_teleportable = true;

            string slot = prefab == Casco ? "casco" : prefab == Coraza ? "torso" : "piernas";
            HideVisual(ci.ItemPrefab);
            EnElSuelo(ci.ItemPrefab, new[] { slot }, 1.6f);

            ItemManager.Instance.AddItem(ci);
        }

        /// <summary>
        /// The field name is passed to Slot, so it must be one of the player's equipment field
        /// names.
        /// </summary>
        public static bool WornPart(Player p, string field, string prefab)
        {
            return p != null && Is(Slot(p, field), prefab);
        }

        /// <summary>
        /// Returns 3 only when the assembled chest armor is worn, and 0 otherwise. Loose components
        /// are not counted.
        /// </summary>
        public static int Piezas_(Player p)
        {
            return Worn(p) ? 3 : 0;
        }

        private static void RegistrarEscudo()
        {
            // Prefers ShieldIronTower and falls back to ShieldBanded. Registration is dropped only
            // when the chosen base is missing.
            string basePrefab = PrefabManager.Instance.GetPrefab("ShieldIronTower") != null
                ? "ShieldIronTower" : "ShieldBanded";
            if (PrefabManager.Instance.GetPrefab(basePrefab) == null) return;

            CustomItem ci = new CustomItem(Escudo, basePrefab, new ItemConfig
            {
                Name = PRIRONOR.Core.I18n.Tr.Token("magia_escudo_mk1"),
                Description = PRIRONOR.Core.I18n.Tr.Token("magia_escudo_mk1_d"),
                Icon = MTMagiaPlugin.Icon("escudo_mk1"),
                CraftingStation = CraftingStations.Forge, MinStationLevel = 3,
                Requirements = new[]
                {
                    new RequirementConfig("BlackMetal", 15, 5),
                    new RequirementConfig("Iron", 15, 5),
                    new RequirementConfig("Crystal", 0, 3),
                    new RequirementConfig("SurtlingCore", 0, 1),
                },
            });
            ItemDrop.ItemData.SharedData sh = ci.ItemDrop.m_itemData.m_shared;
            // Block power starts at the configured value and gains 6 per upgrade level.
            sh.m_blockPower = MTMagiaPlugin.Mk1BloqueoEscudo.Value;
            sh.m_blockPowerPerLevel = 6f;
            sh.m_deflectionForce = 60f;
            sh.m_weight = 18f;
            sh.m_movementModifier = -0.05f;

            // Scales the inherited durability: a base of 200 becomes 300.
            sh.m_maxDurability = sh.m_maxDurability * 1.5f;
            sh.m_durabilityPerLevel = sh.m_durabilityPerLevel * 1.5f;
            sh.m_maxQuality = 3;

            ShieldInHand(ci.ItemPrefab);

            ItemManager.Instance.AddItem(ci);
        }

        /// <summary>
        /// Builds a scaled child holding one static mesh per slot name, skipping names with no
        /// mesh. It collects the union of their bounds and then shifts the child so the model sits
        /// on the prefab origin.
        /// </summary>
        private static void EnElSuelo(GameObject prefab, string[] piezas, float escala)
        {
            GameObject root = new GameObject("MT_Mk1_suelo");
            root.transform.SetParent(prefab.transform, false);
            root.transform.localScale = Vector3.one * escala;

            Material mat = Mk1Material.Body();
            Bounds? cub = null;
            foreach (string p in piezas)
            {
                Mesh m = Mk1Skin.StaticMesh(p);
                if (m == null) continue;
                GameObject part = new GameObject(p);
                part.transform.SetParent(root.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = m;
                MeshRenderer rr = part.AddComponent<MeshRenderer>();
                if (mat != null) rr.sharedMaterial = mat;
                // All parts have identity local transforms, so their mesh bounds share one space
                // and can be merged directly.
                if (cub == null)
                {
                    cub = m.bounds;
                }
                else
                {
                    Bounds b = cub.Value;
                    b.Encapsulate(m.bounds);
                    cub = b;
                }
            }
            if (cub != null)
            {
                Bounds c = cub.Value;
                // Centers x and z and puts the lowest point at y 0, in parent space hence the
                // multiply. Bounds center (0.1, _, 0), min.y -0.5 and escala 2 give (-0.2, 1, 0).
                root.transform.localPosition = -new Vector3(c.center.x, c.min.y, c.center.z) * escala;
            }
        }

        /// <summary>
        /// Does nothing if the canon model failed to load. Otherwise it adds the mesh turned 90
        /// degrees about X as the dropped-item look.
        /// </summary>
        private static void CanonEnSuelo(GameObject prefab)
        {
            Modelo md = Piece("canon");
            if (md.Mesh == null) return;

            GameObject b = new GameObject("MT_Mk1_canon_suelo");
            b.transform.SetParent(prefab.transform, false);
            b.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            b.AddComponent<MeshFilter>().sharedMesh = md.Mesh;
            b.AddComponent<MeshRenderer>().sharedMaterials = md.Mats;
        }

        private static void ShieldInHand(GameObject prefab)
        {
            // Runs before HideVisual because soloVisibles skips disabled renderers. After hiding,
            // no target would remain.
            bool hecho = ColocarEscudo(prefab, soloVisibles: true);

            HideVisual(prefab);
            if (!hecho) MTMagiaPlugin.Log.LogWarning("Mk-I: no se pudo poner el escudo en la mano");
        }

        /// <summary>
        /// Picks the base mesh with the largest bounds diagonal under the "attach" child, or under
        /// the root when that child is missing. It then orients, scales and places the shield mesh
        /// as a child of it. Returns false when there is no target or no shield model.
        /// </summary>
        public static bool ColocarEscudo(GameObject root, bool soloVisibles, float extra = 1f)
        {
            MeshFilter target = null;

            Transform hueso = root.transform.Find("attach");
            foreach (MeshFilter mf in (hueso != null ? hueso.gameObject : root).GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mf.sharedMesh == null || mr == null) continue;
                if (soloVisibles && !mr.enabled) continue;
                // Skips meshes this class added, so a repeated call fits to the base mesh and not
                // to an earlier shield.
                if (mf.name.StartsWith("MT_Mk1")) continue;
                if (target == null || mf.sharedMesh.bounds.size.sqrMagnitude >
                    target.sharedMesh.bounds.size.sqrMagnitude) target = mf;
            }

            Modelo m = Piece("escudo");
            if (target == null || m.Mesh == null) return false;

            Ejes(target.sharedMesh, out Vector3 d, out Vector3[] de, out float[] dl);
            Ejes(m.Mesh, out Vector3 c, out Vector3[] ce, out float[] cl);
            // Flipping the third axis makes each frame right-handed, so the rotation between the
            // two frames never mirrors the mesh.
            if (Vector3.Dot(Vector3.Cross(ce[0], ce[1]), ce[2]) < 0) ce[2] = -ce[2];
            if (Vector3.Dot(Vector3.Cross(de[0], de[1]), de[2]) < 0) de[2] = -de[2];
            // Negating two axes keeps the frame right-handed while turning the shield over.
            if (MTMagiaPlugin.Mk1EscudoManoVoltear.Value) { ce[1] = -ce[1]; ce[2] = -ce[2]; }

            Quaternion aplica = Quaternion.LookRotation(ce[2], ce[0]);
            // Maps the shield's frame onto the target's frame. The configured Euler rotation is
            // rightmost, so it is applied first, in the shield's own coordinates.
            Quaternion rot = Quaternion.LookRotation(de[2], de[0])
                * Quaternion.Inverse(aplica)
                * Quaternion.Euler(MTMagiaPlugin.Mk1EscudoManoGiro.Value);

            // Ratio of the longest extents times the config scale and extra. A target 1.2 long, a
            // shield 0.6 long and scales of 1 give 2. The 0.01 floor prevents division by zero.
            float factor = dl[0] / Mathf.Max(0.01f, cl[0])
                * MTMagiaPlugin.Mk1EscudoManoEscala.Value * extra;

            // On a degenerate fit, falls back to the configured scale and rotation and aligns the
            // bounds centers instead.
            if (float.IsNaN(factor) || float.IsInfinity(factor) || factor <= 0f || float.IsNaN(rot.x))
            {
                MTMagiaPlugin.Log.LogWarning("Mk-I: ajuste del escudo inválido (escala "
                    + factor + "); se usa tamaño 1");
                factor = MTMagiaPlugin.Mk1EscudoManoEscala.Value;
                rot = Quaternion.Euler(MTMagiaPlugin.Mk1EscudoManoGiro.Value);
                d = target.sharedMesh.bounds.center;
                c = m.Mesh.bounds.center;
            }

            GameObject go = new GameObject("MT_Mk1_escudo_mano");
            go.transform.SetParent(target.transform, false);
            go.transform.localRotation = rot;
            go.transform.localScale = Vector3.one * factor;
            // Converts the configured separation from world units into the target's local space:
            // 0.05 at lossy scale 0.5 becomes 0.1.
            float sep = MTMagiaPlugin.Mk1EscudoManoSeparacion.Value
                / Mathf.Max(0.01f, target.transform.lossyScale.x);
            // Pushes along the target's third axis, toward the side where the target's center lies
            // from its local origin.
            Vector3 delante = Vector3.Dot(d, de[2]) < 0 ? -de[2] : de[2];
            // Puts the scaled, rotated shield center on the target center, then adds the offset.
            go.transform.localPosition = d - rot * (c * factor) + delante * sep;
            // Copies the layer so the new mesh is drawn and culled like the one it sits on.
            go.layer = target.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = m.Mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = m.Mats;
            return true;
        }

        /// <summary>
        /// Works only when the left hand holds the Escudo item. It deletes earlier shield meshes by
        /// name and fits again, with all renderers allowed and extra set from ConArmadura.
        /// </summary>
        public static bool ReaplicarEscudo(Player p)
        {
            if (p == null || !Is(Slot(p, "m_leftItem"), Escudo)) return false;
            VisEquipment vis = p.GetComponent<VisEquipment>();
            GameObject root = vis != null ? PRIRONOR.Core.Campos.InstanciaIzquierda(vis) : null;
            if (root == null) return false;
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
                if (r.name == "MT_Mk1_escudo_mano")
                    UnityEngine.Object.Destroy(r.gameObject);
            return ColocarEscudo(root, false, ConArmadura(p));
        }

        /// <summary>
        /// Principal axes of a point cloud. It takes the centroid and covariance sums, finds the
        /// dominant axis by 60 power iterations from a fixed seed, and finds the second axis the
        /// same way while removing its d1 component each step. The third axis is their cross
        /// product. len holds the extents along each axis.
        /// </summary>
        private static void Ejes(Vector3[] v, out Vector3 c, out Vector3[] ax, out float[] len)
        {
            c = Vector3.zero;
            foreach (Vector3 x in v) c += x;
            c /= Mathf.Max(1, v.Length);
            float xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            foreach (Vector3 x in v)
            {
                Vector3 q = x - c;
                xx += q.x * q.x; xy += q.x * q.y; xz += q.x * q.z;
                yy += q.y * q.y; yz += q.y * q.z; zz += q.z * q.z;
            }
            Func<Vector3, Vector3> mv = a => new Vector3(
                xx * a.x + xy * a.y + xz * a.z,
                xy * a.x + yy * a.y + yz * a.z,
                xz * a.x + yz * a.y + zz * a.z);
            Vector3 d1 = new Vector3(0.3f, 0.9f, 0.2f);
            for (int i = 0; i < 60; i++) d1 = mv(d1).normalized;
            // The seed is crossed with right unless d1 lies close to X, which avoids a near-zero
            // seed.
            Vector3 d2 = Vector3.Cross(d1, Mathf.Abs(d1.x) < 0.9f ? Vector3.right : Vector3.up).normalized;
            for (int i = 0; i < 60; i++)
            {
                d2 = mv(d2);
                d2 = (d2 - Vector3.Dot(d2, d1) * d1).normalized;
            }
            Vector3 d3 = Vector3.Cross(d1, d2).normalized;
            ax = new[] { d1, d2, d3 };
            len = new float[3];
            for (int i = 0; i < 3; i++)
            {
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (Vector3 x in v)
                {
                    float t = Vector3.Dot(x - c, ax[i]);
                    lo = Mathf.Min(lo, t);
                    hi = Mathf.Max(hi, t);
                }
                // Extent is max minus min of the projections. Points spread 2 along x and 0.5
                // along y give len[0] 2 with d1 near ±X.
                len[i] = hi - lo;
            }
        }

        private static void Ejes(Mesh mesh, out Vector3 c, out Vector3[] ax, out float[] len)
        {
            // Uses vertices only when the mesh is readable and has at least 3. The PCA result is
            // kept only if its longest extent is positive and not NaN.
            Vector3[] v = mesh.isReadable ? mesh.vertices : new Vector3[0];
            if (v.Length >= 3)
            {
                Ejes(v, out c, out ax, out len);
                if (!float.IsNaN(len[0]) && len[0] > 0) return;
            }

            Bounds b = mesh.bounds;
            c = b.center;
            Vector3[] e = { Vector3.right, Vector3.up, Vector3.forward };
            float[] sizes = { b.size.x, b.size.y, b.size.z };
            int[] o = { 0, 1, 2 };
            // Fallback: world axes sorted by bounds size from largest to smallest, matching the
            // order the PCA path returns.
            Array.Sort(o, (i, j) => sizes[j].CompareTo(sizes[i]));
            ax = new[] { e[o[0]], e[o[1]], e[o[2]] };
            len = new[] { sizes[o[0]], sizes[o[1]], sizes[o[2]] };
        }

        private static void RegistrarCanon()
        {
            // Prefers StaffIceShards and falls back to StaffFireball as the base.
            string basePrefab = PrefabManager.Instance.GetPrefab("StaffIceShards") != null
                ? "StaffIceShards" : "StaffFireball";
            if (PrefabManager.Instance.GetPrefab(basePrefab) == null) return;

            CustomItem ci = new CustomItem(Canon, basePrefab, new ItemConfig
            {
                Name = PRIRONOR.Core.I18n.Tr.Token("magia_canon_mk1"),
                Description = PRIRONOR.Core.I18n.Tr.Token("magia_canon_mk1_d"),
                Icon = MTMagiaPlugin.Icon("canon_mk1"),
                CraftingStation = CraftingStations.Forge, MinStationLevel = 3,
                Requirements = new[]
                {
                    new RequirementConfig("BlackMetal", 20, 5),
                    new RequirementConfig("Iron", 10, 5),
                    new RequirementConfig("SurtlingCore", 5, 2),
                    new RequirementConfig("Crystal", 0, 3),
                },
            });
            ItemDrop.ItemData.SharedData sh = ci.ItemDrop.m_itemData.m_shared;
            sh.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            sh.m_skillType = Skills.SkillType.ElementalMagic;
            // Blunt damage starts at the configured value and adds 5 per level. Both attacks cost
            // no eitr, and the inherited status effect is removed.
            sh.m_damages = new HitData.DamageTypes { m_blunt = MTMagiaPlugin.Mk1DanoBala.Value };
            sh.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 5f };
            sh.m_attack.m_attackEitr = 0f;
            sh.m_attackStatusEffect = null;
            sh.m_secondaryAttack.m_attackEitr = 0f;
            sh.m_weight = 12f;
            sh.m_maxQuality = 3;
            sh.m_useDurability = true;
            sh.m_canBeReparied = true;
            sh.m_maxDurability = MTMagiaPlugin.Mk1CanonDurabilidad.Value;
            sh.m_durabilityPerLevel = MTMagiaPlugin.Mk1CanonDurabilidad.Value * 0.25f;

            HideVisual(ci.ItemPrefab);
            CanonEnSuelo(ci.ItemPrefab);

            ItemManager.Instance.AddItem(ci);
        }

        /// <summary>
        /// Covers inactive children too. Particle systems are silenced by turning emission off, not
        /// by disabling the component.
        /// </summary>
        private static void HideVisual(GameObject prefab)
        {
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                r.enabled = false;
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
                l.enabled = false;
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.EmissionModule em = ps.emission;
                em.enabled = false;
            }
        }

        public static bool Is(ItemDrop.ItemData it, string prefab)
        {
            // A null item or an item without a drop prefab never matches.
            return it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == prefab;
        }

        /// <summary>
        /// The three common slots go through Campos accessors. Any other field name is read by
        /// Harmony reflection on Player. A null player gives null.
        /// </summary>
        public static ItemDrop.ItemData Slot(Player p, string field)
        {
            if (p == null) return null;
            switch (field)
            {
                case "m_chestItem": return PRIRONOR.Core.Campos.Pecho(p);
                case "m_rightItem": return PRIRONOR.Core.Campos.ManoDerecha(p);
                case "m_leftItem": return PRIRONOR.Core.Campos.ManoIzquierda(p);
                default: return Traverse.Create(p).Field(field).GetValue<ItemDrop.ItemData>();
            }
        }

        public static bool Worn(Player p)
        {
            return p != null && Is(Slot(p, "m_chestItem"), Prefab);
        }

        /// <summary>
        /// Scale multiplier passed as extra to ColocarEscudo: the configured value while the armor
        /// is worn, 1 otherwise.
        /// </summary>
        public static float ConArmadura(Player p)
        {
            return Worn(p) ? MTMagiaPlugin.Mk1ConArmaduraEscala.Value : 1f;
        }

        public static bool HoldsCanon(Player p)
        {
            return p != null && Is(Slot(p, "m_rightItem"), Canon);
        }

        /// <summary>
        /// Clears the model cache and the skin and material caches, and sets
        /// ArmaduraMk1Ctrl.Rebuild.
        /// </summary>
        public static void Recargar()
        {
            _cache = null;
            Mk1Skin.ClearCache();
            Mk1Material.ClearCache();
            ArmaduraMk1Ctrl.Rebuild = true;
        }

        /// <summary>
        /// Loads ModelDir/mk1_&lt;name&gt;.obj once per name; for example "escudo" reads
        /// mk1_escudo.obj. A missing file or missing material caches an empty Modelo, so the
        /// warning appears once until Recargar.
        /// </summary>
        public static Modelo Piece(string name)
        {
            if (_cache == null) _cache = new Dictionary<string, Modelo>();
            if (_cache.TryGetValue(name, out Modelo got)) return got;

            string path = Path.Combine(MTMagiaPlugin.ModelDir, "mk1_" + name + ".obj");
            Mesh mesh = ObjModel.Load(path, out List<string> mats);
            if (mesh == null)
            {
                MTMagiaPlugin.Log.LogWarning("Mk-I: falta la pieza " + path);
                return _cache[name] = new Modelo();
            }
            // OBJ data carries no tangents, so they are computed from the mesh.
            mesh.RecalculateTangents();

            Material mat = Mk1Material.Armas();
            if (mat == null) return _cache[name] = new Modelo();

            // One material per submesh. Source material names containing "UnderArmor" get the
            // Joint material, and all others get the Armas one.
            Material[] mats3 = new Material[mesh.subMeshCount];
            for (int i = 0; i < mats3.Length; i++)
                mats3[i] = mats[i].Contains("UnderArmor")
                    ? Mk1Material.Joint() : mat;
            return _cache[name] = new Modelo { Mesh = mesh, Mats = mats3 };
        }
    }
}
