/*
 * Shows MT progress feedback over a player. Mostrar is the only entry point: it rate-limits
 * through one shared timestamp, spawns a rising arrow particle, shows a hint at most three times
 * per player and hint kind, and optionally routes the number through Valheim's DamageText before
 * recolouring it. The arrow material and its drawn texture are built once and reused.
 */
using UnityEngine;
using TMPro;
using PRIRONOR.Core.I18n;

namespace PRIRONOR.Core
{
    // El aviso de progreso de MT: una flecha que sube sobre el jugador, una explicación
    // las primeras veces y, si se pide, el número con la forma del texto de daño de Valheim.
    public static class XpTexto
    {
        public static readonly Color Oro = new Color(1f, 0.85f, 0.3f);
        public static readonly Color Cian = new Color(0.45f, 0.9f, 1f);

        // Entre avisos pasan como mínimo 1,5 s.
        private const float EntreAvisos = 1.5f;
        /// <summary>
        /// Shared by every player, so one player's notice blocks another's inside the window.
        /// </summary>
        private static float _ultimo;

        public static void Mostrar(Player p, string texto, Color color, bool conTexto = false)
        {
            if (p == null || !CoreConfig.TextoXp.Value) return;
            // Rejected calls leave _ultimo untouched, so the gap counts from the last notice
            // shown.
            if (Time.time - _ultimo < EntreAvisos) return;
            _ultimo = Time.time;
            Flecha(p, color);
            // Only Cian selects the body hint; any other colour, Oro included, gets the sword
            // hint.
            Explicar(p, color == Cian);
            if (!conTexto || !CoreConfig.NumerosXp.Value || DamageText.instance == null) return;
            Vector3 origen = p.GetTopPoint() + Vector3.up * 0.3f;
            DamageText.instance.ShowText(DamageText.TextType.Bonus, origen, texto, true);
            TMP_Text ultimo = Campos.UltimoTextoDano(DamageText.instance);
            // The text from Campos.UltimoTextoDano, when found, takes the notice colour but keeps
            // its own alpha.
            if (ultimo != null) ultimo.color = new Color(color.r, color.g, color.b, ultimo.color.a);
        }

        // Hasta 3 veces por jugador se explica por qué aparece la flecha.
        private static void Explicar(Player p, bool cuerpo)
        {
            string conteo = cuerpo ? "MT.Core.AvisoFlechas.Cuerpo" : "MT.Core.AvisoFlechas.Espada";
            // A missing or non-numeric counter parses as 0, so the hint shows and the count starts
            // at 1.
            p.m_customData.TryGetValue(conteo, out string bruto);
            int.TryParse(bruto, out int visto);
            if (visto >= 3) return;
            p.m_customData[conteo] = (visto + 1).ToString();
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get(cuerpo ? "core_xp_arrows_body_hint" : "core_xp_arrows_sword_hint"));
        }

        // Una partícula con la flecha que sube y se desvanece junto al jugador.
        private static void Flecha(Player p, Color color)
        {
            Material mat = Material();
            if (mat == null) return;
            GameObject go = new GameObject("MT_XpFlecha");
            go.transform.SetParent(p.transform, false);
            go.transform.position = p.transform.position + Vector3.up * 1.5f + p.transform.right * 0.45f;
            go.transform.rotation = Quaternion.identity;
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first, since Unity rejects changing main.duration while the
            // system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.duration = 0.1f;
            main.startLifetime = 1.1f;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            main.startSize = 0.16f;
            main.startColor = Color.Lerp(color, Color.white, 0.2f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var em = ps.emission;
            em.rateOverTime = 0f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
            var shape = ps.shape;
            shape.enabled = false;
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Rising 0.6 units per second in world space, the arrow climbs about 0.66 over its 1.1
            // s life.
            vel.y = new ParticleSystem.MinMaxCurve(0.6f, 0.6f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in to 0.55 by 20% of life, eases to 0.45 at 60%, then fades to zero.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.55f, 0.2f), new GradientAlphaKey(0.45f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var psr = go.GetComponent<ParticleSystemRenderer>();
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.sharedMaterial = mat;
            ps.Play();
            // Outlives the 1.1 s particle and matches the 1.5 s minimum gap.
            Object.Destroy(go, EntreAvisos);
        }

        // Una flecha dibujada con píxeles; sin el shader "Sprites/Default" no hay flecha.
        private static Material _mat;
        private static Material Material()
        {
            if (_mat != null) return _mat;
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) return null;
            const int Lado = 32;
            Texture2D tex = new Texture2D(Lado, Lado, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < Lado; y++)
                for (int x = 0; x < Lado; x++)
                {
                    // u is centred in -0.5..0.5 and v runs 0..1 upward, sampled at pixel centres.
                    float u = (x + 0.5f) / Lado - 0.5f;
                    float v = (y + 0.5f) / Lado;
                    float dentro = 0f;
                    // Head: a triangle from v 0.5 to 0.95 whose half-width shrinks from 0.405 to
                    // zero; below it a shaft of half-width 0.11 spans v 0.08 to 0.52, overlapping
                    // the head.
                    if (v > 0.5f && v < 0.95f && Mathf.Abs(u) < (0.95f - v) * 0.9f) dentro = 1f;
                    else if (v > 0.08f && v <= 0.52f && Mathf.Abs(u) < 0.11f) dentro = 1f;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, dentro));
                }
            tex.Apply();
            _mat = new Material(sh) { mainTexture = tex };
            return _mat;
        }
    }
}
