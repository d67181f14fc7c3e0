using System;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    // Campo de terreno: una operación de terreno (TerrainOp) dentro del radio de un tótem del Gremio se anula si el
    // escudo bloquea la obra al jugador local.
    [HarmonyPatch(typeof(TerrainOp), "Awake")]
    public static class EscudoTerrenoPatch
    {
        static bool Prefix(TerrainOp __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            // Solo decide el cliente que coloca: si otro jugador ya posee la ZDO, la operación viene de fuera.
            ZNetView net = __instance.GetComponent<ZNetView>();
            if (net != null && net.IsValid() && !net.IsOwner())
            {
                return true;
            }

            if (!EscudoGremio.BloqueaObra(__instance.transform.position, Player.m_localPlayer))
            {
                return true;
            }

            // Las piezas propias (prefijo MT_) no se bloquean.
            if (__instance.name != null && __instance.name.StartsWith("MT_"))
            {
                return true;
            }

            UnityEngine.Object.Destroy(__instance.gameObject);
            return false;
        }
    }

    // Daño: dentro del escudo se anula el golpe de cualquier atacante que no sea de la facción de los jugadores.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class EscudoPersonajeDanoPatch
    {
        static bool Prefix(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null)
            {
                return true;
            }

            if (!EscudoGremio.Protege(__instance.transform.position))
            {
                return true;
            }

            Character attacker = hit.GetAttacker();
            if (attacker != null && attacker.m_faction != Character.Faction.Players)
            {
                EscudoGremio.Golpe(__instance.transform.position);
                return false;
            }

            return true;
        }
    }

    // Proyectiles: dentro del escudo se anulan en el impacto los tiros cuyo dueño no es de la facción de los jugadores.
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    public static class EscudoProyectilPatch
    {
        static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint)
        {
            if (__instance == null)
            {
                return true;
            }

            Vector3 punto = hitPoint != Vector3.zero ? hitPoint : __instance.transform.position;
            if (!EscudoGremio.Protege(punto))
            {
                return true;
            }

            Character dueno = Campos.ProyectilDuenio(__instance);
            if (dueno != null && dueno.m_faction != Character.Faction.Players)
            {
                EscudoGremio.Golpe(punto);
                UnityEngine.Object.Destroy(__instance.gameObject);
                return false;
            }

            return true;
        }
    }

    // Degradación por bioma: se quitan de m_renderers los renderers ya destruidos antes de que UpdateBiome los recorra.
    [HarmonyPatch(typeof(WearNTear), "UpdateBiome")]
    public static class WearNTearUpdateBiomePatch
    {
        static readonly AccessTools.FieldRef<WearNTear, System.Collections.Generic.List<Renderer>> CampoRenderers =
            AccessTools.FieldRefAccess<WearNTear, System.Collections.Generic.List<Renderer>>("m_renderers");

        static void Prefix(WearNTear __instance)
        {
            if (__instance == null)
            {
                return;
            }

            var renderers = CampoRenderers(__instance);
            if (renderers != null)
            {
                renderers.RemoveAll(r => r == null);
            }
        }
    }
}
