/*
 * Keeps Alt presses from being swallowed. Through reflection it turns off the input system's
 * shortcutKeysConsumeInput setting when that type exists. On Windows it also replaces the game
 * window's procedure so that SC_KEYMENU system commands are dropped instead of opening the window
 * menu. Aplicar runs both steps and is called again whenever the local player spawns. _nuestro,
 * _original and _ventana are shared static state, and Procesar forwards every other message to
 * _original.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core;

public static class AltSinBloqueo
{
    // El nuevo sistema de entrada consume las teclas de atajo (Alt+…): se desactiva si está
    public static void Aplicar()
    {
        try
        {
            // If the input system type or its settings property is absent, settings is null and
            // nothing changes. Exceptions only log a warning, and the window step still runs.
            object settings = AccessTools.TypeByName("UnityEngine.InputSystem.InputSystem")?.GetProperty("settings")?.GetValue(null, null);
            PropertyInfo prop = settings?.GetType().GetProperty("shortcutKeysConsumeInput");
            if (prop != null && (bool)prop.GetValue(settings, null))
            {
                prop.SetValue(settings, false, null);
            }
        }
        catch (Exception e)
        {
            MTCorePlugin.Log.LogWarning("Alt sin bloqueo (atajos): " + e.Message);
        }
        InstalarSinMenuAlt();
    }

    // ---- Alt pulsado-y-soltado no abre la barra de menús de la ventana ----
    // Solo Windows. WM_SYSCOMMAND/SC_KEYMENU es el menú del sistema: se descarta
    // en el procedimiento de la ventana.
    private delegate IntPtr ProcVentana(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Kept in a static field so the garbage collector does not free the delegate while native code
    /// still holds its function pointer.
    /// </summary>
    private static ProcVentana _nuestro;
    private static IntPtr _original;
    private static IntPtr _ventana;
    private const int GWLP_WNDPROC = -4;
    private const uint WM_SYSCOMMAND = 0x0112;
    private const int SC_KEYMENU = unchecked((int)0xF100);

    [DllImport("user32.dll")] private static extern IntPtr GetActiveWindow();
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr nuevo);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern IntPtr SetWindowLong32(IntPtr hWnd, int nIndex, IntPtr nuevo);
    [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
    private static extern IntPtr CallWindowProc(IntPtr previo, IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    private static void InstalarSinMenuAlt()
    {
        if (Application.platform != RuntimePlatform.WindowsPlayer)
        {
            return;
        }
        try
        {
            IntPtr ventana = GetActiveWindow();
            if (ventana == IntPtr.Zero)
            {
                ventana = Process.GetCurrentProcess().MainWindowHandle;
            }
            // Hooking the same window twice would make _original point at Procesar itself, so the
            // call stops here.
            if (ventana == IntPtr.Zero || ventana == _ventana)
            {
                return;
            }
            // A different window was hooked before: its previous procedure is put back first.
            if (_ventana != IntPtr.Zero)
            {
                // The pointer size picks the 64-bit SetWindowLongPtrW entry or the 32-bit
                // SetWindowLongW.
                if (IntPtr.Size == 8)
                {
                    SetWindowLongPtr64(_ventana, GWLP_WNDPROC, _original);
                }
                else
                {
                    SetWindowLong32(_ventana, GWLP_WNDPROC, _original);
                }
                _ventana = IntPtr.Zero;
            }
            _nuestro = Procesar;
            IntPtr pon = Marshal.GetFunctionPointerForDelegate(_nuestro);
            _original = IntPtr.Size == 8
                ? SetWindowLongPtr64(ventana, GWLP_WNDPROC, pon)
                : SetWindowLong32(ventana, GWLP_WNDPROC, pon);
            // A zero result leaves _ventana unset, so a later Aplicar tries again.
            if (_original == IntPtr.Zero)
            {
                return;
            }
            _ventana = ventana;
            MTCorePlugin.Log.LogInfo("Alt sin bloqueo: moverse con Alt (pulsar y soltar) activado");
        }
        catch (Exception e)
        {
            MTCorePlugin.Log.LogWarning("Alt sin bloqueo (ventana): " + e.Message);
        }
    }

    private static IntPtr Procesar(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        // The low four bits of wParam are used by the system, so they are masked off before
        // comparing. Returning zero marks the message as handled.
        if (msg == WM_SYSCOMMAND && (((long)wParam) & 0xFFF0) == SC_KEYMENU)
        {
            return IntPtr.Zero;
        }
        return CallWindowProc(_original, hWnd, msg, wParam, lParam);
    }
}

// Reinstala al aparecer el jugador (la ventana puede haber cambiado)
[HarmonyPatch(typeof(Player), "OnSpawned")]
public static class AltSinBloqueoPatch
{
    private static void Postfix(Player __instance)
    {
        // Only the local player's spawn reinstalls; other players spawning change nothing.
        if (__instance == Player.m_localPlayer)
        {
            AltSinBloqueo.Aplicar();
        }
    }
}
