/*
 * Tracks the local player's teleport until the world is visible again. After a successful
 * TeleportTo, Empezar records the traveler and fills Grupo with the companions following them.
 * Update then waits until teleporting ends and the loading screen is hidden. On ground it regroups
 * those companions once, and 3 s after the world became visible it ends the transition. Meanwhile
 * a prefix on RPC_Damage drops damage to the local player whenever ViajeRules.Protegido says so.
 * That check uses the teleport state, whether the player is the traveler, and the visibility start
 * time.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// El grupo viaja junto y el jugador no recibe daño mientras llega el mapa.
    /// </summary>
    public sealed class TransicionViaje : MonoBehaviour
    {
        /// <summary>
        /// Static state shared with the Harmony patches. Siguiendo fills it in Empezar, and it is
        /// cleared after the first ground check.
        /// </summary>
        private static readonly List<Character> Grupo = new List<Character>(4);
        private static readonly AccessTools.FieldRef<Hud, CanvasGroup> Pantalla =
            AccessTools.FieldRefAccess<Hud, CanvasGroup>("m_loadingScreen");

        private static Player _viajero;
        /// <summary>
        /// -1 means not yet visible; otherwise it holds the unscaled time the world became visible.
        /// </summary>
        private static float _visibleDesde = -1f;
        private static float _revisarEn;

        internal static void Empezar(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;
            _viajero = p;
            _visibleDesde = -1f;
            _revisarEn = 0f;
            Npc.Companeros.Siguiendo(p, Grupo);
        }

        /// <summary>
        /// Verdadero mientras la pantalla de carga tapa el mundo (o no se puede consultar).
        /// </summary>
        private static bool Tapada()
        {
            Hud hud = Hud.instance;
            CanvasGroup grupo = hud != null ? Pantalla(hud) : null;
            // A missing canvas counts as covered, which keeps protection on when the HUD can't be
            // queried.
            return grupo == null || (grupo.gameObject.activeInHierarchy && grupo.alpha > 0.05f);
        }

        internal static bool Protegido(Character c)
        {
            // Only the local player can be protected; damage to any other character passes
            // through.
            return c == Player.m_localPlayer && ViajeRules.Protegido(c.IsTeleporting(), c == _viajero,
                _visibleDesde, Time.unscaledTime);
        }

        private void Update()
        {
            Player viajero = _viajero;
            if (viajero == null) return;
            if (viajero != Player.m_localPlayer || viajero.IsDead())
            {
                Terminar();
                return;
            }

            if (viajero.IsTeleporting() || Tapada())
            {
                // Resetting here restarts the 3 s window each time the screen covers the world
                // again.
                _visibleDesde = -1f;
                return;
            }
            if (_visibleDesde < 0f) _visibleDesde = Time.unscaledTime;

            // Checks at most every 0.5 s. Empezar sets _revisarEn to 0, so the first grounded
            // frame checks at once.
            if (Time.unscaledTime >= _revisarEn && viajero.IsOnGround())
            {
                _revisarEn = Time.unscaledTime + 0.5f;
                // Above 2500 the companions are not regrouped, but the list is still cleared
                // below.
                if (viajero.transform.position.y < 2500f)
                {
                    for (int i = 0; i < Grupo.Count; i++)
                    {
                        Character c = Grupo[i];
                        if (c == null || c.IsDead()) continue;
                        Npc.CompaneroNpc nc = Npc.Companeros.De(c);
                        if (nc != null) nc.Reagrupar(viajero);
                    }
                }
                // Clearing here makes regrouping happen only once per trip.
                Grupo.Clear();
            }

            // Visible from t=10 means the transition ends at t≥13.
            if (Time.unscaledTime - _visibleDesde >= 3f) Terminar();
        }

        private static void Terminar()
        {
            _viajero = null;
            Grupo.Clear();
            _visibleDesde = -1f;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class ViajeGrupoEntradaPatch
    {
        private static void Postfix(Player __instance, bool __result, Vector3 pos)
        {
            if (__result) TransicionViaje.Empezar(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class ViajeProteccionPatch
    {
        private static bool Prefix(Character __instance)
        {
            // Returning false skips the original RPC_Damage, so the hit is discarded.
            return !TransicionViaje.Protegido(__instance);
        }
    }
}
