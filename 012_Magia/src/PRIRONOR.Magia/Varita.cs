/*
 * Registers an apprentice wand item with Jotunn once vanilla prefabs exist. It clones a
 * configurable item prefab. When that prefab is not the club, it retunes the clone as an
 * elemental-magic weapon with either a custom mesh or a scaled copy of the parent's look. A
 * Harmony postfix then moves any item whose prefab name starts with MT_Varita from the back to the
 * hip bone, using configured offsets.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;

namespace PRIRONOR.Magia
{
    public static class Varita
    {
        public static void Register()
        {
            // Register is itself the event handler, so unsubscribing keeps a later firing from
            // adding the item again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            // Modelo: el configurado en el .cfg, con el porra como respaldo si no
            // existe o no es un ítem.
            string modelo = MTMagiaPlugin.VaritaModelo.Value;
            var prefabModelo = PrefabManager.Instance.GetPrefab(modelo);
            // A prefab that is missing or has no ItemDrop can't serve as an item parent, so either
            // case falls back to the club.
            if (prefabModelo?.GetComponent<ItemDrop>() == null
                || prefabModelo == null)
            {
                modelo = "Club";
            }

            string nombre = "MT_VaritaAprendiz";
            string padre = modelo;

            // Receta: 5 madera, 3 de resina y 2 ojos de duende en el banco de trabajo.
            CustomItem item = new CustomItem(nombre, padre, new ItemConfig
            {
                Name = Tr.Token("magia_varita_aprendiz"),
                Description = Tr.Token("magia_varita_aprendiz_d"),
                CraftingStation = CraftingStations.Workbench,
                RepairStation = CraftingStations.Workbench,
                Icon = MTMagiaPlugin.Icon("varita"),
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 5, 3, true),
                    new RequirementConfig("Resin", 3, 2, true),
                    new RequirementConfig("GreydwarfEye", 2, 2, true)
                }
            });

            var shared = item.ItemDrop.m_itemData.m_shared;
            // A configured value of "Club" also skips this branch, just like the fallback.
            if (modelo != "Club")
            {
                // Solo si viene de otra pieza; sobre el porra queda todo como estaba.
                shared.m_skillType = Skills.SkillType.ElementalMagic;
                // Zeroing both attacks' eitr cost and clearing the status effect means the clone
                // inherits neither from its parent.
                shared.m_attack.m_attackEitr = 0f;
                shared.m_secondaryAttack.m_attackEitr = 0f;
                shared.m_attackStatusEffect = null;

                // Modelo propio (.obj) o, sin él, el modelo escalado.
                Mesh malla = ObjModel.Load(System.IO.Path.Combine(MTMagiaPlugin.ModelDir,
                    "varita_aprendiz.obj"), out List<string> mats);
                // The custom mesh is used only when it loads and the config switch is on;
                // otherwise the model is scaled.
                if (malla != null && MTMagiaPlugin.VaritaModeloPropio.Value)
                {
                    var mat = PrefabManager.Instance.GetPrefab("Club")
                        ?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
                    ObjModel.ReplaceVisual(item.ItemPrefab, malla,
                        ObjModel.Materials(mats, mat),
                        Agarre.Rotation(nombre),
                        Agarre.Offset(nombre));
                    Agarre.Setup(nombre, item.ItemPrefab);
                }
                else
                {
                    float escala = MTMagiaPlugin.VaritaEscala.Value;
                    // With escala 0.5 the root halves, and attach gets the same factor on its own
                    // scale, so under the root its world size becomes 0.25.
                    item.ItemPrefab.transform.localScale *= escala;
                    var attach = item.ItemPrefab.transform.Find("attach");
                    if (attach != null)
                    {
                        attach.localScale *= escala;
                    }
                }
            }

            // These apply to every model: 2 blunt damage, weight 0.5, and quality up to 4, which
            // allows three upgrades using the recipe's per-level amounts 3, 2 and 2.
            shared.m_damages = new HitData.DamageTypes { m_blunt = 2f };
            shared.m_weight = 0.5f;

            shared.m_maxQuality = 4;
            Desgaste.Configurar(shared, 100f, 25f);

            ItemManager.Instance.AddItem(item);
            MTMagiaPlugin.Log.LogInfo("Varita de aprendiz registrada (modelo: " + modelo + ")");
        }
    }

    /// <summary>
    /// Opción: la varita al cinto en vez de en la espalda. Se engancha al cuerpo
    /// DESPUÉS de que el juego coloque el arma, así no interfiere con el flujo
    /// normal. Se ajusta a ojo, por eso es configurable.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "AttachBackItem")]
    public static class VaritaCinturaPatch
    {
        /// <summary>
        /// Runs after the game builds the back-mounted object (__result) for the item whose prefab
        /// hash is given; any early return leaves the vanilla placement.
        /// </summary>
        private static void Postfix(VisEquipment __instance, int hash, GameObject __result)
        {
            if (__result == null || ObjectDB.instance == null || !MTMagiaPlugin.VaritaEnCintura.Value)
            {
                return;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            if (prefab == null || !prefab.name.StartsWith("MT_Varita"))
            {
                return;
            }

            // m_visual is private, so Traverse reads it to reach the character model.
            GameObject visual = Traverse.Create(__instance).Field("m_visual").GetValue<GameObject>();
            if (visual == null)
            {
                return;
            }

            // A bone named Hips is tried first, then the humanoid Animator mapping.
            Transform cintura = Find(visual.transform, "Hips");
            if (cintura == null)
            {
                var anim = visual.GetComponentInChildren<Animator>();
                cintura = anim?.GetBoneTransform(HumanBodyBones.Hips);
            }

            if (cintura == null)
            {
                MTMagiaPlugin.Log.LogWarning("Varita en la cintura: no se encontró el hueso de la cadera");
                return;
            }

            Transform personaje = visual.transform;
            Vector3 desplazamiento = MTMagiaPlugin.VaritaCinturaPosicion.Value;
            // The kept world pose is overwritten at once. Offsets follow the character's axes, so
            // (0.1, 0, 0.2) puts the wand 0.1 right of the hip and 0.2 in front of it.
            __result.transform.SetParent(cintura, true);
            __result.transform.position = cintura.position
                + personaje.right * desplazamiento.x
                + personaje.up * desplazamiento.y
                + personaje.forward * desplazamiento.z;
            __result.transform.rotation = personaje.rotation * Quaternion.Euler(MTMagiaPlugin.VaritaCinturaRotacion.Value);
        }

        /// <summary>
        /// Depth-first search that returns the first match in child order, including t itself.
        /// </summary>
        private static Transform Find(Transform t, string name)
        {
            if (t.name == name)
            {
                return t;
            }

            foreach (Transform child in t)
            {
                var found = Find(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
