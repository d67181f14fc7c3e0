/*
 * Harmony patches give dead non-player humanoids that count as NPCs a lasting ragdoll corpse that
 * looks like them and shows their name on hover. When the game builds a ragdoll for such an NPC,
 * Aplicar sets the corpse lifetime from config, turns off item drops, marks the ZDO with a flag
 * and the name, copies the NPC's look and attaches the hover. The OnDeath postfix calls
 * AsegurarCadaver. If Aplicar already recorded that humanoid in _procesados, it consumes the id
 * and returns; otherwise it spawns a Player_ragdoll and runs Aplicar on it. Other peers rebuild
 * lifetime and hover in the Ragdoll.Awake patch from the ZDO flag alone.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
    internal static class HumanoideOnRagdollCreatedPatch
    {
        static void Postfix(Humanoid __instance, Ragdoll ragdoll)
        {
            if (__instance == null || ragdoll == null) return;
            if (!CadaverNpc.EsNpcHumano(__instance)) return;
            CadaverNpc.Aplicar(__instance, ragdoll);
        }
    }

    /// <summary>
    /// Todos los peers: al despertar un ragdoll cuyo ZDO lo marca como cadáver
    /// de NPC, se reaplica la duración configurada y se añade el hover.
    /// </summary>
    [HarmonyPatch(typeof(Ragdoll), "Awake")]
    internal static class RagdollAwakeCadaverPatch
    {
        static void Postfix(Ragdoll __instance)
        {
            if (__instance == null) return;

            var nview = __instance.GetComponent<ZNetView>();
            // Only the synced ZDO flag is read here, because peers that did not run Aplicar have
            // no other sign that this ragdoll is an NPC corpse.
            if (nview != null && nview.IsValid() && nview.GetZDO() != null
                && nview.GetZDO().GetBool("mt_cadaver", false))
            {
                float dur = CadaverRules.DuracionSegundos(CoreConfig.DuracionCadaverNpc.Value);
                // The existing DestroyNow schedule is cancelled first so that only one timer
                // remains. With a duration of 0, nothing is rescheduled, so here the corpse is not
                // destroyed on a timer. For example, a config of 5 is raised to 10 s.
                __instance.CancelInvoke("DestroyNow");
                if (dur > 0f)
                {
                    __instance.m_ttl = dur;
                    __instance.InvokeRepeating("DestroyNow", dur, 1f);
                }

                if (__instance.GetComponent<CadaverNpcHover>() == null)
                    __instance.gameObject.AddComponent<CadaverNpcHover>();
            }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class CharacterOnDeathCadaverPatch
    {
        static void Postfix(Character __instance)
        {
            if (__instance == null) return;
            var humanoid = __instance as Humanoid;
            if (humanoid != null && !humanoid.IsPlayer())
                CadaverNpc.AsegurarCadaver(humanoid);
        }
    }

    public static class CadaverNpc
    {
        private const string ZdoCadaver = "mt_cadaver";
        private const string ZdoNombre = "mt_cadaver_nombre";

        /// <summary>
        /// Holds instance IDs of humanoids whose ragdoll Aplicar handled. Only AsegurarCadaver
        /// removes entries.
        /// </summary>
        private static readonly HashSet<int> _procesados = new HashSet<int>();

        public static bool EsNpcHumano(Humanoid h)
        {
            if (h == null || h.IsPlayer()) return false;

            bool tieneMochila = h.GetComponent<MochilaNpc>() != null;
            bool tieneApariencia = h.GetComponent<AparienciaNpc>() != null;
            bool tieneCompanero = h.GetComponent<CompaneroNpc>() != null;

            var vis = h.GetComponent<VisEquipment>();
            bool esVisJugador = vis != null && vis.m_isPlayer;

            // esJugador is passed as false because IsPlayer was already rejected above.
            return CadaverRules.EsNpcHumanoide(false, tieneMochila, tieneApariencia, tieneCompanero, esVisJugador);
        }

        public static void Aplicar(Humanoid humanoid, Ragdoll ragdoll)
        {
            if (humanoid == null || ragdoll == null) return;

            // Recording the id lets a later AsegurarCadaver for the same humanoid skip spawning a
            // second corpse.
            _procesados.Add(humanoid.GetInstanceID());

            float dur = CadaverRules.DuracionSegundos(CoreConfig.DuracionCadaverNpc.Value);
            ragdoll.CancelInvoke("DestroyNow");
            if (dur > 0f)
            {
                ragdoll.m_ttl = dur;
                ragdoll.InvokeRepeating("DestroyNow", dur, 1f);
            }
            else
            {
                // Unlike the Awake patch, a duration of 0 here still destroys the ragdoll, first
                // after 4 s and then retried every second.
                ragdoll.InvokeRepeating("DestroyNow", 4f, 1f);
            }

            ragdoll.m_dropItems = false;

            var nview = ragdoll.GetComponent<ZNetView>();
            string nombre = humanoid.GetHoverName();
            // Only the owner writes the ZDO. Other peers pick up these keys through the Awake
            // patch and the hover's ZDO lookup.
            if (nview != null && nview.IsValid() && nview.IsOwner())
            {
                var zdo = nview.GetZDO();
                if (zdo != null)
                {
                    zdo.Set(ZdoCadaver, true);
                    if (!string.IsNullOrEmpty(nombre))
                        zdo.Set(ZdoNombre, nombre);
                }
            }

            CopiarApariencia(humanoid, ragdoll);

            var hover = ragdoll.GetComponent<CadaverNpcHover>();
            if (hover == null)
                hover = ragdoll.gameObject.AddComponent<CadaverNpcHover>();
            // The name is set on the local hover even when this peer is not the owner and wrote no
            // ZDO.
            hover.NombreNpc = nombre;
        }

        public static void AsegurarCadaver(Humanoid humanoid)
        {
            if (humanoid == null || !EsNpcHumano(humanoid)) return;

            int iid = humanoid.GetInstanceID();
            // Remove returns true only when the id was present, so the skip happens once per
            // recorded death.
            if (_procesados.Remove(iid)) return;

            var prefabRagdoll = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("Player_ragdoll")
                : null;
            // Without a scene or the prefab, no fallback corpse is created.
            if (prefabRagdoll == null) return;

            var ragdollGo = UnityEngine.Object.Instantiate(prefabRagdoll,
                humanoid.transform.position, humanoid.transform.rotation);
            var ragdoll = ragdollGo.GetComponent<Ragdoll>();
            if (ragdoll != null)
            {
                var rb = humanoid.GetComponent<Rigidbody>();
                // A humanoid without a Rigidbody gives the ragdoll zero starting velocity.
                Vector3 vel = rb != null ? rb.linearVelocity : Vector3.zero;

                ragdoll.Setup(vel, 0f, 0f, 0f, null, 1, false);
                Aplicar(humanoid, ragdoll);
            }
        }

        private static void CopiarApariencia(Humanoid humanoid, Ragdoll ragdoll)
        {
            var visH = humanoid.GetComponent<VisEquipment>();
            var visR = ragdoll.GetComponent<VisEquipment>();
            if (visH == null || visR == null) return;

            // The flag is set before SetModel so the ragdoll carries the same player-style mark
            // that EsNpcHumano checks for.
            visR.m_isPlayer = true;
            int visTipo = visH.GetModelIndex();
            visR.SetModel(visTipo);

            // An exception stops the remaining setters in this block, but the model already set
            // and the component copy below still apply.
            try
            {
                visR.SetSkinColor(Campos.VisColorPiel(visH));
                visR.SetHairColor(Campos.VisColorPelo(visH));
                visR.SetHairItem(Campos.VisPelo(visH));
                visR.SetBeardItem(Campos.VisBarba(visH));
                visR.SetChestItem(Campos.VisPecho(visH));
                visR.SetLegItem(Campos.VisPiernas(visH));
                visR.SetHelmetItem(Campos.VisCasco(visH));
                visR.SetShoulderItem(Campos.VisHombros(visH), Campos.VisHombrosVar(visH), 0);
                visR.SetUtilityItem(Campos.VisUtilidad(visH));
                visR.SetLeftItem(Campos.VisManoIzq(visH), Campos.VisManoIzqVar(visH), 0);
                visR.SetRightItem(Campos.VisManoDer(visH), 0);
                visR.SetLeftBackItem(Campos.VisEspaldaIzq(visH), Campos.VisEspaldaIzqVar(visH), 0);
                visR.SetRightBackItem(Campos.VisEspaldaDer(visH), 0);
            }
            catch (System.Exception ex)
            {
                MTCorePlugin.Log.LogWarning($"[CadaverNpc] Error al copiar piezas visuales: {ex.Message}");
            }

            // The component is found by type-name string. AddComponent creates a fresh instance of
            // that type, so none of the source's field values come with it.
            var potH = humanoid.GetComponent("PotenciaModeloPropio");
            if (potH != null && ragdoll.GetComponent("PotenciaModeloPropio") == null)
                ragdoll.gameObject.AddComponent(potH.GetType());
        }
    }
}
