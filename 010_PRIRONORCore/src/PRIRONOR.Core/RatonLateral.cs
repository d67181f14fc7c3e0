using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Los botones laterales del ratón (Mouse3/Mouse4) para el input propio del mod.
    ///
    /// Si el Input System está presente se leen por reflexión; si no, se usa la lectura normal
    /// de teclas de `ZInput`.
    /// </summary>
    public static class RatonLateral
    {
        private static bool _probado;
        private static PropertyInfo _actual;
        private static PropertyInfo _atras;
        private static PropertyInfo _adelante;
        private static PropertyInfo _pulsadoEsteFotograma;
        private static PropertyInfo _mantenido;

        private static void Probar()
        {
            _probado = true;
            try
            {
                System.Type mouse = System.Type.GetType("UnityEngine.InputSystem.Mouse, Unity.InputSystem");
                System.Type boton = System.Type.GetType("UnityEngine.InputSystem.Controls.ButtonControl, Unity.InputSystem");
                if (mouse == null || boton == null) return;
                _actual = mouse.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                _atras = mouse.GetProperty("backButton");
                _adelante = mouse.GetProperty("forwardButton");
                _pulsadoEsteFotograma = boton.GetProperty("wasPressedThisFrame");
                _mantenido = boton.GetProperty("isPressed");
            }
            catch (System.Exception caida)
            {
                // Juego sin Input System: se queda sin el atajo y el log dice por qué.
                MTCorePlugin.Log.LogInfo("Botones laterales del ratón: sin Input System (" + caida.Message + ")");
            }
        }

        /// <summary>¿Es <paramref name="k"/> uno de los botones laterales? `Mouse3` es el de atrás, `Mouse4` el de adelante.</summary>
        public static bool EsLateral(KeyCode k) => k == KeyCode.Mouse3 || k == KeyCode.Mouse4;

        /// <summary>Recién pulsado en este fotograma.</summary>
        public static bool Pulsado(KeyCode k)
        {
            if (k == KeyCode.None) return false;
            if (EsLateral(k) && Disponible()) return Leer(k == KeyCode.Mouse3, _pulsadoEsteFotograma);
            return ZInput.GetKeyDown(k);
        }

        /// <summary>Mantenido pulsado.</summary>
        public static bool Mantenido(KeyCode k)
        {
            if (k == KeyCode.None) return false;
            if (EsLateral(k) && Disponible()) return Leer(k == KeyCode.Mouse3, _mantenido);
            return ZInput.GetKey(k);
        }

        private static bool Disponible()
        {
            if (!_probado) Probar();
            return _actual != null && _atras != null && _adelante != null
                   && _pulsadoEsteFotograma != null && _mantenido != null;
        }

        private static bool Leer(bool atras, PropertyInfo estado)
        {
            try
            {
                object mouse = _actual.GetValue(null, null);
                object boton = mouse == null ? null : (atras ? _atras : _adelante).GetValue(mouse, null);
                return boton != null && (bool)estado.GetValue(boton, null);
            }
            catch
            {
                return false;
            }
        }

        private static bool PulsadoInputSystem(bool atras)
        {
            if (!_probado) Probar();
            PropertyInfo lado = atras ? _atras : _adelante;
            if (_actual == null || lado == null || _pulsadoEsteFotograma == null) return false;
            try
            {
                object mouse = _actual.GetValue(null, null);
                object boton = mouse == null ? null : lado.GetValue(mouse, null);
                return boton != null && (bool)_pulsadoEsteFotograma.GetValue(boton, null);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Al aparecer el jugador local, revisa su lista de recetas conocidas.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class RecetasAlAparecer
    {
        private static readonly MethodInfo Revisar = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");

        private static void Postfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer || Revisar == null) return;
            try { Revisar.Invoke(__instance, null); }
            catch (System.Exception caida)
            {
                AvisoUnaVez.Log("RecetasAlAparecer", caida);
            }
        }
    }
}
