/*
 * Works out and stores each sword style's rank and draws the burst effect for a style. A style's
 * live rank is the higher of its stored rank and the rank earned from achievements and mastery,
 * capped by the Touki, body-level and dragon requirements. Ranks only move up in storage:
 * UpdateRank writes a higher earned rank, and SetRank forces a value for testing. Rank caches its
 * result per player and frame, and both write paths clear that cache. EstiloVfx builds a short
 * one-shot particle burst whose size, speed and count grow with rank and with the Touki mantle.
 */
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Espada
{
    public static class Estilos
    {
        public const int Santo = 3;
        public const int Rey = 4;
        public const int Emperador = 5;
        public const int Dios = 6;

        public static readonly Estilo[] All = { Estilo.Espada, Estilo.Agua, Estilo.Norte };

        public static string[] RankNames => Core.Rangos.Names;
        public static string Name(Estilo e) => e == Estilo.Agua
            ? Tr.Get("espada_water_god")
            : e == Estilo.Espada ? Tr.Get("espada_sword_god")
            : Tr.Get("espada_north_god");

        // El rango sale del mayor entre logros y maestría, limitado por los requisitos
        public static int RankFromLevel(Player p, Estilo e)
        {
            return Mathf.Min(Mathf.Max(Logros.RankFromLogros(p, e),
                Maestria.Rank(p, e)), RequirementCap(p));
        }

        /// <summary>
        /// With the Touki system active but not awakened the cap is 2. Without the dragon, or with
        /// a requirement level below 4, it is 3. Levels 4–5 allow 4, levels 6–7 allow 5, and level
        /// 8 or more allows 6.
        /// </summary>
        public static int RequirementCap(Player p)
        {
            bool apagado = PRIRONOR.Core.Touki.ToukiRules.Apagado(p);
            int nivel = PRIRONOR.Core.Touki.ToukiRules.NivelRequisitos(p);
            if (!apagado && !PRIRONOR.Core.Touki.ToukiState.IsAwakened(p))
            {
                return 2;
            }
            if (nivel < 4 || !Defeated(p, "defeated_dragon"))
            {
                return 3;
            }
            if (nivel < 6)
            {
                return 4;
            }
            return nivel < 8 ? 5 : 6;
        }

        // Lo que frena subir a `rango`; "" si no frena nada
        public static string Falta(Player p, int rango)
        {
            if (RequirementCap(p) >= rango)
            {
                return "";
            }
            bool apagado = PRIRONOR.Core.Touki.ToukiRules.Apagado(p);
            if (!apagado && !PRIRONOR.Core.Touki.ToukiState.IsAwakened(p))
            {
                return Tr.Get("diario_tech_need_awaken");
            }
            int nivel = PRIRONOR.Core.Touki.ToukiRules.NivelRequisitos(p);
            // The level needed matches RequirementCap: 4 for rank 4, 6 for rank 5 and 8 for rank
            // 6. With Touki off, the body requirement shown is (needed − 1) × 10, so 50 for rank
            // 5.
            int necesario = rango >= 6 ? 8 : rango >= 5 ? 6 : 4;
            List<string> falta = new List<string>();
            if (!Defeated(p, "defeated_dragon"))
            {
                falta.Add(Tr.Get("diario_tech_need_moder"));
            }
            if (nivel < necesario)
            {
                falta.Add(apagado
                    ? Tr.Get("diario_tech_need_body", (necesario - 1) * 10,
                        Mathf.FloorToInt(PRIRONOR.Core.Touki.BodyLevel.Compute(p).Total))
                    : Tr.Get("diario_tech_need_toki", necesario, nivel));
            }
            return string.Join(" · ", falta);
        }

        public static bool Defeated(Player p, string key)
        {
            // A boss counts as defeated if the guild records it or the world has the global key.
            return Core.Especialidades.Gremio.TieneJefe(p, key)
                || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
        }

        private static readonly string[] _rankKeys = new string[8];
        private static string RankKey(Estilo e)
        {
            // Each key string is built once per style and kept in its slot.
            return _rankKeys[(int)e] ?? (_rankKeys[(int)e] = "PRIRONOR.Espada.Rango." + e.ToString());
        }

        public static int StoredRank(Player p, Estilo e)
        {
            // A missing or unparsable value reads as 0, and stored values are clamped to 0–6.
            return p.m_customData.TryGetValue(RankKey(e), out string s)
                && int.TryParse(s, out int r)
                    ? Mathf.Clamp(r, 0, 6) : 0;
        }

        private static Player _rankP;
        private static readonly int[] _rankFrame = new int[8];
        private static readonly int[] _rankVal = new int[8];

        public static int Rank(Player p, Estilo e)
        {
            // Frame numbers are stored as frameCount + 1, so the zero-filled cache never matches
            // on the first call.
            int s = (int)e, frame = Time.frameCount + 1;
            if (p == _rankP && _rankFrame[s] == frame)
            {
                return _rankVal[s];
            }
            // The cache holds one player only. A different player clears every slot.
            if (p != _rankP)
            {
                _rankP = p;
                System.Array.Clear(_rankFrame, 0, _rankFrame.Length);
            }
            _rankFrame[s] = frame;
            // A stored rank above the current requirement cap is reported capped, but it stays
            // stored.
            return _rankVal[s] = Mathf.Min(Mathf.Max(StoredRank(p, e), RankFromLevel(p, e)),
                RequirementCap(p));
        }

        private static void InvalidarRango()
        {
            System.Array.Clear(_rankFrame, 0, _rankFrame.Length);
        }

        public static bool UpdateRank(Player p, Estilo e)
        {
            int current = RankFromLevel(p, e);
            int stored = StoredRank(p, e);
            // The stored rank is never lowered, so a later drop in earned rank does not take back
            // a promotion.
            if (current <= stored)
            {
                return false;
            }
            p.m_customData[RankKey(e)] = current.ToString();
            InvalidarRango();
            return true;
        }

        public static int BonusRank(Player p, Estilo e)
        {
            return Rank(p, e);
        }

        // Para /mt_sword_test: dejar una espada en un rango concreto
        public static void SetRank(Player p, Estilo e, int rank)
        {
            p.m_customData[RankKey(e)] = rank.ToString();
            InvalidarRango();
        }

        // Escalado por rango en dos tramos: de 0 a 3 y de 3 a 6
        public static float Scale(int rank, float p, float s, float d)
            => rank <= 3
                ? Mathf.Lerp(p, s, rank / 3f)
                : Mathf.Lerp(s, d, (rank - 3) / 3f);

        public static string Title(Player p)
        {
            // Every style tied at the best rank is named in the title, joined with the translated
            // "and".
            int best = Estilos.All.Max(e => Rank(p, e));
            List<string> crown = Estilos.All.Where(e => Rank(p, e) == best).Select(Name).ToList();
            string rank = RankNames[best];
            string rango = string.Join(" " + Tr.Get("espada_style_and") + " ",
                crown.Select(n => Tr.Get("espada_style_name", n)));
            return Tr.Get("espada_style", rank, rango);
        }
    }

    public class EstiloVfx : MonoBehaviour
    {
        /// <summary>
        /// One throttle shared by every burst, so at most one appears per 0.12 s for any style or
        /// player.
        /// </summary>
        private static float _next;

        public static void Burst(Player p, Estilo estilo, Vector3 point)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value || Time.time < _next)
            {
                return;
            }
            _next = Time.time + 0.12f;
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Sprites/Default");
            if (shader == null)
            {
                return;
            }
            int rank = Estilos.Rank(p, estilo);
            bool manto = PRIRONOR.Core.Touki.Manto.Active;
            Color color = estilo == Estilo.Agua ? new Color(0.2f, 0.7f, 1f)
                : estilo == Estilo.Norte ? new Color(0.55f, 0.9f, 0.7f) : new Color(0.8f, 0.9f, 1f);
            if (manto)
            {
                color = Color.Lerp(color, Tajo.Toki, 0.45f);
            }
            GameObject go = new GameObject("MT_Estilo_" + estilo.ToString());
            go.transform.position = point;
            go.transform.rotation = Quaternion.LookRotation(p.transform.forward);
            EstiloVfx controller = go.AddComponent<EstiloVfx>();
            controller._material = new Material(shader) { mainTexture = PRIRONOR.Core.Vfx.Texturas.Punto() };
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before it is set up, and emission is then
            // driven only by the single Emit call.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.startLifetime = 0.3f + rank * 0.035f;
            main.startSpeed = 1.2f + rank * 0.35f;
            main.startSize = estilo == Estilo.Agua ? 0.065f : 0.035f;
            main.startColor = color;
            main.maxParticles = 48;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = estilo == Estilo.Agua ? 0.4f : 0f;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = estilo == Estilo.Agua ? 70f : 35f;
            shape.radius = 0.2f + rank * 0.03f;
            ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                new[] { new GradientAlphaKey(manto ? 0.9f : 0.55f, 0f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = controller._material;
            renderer.renderMode = estilo == Estilo.Agua ? ParticleSystemRenderMode.Billboard : ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 2f;
            renderer.velocityScale = 0.15f;
            ps.Play();
            // Rank 6 with the mantle emits 8 + 24 + 6 = 38 particles, within the 48 limit. The
            // longest lifetime, 0.51 s, ends before the object is destroyed at 1.2 s.
            ps.Emit(8 + rank * 4 + (manto ? 6 : 0));
            Destroy(go, 1.2f);
        }

        private Material _material;

        private void OnDestroy()
        {
            if (_material != null)
            {
                // The material is created for each burst, so it is destroyed together with its
                // object.
                Destroy(_material);
            }
        }
    }
}
