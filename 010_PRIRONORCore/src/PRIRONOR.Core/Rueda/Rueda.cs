/*
 * Draws filled rings and pie sectors with Unity's immediate-mode GL, keeps a registry of wheel
 * providers ordered by priority, and patches input so an open wheel does not also turn the camera,
 * zoom or trigger auto-run. Drawing is bracketed: a successful Empezar opens a triangle batch in
 * pixel space, any number of Anillo calls add vertices to it, and Terminar closes it. Ruedas.Para
 * returns, for a player, the first registered provider whose Activo predicate is true, so the
 * lowest Prioridad wins. The Harmony patches all key off the static flags RuedaHabilidades.Abierta
 * and CapturaRaton.Activa.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Core;

namespace PRIRONOR.Core.Rueda
{
    /// <summary>Motor de dibujo vectorial con OpenGL inmediato: sectores y anillos lisos, sin texturas de círculo.</summary>
    public static class AnillosGL
    {
        /// <summary>
        /// Shared material built once by Material(); it stays null if the shader lookup failed.
        /// </summary>
        private static Material _mat;
        /// <summary>
        /// Set on the first attempt, so the shader lookup and its warning happen at most once and a
        /// failed lookup is never retried.
        /// </summary>
        private static bool _probado;

        /// <summary>
        /// Returns false without touching GL when no material exists; the caller must then skip
        /// Anillo and Terminar, since Terminar pops a matrix that was never pushed.
        /// </summary>
        public static bool Empezar()
        {
            if (!Material()) { return false; }
            GL.PushMatrix();
            _mat.SetPass(0);
            // Bottom = Screen.height and top = 0 put the origin at the top-left with y growing
            // downward, the same layout as GUI coordinates.
            GL.LoadPixelMatrix(0f, Screen.width, Screen.height, 0f);
            GL.Begin(GL.TRIANGLES);
            return true;
        }

        /// <summary>
        /// Only valid after Empezar returned true: ends the triangle batch and restores the pushed
        /// matrix.
        /// </summary>
        public static void Terminar()
        {
            GL.End();
            GL.PopMatrix();
        }

        /// <summary>Dona o sector entre dos radios y dos ángulos. Grados en sentido reloj, cero arriba: la brújula de siempre.</summary>
        public static void Anillo(Vector2 c, float r0, float r1, float a0, float a1, Color col)
        {
            // Empty or reversed arcs and fully transparent colours emit no vertices.
            if (a1 <= a0 || col.a <= 0f) { return; }
            GL.Color(col);
            // Slices of at most 4 degrees, never fewer than 2: an arc from 0 to 90 gives
            // ceil(22.5) = 23 slices of about 3.9 degrees, and a 5 degree arc gives 2 slices of
            // 2.5.
            int pasos = Mathf.Max(2, Mathf.CeilToInt((a1 - a0) / 4f));
            float paso = (a1 - a0) / pasos;
            for (int i = 0; i < pasos; i++)
            {
                float aA = (a0 + i * paso) * Mathf.Deg2Rad, aB = (a0 + (i + 1) * paso) * Mathf.Deg2Rad;
                // At 0 degrees the direction is (0, -1), which is up because y grows downward; at
                // 90 it is (1, 0), to the right.
                Vector2 dA = new Vector2(Mathf.Sin(aA), -Mathf.Cos(aA)), dB = new Vector2(Mathf.Sin(aB), -Mathf.Cos(aB));
                Vector2 i0 = c + dA * r0, i1 = c + dB * r0, o0 = c + dA * r1, o1 = c + dB * r1;
                // Each slice is a quad cut into two triangles; with r0 = 0 the inner points
                // collapse onto the centre, so this first triangle alone fills a wedge and the
                // second is skipped.
                GL.Vertex3(o0.x, o0.y, 0f); GL.Vertex3(o1.x, o1.y, 0f); GL.Vertex3(i1.x, i1.y, 0f);
                if (r0 > 0f) { GL.Vertex3(o0.x, o0.y, 0f); GL.Vertex3(i1.x, i1.y, 0f); GL.Vertex3(i0.x, i0.y, 0f); }
            }
        }

        /// <summary>
        /// Alpha blending, no culling, no depth writes and an Always depth test let the overlay
        /// draw on top of everything whatever the triangle winding.
        /// </summary>
        private static bool Material()
        {
            if (_probado) { return _mat != null; }
            _probado = true;
            Shader sh = Shader.Find("Hidden/Internal-Colored");
            if (sh == null)
            {
                MTCorePlugin.Log.LogWarning("Rueda: no está Hidden/Internal-Colored; se dibuja sin anillos");
                return false;
            }
            // HideAndDontSave keeps the material out of the hierarchy and out of saved scenes.
            _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            _mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _mat.SetInt("_ZWrite", 0);
            _mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            return true;
        }
    }

    public sealed class RuedaOpcion
    {
        public string Nombre;
        public string Detalle;
        public string Estado;
        public Sprite Icono;
        public bool Disponible = true;
        public bool Resaltada;
        public float Espera;
        public Color Color = Color.white;
        public object Dato;
        public string IconoId;     // nombre interno del icono
        public bool EnMas;
        public string Grupo;       // submenú
        public List<RuedaOpcion> Hijos;
        public RuedaOpcion()
        {
        }
    }

    /// <summary>
    /// Registrar ignores a provider that lacks Id, Activo, Llenar or Elegir; Prioridad orders
    /// providers ascending.
    /// </summary>
    public sealed class RuedaProveedor
    {
        public string Id;
        public int Prioridad;
        public Func<Player, bool> Activo;
        public Action<Player, List<RuedaOpcion>> Llenar;
        public Action<Player, RuedaOpcion> Elegir;
        public string VaciaKey;
        public RuedaProveedor()
        {
        }
    }

    public static class Ruedas
    {
        /// <summary>
        /// Re-sorted by ascending Prioridad on every Registrar; Para depends on that order.
        /// </summary>
        private static readonly List<RuedaProveedor> Lista = new List<RuedaProveedor>();

        public static void Registrar(RuedaProveedor p)
        {
            if (p == null || string.IsNullOrEmpty(p.Id) || p.Activo == null || p.Llenar == null || p.Elegir == null) { return; }
            // Registering an Id that already exists replaces the older provider instead of adding
            // a second one.
            Lista.RemoveAll(x => x.Id == p.Id);
            Lista.Add(p);
            // List.Sort is not stable, so providers with equal Prioridad can end up in any order.
            Lista.Sort((a, b) => a.Prioridad.CompareTo(b.Prioridad));
        }

        public static RuedaProveedor Para(Player p)
        {
            // With active providers at priorities 10 and 50, the one at 10 is returned.
            foreach (RuedaProveedor r in Lista)
            {
                // A predicate that throws is logged and skipped, and the search continues with the
                // next provider.
                try { if (r.Activo(p)) { return r; } }
                catch (Exception e) { MTCorePlugin.Log.LogWarning($"Rueda «{r.Id}»: {e.Message}"); }
            }
            // Also null when nothing has been registered.
            return null;
        }

        public static RuedaProveedor PorId(string id) { return Lista.Find(x => x.Id == id); }
    }

    // Mientras la rueda está abierta, o se mantiene su tecla con una barra de artes activa, se ignora la auto-carrera.
    [HarmonyPatch]
    public static class RuedaSinAutoRunPatch
    {
        /// <summary>
        /// Yields every string-parameter ZInput button query that exists; a missing one is skipped
        /// instead of failing the whole patch.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string n in new[] { "GetButtonDown", "GetButton", "GetButtonUp" })
            {
                var m = AccessTools.Method(typeof(ZInput), n, new[] { typeof(string) });
                if (m != null) { yield return m; }
            }
        }

        private static void Postfix(string name, ref bool __result)
        {
            // Only a true AutoRun or JoyAutoRun result is touched; every other button and every
            // false result passes through unchanged.
            if (!__result || (name != "AutoRun" && name != "JoyAutoRun")) { return; }
            if (!RuedaHabilidades.Abierta && PRIRONOR.Core.Barra.BarraArtes.Para(Player.m_localPlayer) == null) { return; }
            // True when the wheel key is bound (non-zero), held, and, if RuedaConAlt is on, either
            // Alt key is down as well.
            bool usarTecla = (int)MTKeys.Rueda.Value != 0 && MTKeys.Held(MTKeys.Rueda) && (!MTKeys.RuedaConAlt.Value || ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt));
            // With the wheel closed, auto-run is blocked only while that key combination is held
            // and the local player has an arts bar.
            if (RuedaHabilidades.Abierta || usarTecla) { __result = false; }
        }
    }

    // Con la rueda abierta o el ratón capturado, la cámara del jugador local no gira; el zoom de la rueda de ratón se
    // calla en ZInput (abajo).
    [HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
    public static class RuedaCamaraPatch
    {
        /// <summary>
        /// Zeroing the argument before SetMouseLook runs stops the local player's camera from
        /// turning; other players are left alone.
        /// </summary>
        private static void Prefix(Player __instance, ref Vector2 mouseLook)
        {
            if ((RuedaHabilidades.Abierta || CapturaRaton.Activa) && __instance == Player.m_localPlayer) { mouseLook = Vector2.zero; }
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    public static class RuedaZoomPatch
    {
        /// <summary>
        /// While either flag is set, every caller of GetMouseScrollWheel reads zero, not only the
        /// camera zoom.
        /// </summary>
        private static void Postfix(ref float __result) { if (RuedaHabilidades.Abierta || CapturaRaton.Activa) { __result = 0f; } }
    }
}
