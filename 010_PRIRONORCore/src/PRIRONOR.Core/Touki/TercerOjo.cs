/*
 * Marks enemies around one player during a timed window and plays a blue ring that expands from
 * that player's feet. The window lives in static fields, so only one owner exists at a time: Abrir
 * sizes it from the level through TercerOjoRules, Pasivo stretches it briefly without shrinking
 * it, and Cerrar ends it. OnGUI draws a diamond and a distance label over each living enemy within
 * the radius, but only when the local player is the owner. The ring is animated by Update on the
 * component instance that registered itself in Awake; without such an instance Pulso does nothing.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Core.Touki;

namespace PRIRONOR.Core.Touki
{
    /// <summary>
    /// El Tercer Ojo: mientras está abierto, los enemigos dentro del radio se marcan en rojo (los jefes en oro) con su
    /// distancia, y un pulso azul recorre el suelo desde los pies. Más nivel, ventana más larga y más lejos.
    /// </summary>
    public class TercerOjo : MonoBehaviour
    {
        public static readonly Color Rojo = new Color(1f, 0.25f, 0.2f);
        // «N m» de cada metro posible, guardado para no construirlo en cada frame. Fuera de rango se construye cada vez.
        private static readonly string[] _metros = new string[201];
        private static string Metros(int m)
        {
            if (m < 0 || m >= _metros.Length) { return m + " m"; }
            return _metros[m] ?? (_metros[m] = m + " m");
        }

        private LineRenderer _onda;
        private Vector3 _centro;
        private float _ondaRadio;
        /// <summary>
        /// Starting far in the past makes t greater than 1, so no ring shows until the first Pulso.
        /// </summary>
        private float _inicio = -9f;
        private const float VidaOnda = 0.9f;
        /// <summary>
        /// Window end, radius and owner are static, so a second Abrir for any player replaces the
        /// first owner's window.
        /// </summary>
        private static float _hasta;
        private static float _radio;
        private static Player _dueno;
        private static TercerOjo _inst;

        private void Awake() { _inst = this; }

        /// <summary>
        /// Level 8 gives a window of 6 + 2 = 8 seconds and a radius of 30 + 10 = 40 m; the ring
        /// starts at once.
        /// </summary>
        public static void Abrir(Player p, float nivel)
        {
            _dueno = p;
            _hasta = Time.time + TercerOjoRules.Duracion(nivel);
            _radio = TercerOjoRules.Radio(nivel);
            Pulso(p.transform.position, _radio);
        }

        /// <summary>
        /// Inclusive, so the eye is still open at the exact time Time.time equals _hasta.
        /// </summary>
        public static bool Abierto(Player p) { return p != null && p == _dueno && Time.time <= _hasta; }

        /// <summary>
        /// Time.time does not change within a frame, so Abierto still returns true for the rest of
        /// the current frame.
        /// </summary>
        public static void Cerrar(Player p) { if (p == _dueno) { _hasta = Time.time; } }

        /// <summary>Visión pasiva: mantiene el ojo abierto un momento con el radio dado, sin activarlo.
        /// Solo lanza el pulso si el ojo estaba cerrado o era de otro jugador.</summary>
        public static void Pasivo(Player p, float radio)
        {
            if (p == null) { return; }
            // A new ring is due when the owner changes or the window has already run out.
            bool nuevo = _dueno != p || Time.time > _hasta;
            _dueno = p;
            // While a window is still open, even another player's, the larger radius is kept: open
            // at 40 m, a Pasivo of 20 stays at 40; once closed, the given radius replaces it.
            _radio = Mathf.Max(radio, Time.time <= _hasta ? _radio : 0f);
            // Guarantees at least 1.2 seconds from now but never shortens a longer window: 5
            // seconds left stays 5.
            _hasta = Mathf.Max(_hasta, Time.time + 1.2f);
            // The ring uses the radius passed in, not the merged one.
            if (nuevo) { Pulso(p.transform.position, radio); }
        }

        // Lanza el aro azul desde los pies; el radio del aro se limita entre 5 y 60 m.
        public static void Pulso(Vector3 pies, float radio)
        {
            if (_inst == null) { return; }
            _inst._centro = pies + Vector3.up * 0.2f;
            // A radius of 2 gives a 5 m ring, and 80 gives 60 m.
            _inst._ondaRadio = Mathf.Clamp(radio, 5f, 60f);
            _inst._inicio = Time.time;
        }

        private void Update()
        {
            // Age of the ring scaled to 0..1 over its 0.9 second life.
            float t = (Time.time - _inicio) / VidaOnda;
            // Once the ring has ended it is hidden but kept for reuse.
            if (t > 1f) { if (_onda != null) { _onda.enabled = false; } return; }
            // Created lazily on the first ring, as a child of this object, with 64 points joined
            // into a loop.
            if (_onda == null)
            {
                var go = new GameObject("MT_TercerOjo"); go.transform.SetParent(transform, false);
                _onda = go.AddComponent<LineRenderer>();
                _onda.useWorldSpace = true; _onda.loop = true; _onda.positionCount = 64;
                _onda.material = new Material(Shader.Find("Sprites/Default"));
            }
            _onda.enabled = true;
            // Ease-out growth from 1 m: with a 40 m target, at t = 0.5 the factor is 0.75 and the
            // radius is 1 + 0.75 × 39 = 30.25 m.
            float r = Mathf.Lerp(1f, _ondaRadio, 1f - (1f - t) * (1f - t));
            for (int i = 0; i < 64; i++)
            {
                float a = i * Mathf.PI * 2f / 64f;
                _onda.SetPosition(i, _centro + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r));
            }
            // Width thins from 0.35 to 0.08 while alpha falls linearly from 0.75 to 0.
            _onda.widthMultiplier = Mathf.Lerp(0.35f, 0.08f, t);
            var col = new Color(0.25f, 0.85f, 1f, 0.75f * (1f - t));
            _onda.startColor = _onda.endColor = col;
        }

        private void OnGUI()
        {
            // Turning off GUILayout lets Unity skip the layout event for this component.
            useGUILayout = false;
            var p = Player.m_localPlayer;
            if (Event.current.type != EventType.Repaint || p == null || p != _dueno || Time.time > _hasta) { return; }
            Camera cam = Camera.main;
            if (cam == null) { return; }

            float s = MTGui.Scale;
            // Markers fade over the last 0.6 seconds: with 0.3 seconds left, fade is 0.5.
            float fade = Mathf.Clamp01((_hasta - Time.time) / 0.6f);
            Vector3 origen = p.transform.position;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || !BaseAI.IsEnemy(p, c)) { continue; }
                float d = Vector3.Distance(origen, c.transform.position);
                if (d > _radio) { continue; }
                Vector3 w = c.GetCenterPoint() + Vector3.up * 0.3f;
                Vector3 screen = cam.WorldToScreenPoint(w);
                // A non-positive depth means the point is behind the camera.
                if (screen.z <= 0f) { continue; }
                // Points are kept 16 × scale pixels inside the screen edges; y is flipped because
                // screen y runs upward and GUI y runs downward.
                float x = Mathf.Clamp(screen.x, 16f * s, Screen.width - 16f * s);
                float y = Mathf.Clamp(Screen.height - screen.y, 16f * s, Screen.height - 16f * s);
                bool boss = c.IsBoss();
                var col = boss ? MTGui.Oro : Rojo;
                // Farther enemies are dimmer and smaller: at the edge of the radius alpha is ×
                // 0.55 and size × 0.6, so a normal enemy's 22 becomes 13.
                col.a = fade * Mathf.Lerp(1f, 0.55f, d / _radio);
                int tam = Mathf.RoundToInt((boss ? 30 : 22) * Mathf.Lerp(1f, 0.6f, d / _radio));
                MTGui.Label(new Rect(x - 20f * s, y - 20f * s, 40f * s, 40f * s), "◆", tam, col, TextAnchor.MiddleCenter, true);
                // The distance is rounded to whole metres so the cached labels can be reused.
                MTGui.Label(new Rect(x - 40f * s, y + 10f * s, 80f * s, 18f * s), Metros(Mathf.RoundToInt(d)), 11, col, TextAnchor.UpperCenter, true);
            }
        }
    }

    /// <summary>
    /// Every value grows with the levels above 6, counting at most 4 of them.
    /// </summary>
    public static class TercerOjoRules
    {
        public const float NivelAprende = 6f;

        public const float NivelMax = 10f;

        public const float CosteToki = 10f;

        public const float CosteMana = 15f;

        public static bool Conoce(float nivel)
        {
            return nivel >= 6f;
        }

        private static float Sobre(float nivel)
        {
            // Level 7.5 gives 1.5, level 12 gives 4, and level 3 gives 0.
            return Math.Min(4f, Math.Max(0f, nivel - 6f));
        }

        public static float Radio(float nivel)
        {
            // Ranges from 30 m up to 50 m.
            return 30f + 5f * Sobre(nivel);
        }

        public static float Duracion(float nivel)
        {
            // Ranges from 6 up to 10 seconds.
            return 6f + Sobre(nivel);
        }

        public static float Espera(float nivel)
        {
            // Falls from 40 to 24 seconds.
            return 40f - 4f * Sobre(nivel);
        }
    }
}
