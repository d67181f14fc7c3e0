using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // La luz de la punta: una luz con motas junto a la gema del arma que se empuña, del color
    // de la escuela. Gemas por malla (coordenadas a mano o medidas en su SharedMesh y cacheadas).
    public class LuzPunta : MonoBehaviour
    {
        /// <summary>
        /// The static cache is keyed by Mesh instance, shared by every LuzPunta and never cleared.
        /// </summary>
        static readonly Dictionary<Mesh, Vector3> Cache = new Dictionary<Mesh, Vector3>();

        GameObject _go;
        Light _luz;
        ParticleSystem _motas;
        Color _color = Color.white;
        float _brillo;

        void Crear()
        {
            _go = new GameObject("MT_LuzPunta");
            // DontDestroyOnLoad keeps the light across scene loads; OnDestroy removes it.
            DontDestroyOnLoad(_go);
            _luz = PRIRONOR.Core.Vfx.LucesMagicas.Registrar(_go.AddComponent<Light>());
            _luz.type = LightType.Point;
            _luz.shadows = LightShadows.None;
            _luz.range = 2.5f;

            // Motas del color del núcleo, como chispas de cristal.
            var motasGo = new GameObject("Motas");
            motasGo.transform.SetParent(_go.transform, false);
            _motas = motasGo.AddComponent<ParticleSystem>();
            // The system stays stopped and cleared during setup and starts only after its modules
            // are configured.
            _motas.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _motas.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 60;
            var shape = _motas.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.04f; // el aire alrededor de la punta
            var col = _motas.colorOverLifetime;
            col.enabled = true;
            var aSepia = new Gradient();
            // Motes keep their colour from startColor and only fade in alpha from 1 to 0 over
            // their life.
            aSepia.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = aSepia;
            var psr = motasGo.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = new Material(Shader.Find("Legacy Shaders/Particles/Additive")
                                              ?? Shader.Find("Sprites/Default")) { mainTexture = Texture2D.whiteTexture };
            _motas.Play();
        }

        void LateUpdate()
        {
            var player = Player.m_localPlayer;
            // Without the config entry the strength is 1; 0 or less hides the light.
            var fuerza = MTMagiaPlugin.LuzPunta != null ? MTMagiaPlugin.LuzPunta.Value : 1f;
            string nucleo = null;
            Transform arma = player != null && fuerza > 0f && Focus.HasFocus(player) ? Agarre.HeldModel(player, out nucleo) : null;
            // The light is hidden, not destroyed. Resetting _brillo makes it fade in again from 0
            // next time.
            if (arma == null || !arma.gameObject.activeInHierarchy)
            {
                if (_go != null && _go.activeSelf) _go.SetActive(false);
                _brillo = 0f;
                return;
            }
            if (_go == null) Crear();
            if (!_go.activeSelf) _go.SetActive(true);

            // El color lo marca el núcleo del arma o, si no lo tiene, la escuela del conjuro del
            // momento (recitando / pendiente / elegido); el brillo, vivo o apagado según el acto.
            Escuela escuela;
            if (!Focus.Nucleo(nucleo, out escuela))
            {
                var spell = Caster.Recitando ?? Caster.Pending ?? Caster.Elegido(player);
                // With no weapon core and no spell in play, the colour is Mente's.
                escuela = spell != null ? spell.School : Escuela.Mente;
            }
            _color = Color.Lerp(_color, Caster.SchoolColor(escuela), Time.deltaTime * 6f);
            var objetivo = Caster.IsActiveCasting ? 1f : 0.35f;
            // _brillo moves 2 per second, so 0.35 to 1 takes about 0.33 s.
            _brillo = Mathf.MoveTowards(_brillo, objetivo, Time.deltaTime * 2f);
            var pulso = 1f + 0.08f * Mathf.Sin(Time.time * 3f); // casi una vela respirando

            _go.transform.position = Centro(arma);
            _luz.color = _color;
            // Casting at strength 1 at the pulse peak gives 1.6 × 1.08 ≈ 1.73. Range is 3.5 at
            // full glow and about 2.4 at 0.35.
            _luz.intensity = 1.6f * _brillo * fuerza * pulso;
            _luz.range = 1.8f + 1.7f * _brillo;
            var main = _motas.main;
            main.startColor = _color;
            var emision = _motas.emission;
            // At full glow that is 36 motes per second. Strength above 1 brightens the light but
            // adds no motes.
            emision.rateOverTime = (6f + 30f * _brillo) * Mathf.Min(fuerza, 1f); // la fuerza escala el velo, no solo la tinta
        }

        /// <summary>
        /// Lookup order is the hand-set table by mesh name, then the measured cache. Without a
        /// MeshFilter it uses the model's own position.
        /// </summary>
        static Vector3 Centro(Transform model)
        {
            var mesh = model.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) return model.position;
            Vector3 local;
            if (Gemas.TryGetValue(mesh.name, out local)) return model.TransformPoint(local);
            Vector3 cached;
            if (!Cache.TryGetValue(mesh, out cached))
            {
                var vertices = mesh.vertices;
                var materials = model.GetComponent<MeshRenderer>()?.sharedMaterials;
                int gema = -1;
                // A submesh must score above 0.35. A name match scores 10, which beats any colour
                // score, since saturation × value tops out at 1.
                float mejor = 0.35f;
                for (int i = 0; materials != null && i < materials.Length && i < mesh.subMeshCount; i++)
                {
                    if (materials[i] == null) continue;
                    var name = materials[i].name.ToLowerInvariant();
                    bool esGema = name.Contains("cristal") || name.Contains("nucleo") || name.Contains("orbe") || name.Contains("gema");
                    float h, s, v;
                    // Materials without _Color count as gray, saturation 0, so they score 0.
                    Color.RGBToHSV(materials[i].HasProperty("_Color") ? materials[i].color : Color.gray, out h, out s, out v);
                    float score = esGema ? 10f : s * Mathf.Clamp01(v * 1.5f);
                    if (score > mejor) { mejor = score; gema = i; }
                }
                if (gema >= 0)
                {
                    var belt = mesh.GetTriangles(gema);
                    Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
                    foreach (int idx in belt) { min = Vector3.Min(min, vertices[idx]); max = Vector3.Max(max, vertices[idx]); }
                    // Only vertices in the top 20 % of the whole mesh height, below this submesh's
                    // highest point, are kept. The highest vertex always passes.
                    var limite = max.y - mesh.bounds.size.y * 0.2f; // el 20 % de arriba de la malla: la gema, sin la base que a veces comparte submalla
                    min = Vector3.positiveInfinity; max = Vector3.negativeInfinity;
                    foreach (int idx in belt)
                    {
                        if (vertices[idx].y < limite) continue;
                        min = Vector3.Min(min, vertices[idx]); max = Vector3.Max(max, vertices[idx]);
                    }
                    cached = (min + max) * 0.5f;
                }
                else
                {
                    // Mallas sin submalla de cristal: el vértice más lejano en promedio con los
                    // que quedan cerca en su dirección — los extremos de la punta.
                    var maxV = Vector3.zero;
                    var maxSq = -1f;
                    // This is the vertex farthest from the mesh origin.
                    foreach (var v in vertices) if (v.sqrMagnitude > maxSq) { maxSq = v.sqrMagnitude; maxV = v; }
                    var dir = maxV.normalized;
                    var umbral = Vector3.Dot(maxV, dir);
                    var suma = Vector3.zero;
                    int n = 0;
                    foreach (var v in vertices)
                        if (Vector3.Dot(v, dir) >= umbral * 0.88f) { suma += v; n++; }
                    // An empty mesh leaves n at 0, so the result falls back to the zero vector.
                    cached = n > 0 ? suma / n : maxV;
                }
                // Each mesh is measured and logged only once.
                Cache[mesh] = cached;
                MTMagiaPlugin.Log.LogInfo($"LuzPunta {model.root.name}: gema = submalla {gema} ({(gema >= 0 ? materials[gema].name : "-")})");
            }
            return model.TransformPoint(cached);
        }

        // Centros de gema fijados a mano, en coordenadas locales de la malla.
        static readonly Dictionary<string, Vector3> Gemas = new Dictionary<string, Vector3>
        {
            ["baston_azurith"] = new Vector3(0.012f, 0.9f, 0.025f),
            ["baston_ignivar"] = new Vector3(0f, 1.02f, 0f),
            ["baculo_aqua_heartia_v3"] = new Vector3(0.005f, 0.9f, 0.007f),
            ["baston_aurelia"] = new Vector3(0f, 1.06f, 0f),
            ["baston_nihilum"] = new Vector3(0f, 0.96f, 0f),
            ["baston_zefiria"] = new Vector3(0f, 1.04f, 0f),
            // El resto toma la gema por submalla.
        };

        void OnDestroy()
        {
            if (_go != null) Destroy(_go);
        }
    }

    // PRIRONOR.Magia · Progreso por escuela y por rango de conjuro: el número de lanzamientos de cada
    // escuela y rango, y las muertes por escuela, guardados en customData del jugador.
    public static class MagiaLogros
    {
        // Lo que piden los sellos, por rango — ajustable en la config.
        static int[] _needed;
        static string _neededCfg;
        /// <summary>
        /// The value is parsed again only when the config string changes.
        /// </summary>
        public static int[] Needed
        {
            get
            {
                var s = MTMagiaPlugin.LanzamientosPorRango?.Value;
                if (_neededCfg != s || _needed == null)
                {
                    _needed = RangoRules.ParseInts(s, RangoRules.LanzamientosPorDefecto);
                    _neededCfg = s;
                }
                return _needed;
            }
        }
        /// <summary>
        /// The key cache holds 16 schools by 8 ranks, so Escuela values must stay below 16. Ranks
        /// outside 0..7 build a new string every call.
        /// </summary>
        static readonly string[,] _keys = new string[16, 8];
        static string Key(Escuela e, int spellRank)
        {
            if (spellRank < 0 || spellRank >= 8) return $"PRIRONOR.Magia.L.{e}.{spellRank}";
            return _keys[(int)e, spellRank] ?? (_keys[(int)e, spellRank] = $"PRIRONOR.Magia.L.{e}.{spellRank}");
        }
        static string KillsKey(Escuela e) => "PRIRONOR.Magia.Kills." + e;

        /// <summary>
        /// Values are stored as invariant-culture strings; a missing or unparseable value reads as
        /// 0.
        /// </summary>
        public static float CastsF(Player p, Escuela e, int spellRank)
            => p.m_customData.TryGetValue(Key(e, spellRank), out var s)
            && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
        /// <summary>
        /// Truncates: 2.99 reads as 2.
        /// </summary>
        public static int Casts(Player p, Escuela e, int spellRank) => (int)CastsF(p, e, spellRank);
        // Los lanzamientos de rangos superiores también cuentan: suma desde el rango pedido hasta el 6.
        public static float CastsDesde(Player p, Escuela e, int spellRank)
        {
            float total = 0;
            // Ranks above 6 sum to 0.
            for (int r = spellRank; r <= 6; r++) total += CastsF(p, e, r);
            return total;
        }
        public static void AddCast(Player p, Escuela e, int spellRank, float amount)
        {
            if (amount <= 0) return;
            // Saved with at most two decimals: 1 + 0.004 becomes "1", so very small amounts can be
            // lost.
            p.m_customData[Key(e, spellRank)] =
                (CastsF(p, e, spellRank) + amount).ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static void SetCasts(Player p, Escuela e, int spellRank, int value)
        {
            p.m_customData[Key(e, spellRank)] = value.ToString(CultureInfo.InvariantCulture);
        }

        public static int Kills(Player p, Escuela e)
            => p.m_customData.TryGetValue(KillsKey(e), out var s) && int.TryParse(s, out var v) ? v : 0;
        public static void AddKill(Player p, Escuela e) => p.m_customData[KillsKey(e)] = (Kills(p, e) + 1).ToString(CultureInfo.InvariantCulture);
    }
}
