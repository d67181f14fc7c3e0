using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Core.Vfx;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Magia
{
    // Color aura for the player while they have the effects of some spells. Each school has its color.
    public class AuraHechizos : MonoBehaviour
    {
        private static readonly Color Barrera = new(0.95f, 0.85f, 0.5f);
        private static readonly Color Sanacion = new(0.5f, 1f, 0.5f);
        private static readonly Color Desintox = new(0.75f, 0.9f, 0.3f);
        private static readonly Color Viento = new(0.5f, 0.95f, 0.7f);
        private static readonly Color Gravedad = new(0.78f, 0.64f, 1f);
        private static readonly Color Sangre = new(0.85f, 0.15f, 0.2f);

        private struct EffectDef
        {
            public string Key;
            public int Hash;
            public Color Color;
        }

        /// <summary>
        /// Hash is what SEMan is queried with, computed once here. Key names the particle ring in
        /// _activas.
        /// </summary>
        private static readonly EffectDef[] EfectosDefs =
        {
            new() { Key = "MT_EscudoMagico", Hash = "MT_EscudoMagico".GetStableHashCode(), Color = Barrera },
            new() { Key = "MT_BarreraFlechas", Hash = "MT_BarreraFlechas".GetStableHashCode(), Color = Barrera },
            new() { Key = "MT_Reflectante", Hash = "MT_Reflectante".GetStableHashCode(), Color = Barrera },
            new() { Key = "MT_ReduccionDano", Hash = "MT_ReduccionDano".GetStableHashCode(), Color = Barrera },
            new() { Key = "MT_FortalezaDivina", Hash = "MT_FortalezaDivina".GetStableHashCode(), Color = Barrera },
            new() { Key = "MT_Regeneracion", Hash = "MT_Regeneracion".GetStableHashCode(), Color = Sanacion },
            new() { Key = "MT_Renacer", Hash = "MT_Renacer".GetStableHashCode(), Color = Sanacion },
            new() { Key = "MT_Vigor", Hash = "MT_Vigor".GetStableHashCode(), Color = Sanacion },
            new() { Key = "MT_Resistencia", Hash = "MT_Resistencia".GetStableHashCode(), Color = Desintox },
            new() { Key = "MT_Inmunidad", Hash = "MT_Inmunidad".GetStableHashCode(), Color = Desintox },
            new() { Key = "MT_PasoViento", Hash = "MT_PasoViento".GetStableHashCode(), Color = Viento },
            new() { Key = "MT_Aligerar", Hash = "MT_Aligerar".GetStableHashCode(), Color = Gravedad },
            new() { Key = "MT_PactoSangre", Hash = "MT_PactoSangre".GetStableHashCode(), Color = Sangre },
            new() { Key = "MT_SenorSangre", Hash = "MT_SenorSangre".GetStableHashCode(), Color = Sangre },
        };

        // Only the barrier effects, which are the ones that get the shield seal. One seal per player, not one per spell.
        private static readonly int[] BarrerasHashes =
        {
            "MT_EscudoMagico".GetStableHashCode(),
            "MT_BarreraFlechas".GetStableHashCode(),
            "MT_Reflectante".GetStableHashCode(),
            "MT_ReduccionDano".GetStableHashCode(),
            "MT_FortalezaDivina".GetStableHashCode(),
        };

        /// <summary>
        /// A value can be a ParticleSystem that was destroyed elsewhere. Unity compares it equal to
        /// null, so lookups check both the key and the value.
        /// </summary>
        private readonly Dictionary<string, ParticleSystem> _activas = new();
        // Copy of the player mesh with our material to draw the color contour around the body.
        private readonly Dictionary<SkinnedMeshRenderer, SkinnedMeshRenderer> _cuerpo = new();
        private readonly List<Color> _colores = new();
        private Material _materialCuerpo;
        // Protective seal: separate layers of additive lines, one at the feet, one at the chest and a dome, rotating at different speeds and directions so the pattern keeps changing. LateUpdate runs after Animator, which is what moves the player's bones.
        private Transform _burbuja;
        private Material _burbujaMat;
        private float _check;
        private Player _for;
        private Transform _pies;
        private Transform _pecho;
        private Transform _cupula;

        private void Update()
        {
            var p = Player.m_localPlayer;
            // A different local player, e.g. after a respawn, drops everything built on the old
            // one.
            if (p != _for) { Clear(); _for = p; }
            // Clear runs every frame while the option is off or the player is dead. It is cheap
            // once everything is already empty.
            if (p == null || p.IsDead() || !MTMagiaPlugin.EfectosPropios.Value) { Clear(); return; }
            _check -= Time.deltaTime;
            if (_check > 0) return;
            _check = 0.25f; // Four checks a second keep up with the effects without querying SEMan every frame.
            var se = p.GetSEMan();
            // The list is reused, so a check allocates nothing new.
            var colors = _colores;
            colors.Clear();
            for (int e = 0; e < EfectosDefs.Length; e++)
            {
                var efecto = EfectosDefs[e];
                bool activo = se.HaveStatusEffect(efecto.Hash);
                if (activo) colors.Add(efecto.Color);
                bool existe = _activas.TryGetValue(efecto.Key, out var actual) && actual != null;
                // The layer index is the number of rings present before this one, which sets both
                // its height and its orbit direction.
                if (activo && !existe) _activas[efecto.Key] = Crear(p, efecto.Color, _activas.Count);
                else if (!activo && existe) { Destroy(actual.gameObject); _activas.Remove(efecto.Key); }
            }
            UpdateCuerpo(p, colors);
            bool barrera = false;
            for (int e = 0; e < BarrerasHashes.Length; e++)
                if (se.HaveStatusEffect(BarrerasHashes[e])) { barrera = true; break; }
            UpdateBurbuja(p, barrera);
        }

        private void LateUpdate()
        {
            // _pies, _pecho and _cupula are only assigned together with _burbuja, so one check
            // covers all four.
            if (_burbuja == null) return;
            var t = Time.time;
            // The angles come from absolute time, so there is no accumulated state to reset when
            // the seal is rebuilt.
            _pies.localRotation = Quaternion.Euler(0, t * 20f, 0);          // Slow turn at the feet.
            _pecho.localRotation = Quaternion.Euler(8 * Mathf.Sin(t * 0.7f), -t * 35f, 8 * Mathf.Cos(t * 0.7f)); // Faster and the other way at the chest, slightly wobbling.
            _cupula.localRotation = Quaternion.Euler(0, t * 8f, 0);         // The dome just rotates a little on its own.
            // Breathing: the lines brighten and fade in a pulse.
            float breath = 0.75f + 0.25f * Mathf.Sin(t * 2.4f);
            var col = new Color(1f, 0.88f, 0.55f, 0.85f * breath);
            _burbujaMat.color = col;
            // The legacy additive particle shader tints through _TintColor. The fallback shader
            // may lack that property.
            if (_burbujaMat.HasProperty("_TintColor")) _burbujaMat.SetColor("_TintColor", col * 0.5f);
        }

        // Golden seal. When barrier effects disappear, remove it; while it lasts, create it once and leave the animations in LateUpdate to keep it rotating.
        private void UpdateBurbuja(Player p, bool on)
        {
            if (!on)
            {
                if (_burbuja != null) Destroy(_burbuja.gameObject);
                _burbuja = null;
                return;
            }
            // The geometry is static once built. Only LateUpdate changes it.
            if (_burbuja != null) return;
            // The material is kept when the seal is destroyed, including by Clear, and is reused
            // when a barrier returns.
            if (_burbujaMat == null)
            {
                _burbujaMat = new Material(Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default"));
                _burbujaMat.mainTexture = Texture2D.whiteTexture; // Plain white so the lines are solid.
                _burbujaMat.renderQueue = 3050; // Drawn after the regular transparent geometry.
            }
            var root = new GameObject("MT_SelloEscudo").transform;
            // worldPositionStays is false, so every offset below is relative to the player.
            root.SetParent(p.transform, false);

            // Feet: two concentric circles near the ground with radial spokes between them. Thicker.
            _pies = Hijo(root, "Pies", 0.06f);
            Circulo(_pies, 1.15f, 0.045f);
            Circulo(_pies, 1.0f, 0.02f);
            for (int i = 0; i < 12; i++)
            {
                // Each step is 30°, so 12 spokes cover the full circle. They run from 1.01 to
                // 1.14, between the inner circle (1.0) and the outer one (1.15).
                float a = (i / 6f) * Mathf.PI;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Trazo(_pies, new[] { dir * 1.01f, dir * 1.14f }, i % 3 == 0 ? 0.05f : 0.03f, false); // Every third spoke is thicker.
            }

            // Chest: separate layer with its own circle. Thinner.
            _pecho = Hijo(root, "Pecho", 1.25f);
            Circulo(_pecho, 0.95f, 0.02f);

            // Dome: six meridians that rise from the outer circle at the feet up to a pole above the head.
            _cupula = Hijo(root, "Cupula", 0f);
            for (int m = 0; m < 6; m++)
            {
                const int segmentos = 20;
                var pts = new Vector3[segmentos];
                float meridiano = m * Mathf.PI / 3f; // Every 60°
                for (int i = 0; i < segmentos; i++)
                {
                    // The last point (i = 19) gives 90°, so r is 0 there.
                    float elevacion = (i / (float)(segmentos - 1)) * (Mathf.PI / 2f); // From the rim (0) to the pole (90°)
                    // All six meridians meet at one pole at height 0.06 + 2.25 = 2.31 above the
                    // player's origin.
                    float r = Mathf.Cos(elevacion) * 1.15f;
                    pts[i] = new Vector3(Mathf.Cos(meridiano) * r, 0.06f + Mathf.Sin(elevacion) * 2.25f, Mathf.Sin(meridiano) * r); // Starts at the height of the feet circle so there's no seam.
                }
                var curva = Trazo(_cupula, pts, 0.012f, false);
                // This curve replaces the width that Trazo set.
                curva.widthCurve = new AnimationCurve(new Keyframe(0f, 0.02f), new Keyframe(0.7f, 0.012f), new Keyframe(1f, 0f)); // Narrows as it rises and tapers to a point at the pole.
            }

            _burbuja = root;
        }

        private static Transform Hijo(Transform padre, string nombre, float alto)
        {
            var t = new GameObject(nombre).transform;
            t.SetParent(padre, false);
            t.localPosition = Vector3.up * alto;
            return t;
        }

        private void Circulo(Transform padre, float r, float ancho)
        {
            // With 64 points, each side is about 5.6°.
            const int seg = 64;
            var pts = new Vector3[seg];
            for (int i = 0; i < seg; i++)
            {
                // i / seg stops short of 2π, and loop closes the last point to the first, so no
                // point is duplicated.
                float a = (i / (float)seg) * Mathf.PI * 2f;
                pts[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
            }
            Trazo(padre, pts, ancho, true);
        }

        private LineRenderer Trazo(Transform padre, Vector3[] pts, float ancho, bool cerrado)
        {
            var go = new GameObject("Trazo");
            go.transform.SetParent(padre, false);
            var lr = go.AddComponent<LineRenderer>();
            // All lines share one material, so one color change in LateUpdate updates every line
            // at once.
            lr.sharedMaterial = _burbujaMat;
            // Local space lets the lines follow the player and the rotating layers.
            lr.useWorldSpace = false;
            lr.loop = cerrado;
            lr.positionCount = pts.Length;
            lr.SetPositions(pts);
            // With a multiplier of 1, ancho is the actual width.
            lr.widthMultiplier = 1f;
            lr.startWidth = lr.endWidth = ancho;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        private void Clear()
        {
            foreach (var ps in _activas.Values)
                if (ps != null) Destroy(ps.gameObject);
            _activas.Clear();
            foreach (var r in _cuerpo.Values)
                if (r != null) Destroy(r.gameObject);
            _cuerpo.Clear();
            // The material is fetched again on the next UpdateCuerpo that has colors.
            if (_materialCuerpo != null) Destroy(_materialCuerpo);
            _materialCuerpo = null;
            if (_burbuja != null) Destroy(_burbuja.gameObject);
            _burbuja = null;
        }

        // One copy of the player mesh per SkinnedMeshRenderer. Each copy shares the bones of the original, so it follows every animation exactly: bones points to the transforms of the original body (the same ones the Animator moves) and sharedMesh is the same mesh.
        private void UpdateCuerpo(Player p, List<Color> colors)
        {
            if (colors.Count == 0)
            {
                foreach (var r in _cuerpo.Values)
                    if (r != null) Destroy(r.gameObject);
                _cuerpo.Clear();
                return;
            }
            if (_materialCuerpo == null)
            {
                _materialCuerpo = MTBundle.Material("MT_ToukiAura");
                // If the bundle lacks the material, no contour is drawn and the next check tries
                // again.
                if (_materialCuerpo == null) return;
                _materialCuerpo.SetFloat("_Thickness", 0.018f);  // Thin, soft outline.
                _materialCuerpo.SetFloat("_EdgePower", 2.1f);
                _materialCuerpo.SetFloat("_Fill", 0.15f);        // A little body color inside the contour.
                _materialCuerpo.SetFloat("_Intensity", 1.1f);
            }
            // The colors are folded pairwise at 0.5, so later entries in EfectosDefs order weigh
            // more. With A, B and C the result is A/4 + B/4 + C/2.
            var c = colors.Aggregate((a, b) => Color.Lerp(a, b, 0.5f));
            // Multiplying a Color scales alpha too, so alpha 1 becomes 0.6.
            _materialCuerpo.SetColor("_ColorLow", c * 0.6f);                  // Darker low color...
            _materialCuerpo.SetColor("_ColorHigh", Color.Lerp(c, Color.white, 0.45f)); // ... to a brighter high one.
            // First the stale copies: in a foreach you can't delete from _cuerpo.
            foreach (var sobra in _cuerpo.Where(kv => kv.Key == null || kv.Value == null).Select(kv => kv.Key).ToList())
            {
                if (_cuerpo[sobra] != null) Destroy(_cuerpo[sobra].gameObject);
                _cuerpo.Remove(sobra);
            }
            foreach (var original in p.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // The copies are siblings under the player, so GetComponentsInChildren finds them
                // too. The name prefix keeps them from being copied again.
                if (original.name.StartsWith("MT_Aura") || original.sharedMesh == null) continue;
                if (_cuerpo.ContainsKey(original)) continue;
                // The same layer makes the copy render with the same cameras as the original.
                var go = new GameObject("MT_AuraHechizoCuerpo") { layer = original.gameObject.layer };
                go.transform.SetParent(original.transform.parent, false); // hermano de la original: misma jerarquia, mismos huesos
                go.transform.localPosition = original.transform.localPosition;
                go.transform.localRotation = original.transform.localRotation;
                go.transform.localScale = original.transform.localScale;
                var copia = go.AddComponent<SkinnedMeshRenderer>();
                copia.sharedMesh = original.sharedMesh;
                copia.bones = original.bones;      // Same Transform objects: when the original moves, the copy follows exactly.
                copia.rootBone = original.rootBone;
                // The copy skins every frame even when its bounds are judged offscreen, so it
                // never lags behind or vanishes while the original is shown.
                copia.updateWhenOffscreen = true;
                copia.shadowCastingMode = ShadowCastingMode.Off;
                copia.receiveShadows = false;
                // One slot per submesh gives every part of the mesh the outline.
                copia.sharedMaterials = Enumerable.Repeat(_materialCuerpo, original.sharedMesh.subMeshCount).ToArray();
                _cuerpo[original] = copia;
            }
            // Each copy is only visible while its original is, e.g. when equipment is switched.
            foreach (var kv in _cuerpo)
                kv.Value.enabled = kv.Key.enabled && kv.Key.gameObject.activeInHierarchy;
        }

        private static ParticleSystem Crear(Player p, Color c, int capa)
        {
            var go = new GameObject("MT_AuraHechizo");
            go.transform.SetParent(p.transform, false);
            // Layer 0 sits at 0.90 m, and layer 2 at 1.20 m.
            go.transform.localPosition = Vector3.up * (0.90f + 0.15f * capa); // One layer above the other, from the waist up.
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); // A new system starts playing on its own; stop it so it's configured before playing.
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 1.6f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
            main.startColor = new ParticleSystem.MinMaxGradient(c, Color.Lerp(c, Color.white, 0.4f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local; // Local space: the ring stays round and moves with the player.
            // At 30 per second with lifetimes up to 1.6 s, about 48 particles are alive, so 150 is
            // only a cap.
            main.maxParticles = 150;

            var emission = ps.emission;
            emission.rateOverTime = 30f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.75f;     // Wide enough to surround the body.
            // A thickness of 0 emits only on the rim, not inside the circle.
            shape.radiusThickness = 0f;
            shape.rotation = new Vector3(90f, 0f, 0f); // Lay the circle horizontal.

            // Orbiting around the player. Alternating direction per layer.
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // Even layers orbit one way and odd layers the other.
            vel.orbitalY = new ParticleSystem.MinMaxCurve(capa % 2 == 0 ? 1.6f : -1.6f);
            vel.y = new ParticleSystem.MinMaxCurve(0.35f); // Rises a little
            vel.x = vel.z = new ParticleSystem.MinMaxCurve(0f);

            var colorOver = ps.colorOverLifetime;
            colorOver.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            // Alpha fades in over the first 20% of a particle's life, then fades out to 0. The
            // color keys stay white, so the start color shows through.
            colorOver.color = g;

            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = MaterialesCompartidos.Particulas(false, Texturas.Punto(), -1);
            ps.Play();
            return ps;
        }
    }
}
