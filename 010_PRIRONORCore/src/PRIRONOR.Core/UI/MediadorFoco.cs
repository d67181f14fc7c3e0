using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Core.UI
{
    /// <summary>
    /// Reglas puras del mediador: aisladas de Unity para poder probarse sin arrancar el motor.
    /// </summary>
    public static class MediadorFocoRules
    {
        /// <summary>
        /// Any single open menu, or chat focus, counts as blocking.
        /// </summary>
        public static bool MenuVanillaAbierto(bool menu, bool inv, bool store,
                                              bool console, bool map, bool text, bool chatFocus)
            => menu || inv || store || console || map || text || chatFocus;

        public static bool DebeBloquearControles(int ventanasActivas) => ventanasActivas > 0;

        /// <summary>
        /// True only when no MT window and no vanilla menu is open.
        /// </summary>
        public static bool DebeBloquearRaton(int ventanasActivas, bool menuVanillaAbierto)
            => ventanasActivas == 0 && !menuVanillaAbierto;
    }

    /// <summary>
    /// Mediador de focos de MT.Core: fuente de verdad central de estado transitorio de
    /// interfaz, input y cursor compartido por todos los menús de la suite.
    /// </summary>
    public static class MediadorFocoUI
    {
        // ¿Hay alguna ventana MT abierta que quiera bloquear inputs?
        private static readonly HashSet<string> _ventanasAbiertas = new HashSet<string>();

        // Callback de cierre forzoso por ventana registrada. Las ventanas que registran un
        // callback reciben cierre deterministico en CerrarTodas/ForzarCierreTotal.
        private static readonly Dictionary<string, Action> _callbacksCierre = new Dictionary<string, Action>();

        /// <summary>¿Hay alguna ventana MT de bloqueo abierta?</summary>
        public static bool HayVentanaAbierta => _ventanasAbiertas.Count > 0;

        /// <summary>¿Puede el juego leer teclas? Ni ventana MT de bloqueo ni menú vanilla abiertos.</summary>
        public static bool JuegoPuedeUsarTeclado() => !HayVentanaAbierta && !MenuVanillaAbierto();

        /// <summary>
        /// ¿Hay algún menú vanilla de Valheim abierto que ya esté bloqueando el input?
        /// Comprueba con try/catch para no fallar en escenas sin GUI vanilla.
        /// </summary>
        public static bool MenuVanillaAbierto()
        {
            // If any check throws, this reports no vanilla menu.
            try
            {
                return MediadorFocoRules.MenuVanillaAbierto(
                    Menu.IsVisible(),
                    InventoryGui.IsVisible(),
                    StoreGui.IsVisible(),
                    Console.IsVisible(),
                    Minimap.IsOpen(),
                    TextInput.IsVisible(),
                    Chat.instance != null && Chat.instance.HasFocus());
            }
            catch { return false; }
        }

        /// <summary>
        /// Reserva el foco de una ventana de bloqueo y devuelve un token. Disposear el token
        /// libera el foco. Si llega el cierre total, el callback se invoca de forma deterministica.
        /// </summary>
        public static IFocoToken TomarFoco(string idVentana, Action onForzarCierre = null)
        {
            // A null or empty id returns a null token, so callers must handle null.
            if (string.IsNullOrEmpty(idVentana)) return null;
            bool antes = _ventanasAbiertas.Count > 0;
            // Ids are kept in a set: taking the same id twice counts once, and the newest callback
            // replaces the earlier one.
            _ventanasAbiertas.Add(idVentana);
            if (onForzarCierre != null) _callbacksCierre[idVentana] = onForzarCierre;
            // Input is blocked and the cursor freed only on the change from zero windows to one.
            if (!antes && _ventanasAbiertas.Count == 1) AplicarEstado(true);
            return new FocoToken(idVentana);
        }

        // Deprecated: usar TomarFoco.
        public static IFocoToken SolicitarFoco(string idVentana, bool bloquearInput, Action onForzarCierre = null)
            => TomarFoco(idVentana, onForzarCierre);

        public static void CerrarTodas() => ForzarCierreTotal("CerrarTodas");

        public static void LiberarFoco(string idVentana)
        {
            if (string.IsNullOrEmpty(idVentana)) return;
            bool antes = _ventanasAbiertas.Count > 0;
            // Release is by id, so disposing any token for an id frees it. Removing an unknown id
            // changes nothing.
            _ventanasAbiertas.Remove(idVentana);
            _callbacksCierre.Remove(idVentana);
            // State is restored only on the change from one or more windows to none.
            if (antes && _ventanasAbiertas.Count == 0) AplicarEstado(false);
        }

        public static void ForzarCierreTotal(string motivo)
        {
            // With nothing open this returns early, and the click lock, safe attack and movements
            // are not released either.
            if (_ventanasAbiertas.Count == 0) return;
            // Los callbacks se copian antes de limpiar el registro: cada uno cierra su ventana,
            // y al liberar su token vuelve a tocar el registro.
            var callbacks = new List<Action>(_callbacksCierre.Values);
            // The registry is emptied before callbacks run. Tokens they dispose then find an empty
            // set, so AplicarEstado is not triggered again per window.
            _ventanasAbiertas.Clear();
            _callbacksCierre.Clear();
            for (int i = 0; i < callbacks.Count; i++)
            {
                // A failing callback is logged and the remaining windows still close.
                try { callbacks[i]?.Invoke(); }
                catch (Exception ex) { MTCorePlugin.Log?.LogWarning("[MediadorFocoUI] Error al forzar cierre: " + ex.Message); }
            }
            // The state is applied once, after all callbacks have run.
            AplicarEstado(false);
            // Con las ventanas se sueltan también el bloqueo de clic y el ataque seguro.
            BloqueoClic.LiberarForzado();
            AtaqueSeguro.Liberar(Player.m_localPlayer, motivo);
            // Y los desplazamientos en curso terminan.
            Habilidades.Desplazamiento.TerminarTodos();
        }

        // ---- estado ----

        private static void AplicarEstado(bool bloquear)
        {
            // GUIManager de Jotunn bloquea o libera el input del juego.
            try { GUIManager.BlockInput(bloquear); } catch { }

            if (bloquear)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                // Al cerrar la última ventana: si Valheim ya decidió el cursor (algún menú vanilla
                // que tomó el foco por su cuenta), no le pisamos; y si el juego se está apagando o
                // ya no hay personaje, no vale la pena volver a capturar nada.
                if (!MenuVanillaAbierto())
                {
                    var p = Player.m_localPlayer;
                    // The cursor is recaptured only for a living, non-teleporting player while the
                    // game is not shutting down.
                    if (p != null && !p.IsDead() && !p.IsTeleporting()
                        && (Game.instance == null || !Game.instance.IsShuttingDown()))
                    {
                        Cursor.lockState = CursorLockMode.Locked;
                        Cursor.visible = false;
                    }
                }
            }
        }

        // ---- parches de liberación forzada ----

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class MuertePatch
        {
            static void Prefix(Player __instance)
            {
                // Runs as a Prefix, so windows close before the death itself is processed. Only
                // the local player is affected.
                if (__instance == Player.m_localPlayer) ForzarCierreTotal("muerte del jugador");
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class ReaparicionPatch
        {
            static void Postfix(Player __instance)
            {
                // Closes anything left open when the local player spawns or respawns.
                if (__instance == Player.m_localPlayer) ForzarCierreTotal("aparición del jugador");
            }
        }

        // ---- IFocoToken ----

        private sealed class FocoToken : IFocoToken
        {
            public string Id { get; }
            private bool _dispuesto;
            public FocoToken(string id) { Id = id; }
            public void Dispose()
            {
                // Dispose runs once per token. A second call does not release a window that was
                // reopened under the same id.
                if (_dispuesto) return;
                _dispuesto = true;
                MediadorFocoUI.LiberarFoco(Id);
            }
        }
    }
}
