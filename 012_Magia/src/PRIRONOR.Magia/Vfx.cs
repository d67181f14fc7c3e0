/*
 * Builds the spell visual effects: particle systems, lights, line renderers and helper components,
 * either placed in the world or parented to a character. Two methods underpin the rest. Tex loads
 * PNGs from Dir once per name and caches them, and NewMaterial clones a particle material taken
 * from a game prefab, then applies a texture and tint. Every effect method except Ring returns at
 * once when the EfectosPropios setting is off; otherwise it builds a fresh GameObject, most of
 * them stop and configure a ParticleSystem before playing it, and timed Destroy calls remove the
 * object and usually its material. Character auras replace an earlier child of the same name, and
 * Ring keeps one persistent range circle that RingWatcher hides once Ring stops being called for
 * 0.2 s.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Utils;

namespace PRIRONOR.Magia
{
    public static class Vfx
    {
        /// <summary>
        /// Folder that Tex searches for "&lt;name&gt;.png". It must be set before the first Tex
        /// call, because Path.Combine throws on a null path.
        /// </summary>
        public static string Dir;
        /// <summary>
        /// Cache keyed by texture name. Missing files are stored as null, so the disk is checked
        /// only once per name and later calls return null straight from the cache.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        public static readonly Color Verde = new Color(0.35f, 1f, 0.45f);
        public static readonly Color Dorado = new Color(1f, 0.85f, 0.35f);
        public static readonly Color Azul = new Color(0.45f, 0.75f, 1f);
        public static readonly Color Rojo = new Color(1f, 0.25f, 0.25f);
        public static readonly Color Violeta = new Color(0.75f, 0.5f, 1f);
        public static readonly Color LuzCura = new Color(0.85f, 1f, 0.5f);
        internal static readonly Color GravedadMorada = new Color(0.7f, 0.35f, 1f, 1f);

        /// <summary>
        /// First suitable prefab particle material found, shared as the source for every
        /// NewMaterial clone; it stays null until a search succeeds.
        /// </summary>
        private static Material _template;

        /// <summary>
        /// Material additivo con la textura dada (o la de Valheim si es null).
        /// </summary>
        public static Material NewMaterial(Texture2D tex, Color? tint = null)
        {
            // The prefab search runs only while no template is cached. If none of the three
            // prefabs yields a textured particle material, the search is repeated on every later
            // call.
            if (_template == null)
            {
                foreach (string prefab in new[] { "fx_fireball_staff_explosion", "vfx_Potion_health_medium", "fx_DvergerMage_Support_hit" })
                {
                    GameObject go = Fx.Prefab(prefab);
                    if (go == null) continue;
                    // The true argument includes inactive children, so renderers on disabled
                    // sub-objects of the prefab are also considered.
                    foreach (var r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        // Only a material that already has a main texture is taken. The first
                        // match ends the inner loop, and the check after it ends the outer loop.
                        if (r.sharedMaterial != null && r.sharedMaterial.mainTexture != null)
                        { _template = r.sharedMaterial; break; }
                    }
                    if (_template != null) break;
                }
            }

            // The template is cloned so that setting a texture or tint never alters the prefab's
            // own material. Each call returns a new Material, which the caller must destroy
            // itself, since destroying a GameObject does not free materials created this way.
            Material m = _template != null ? new Material(_template) : new Material(Shader.Find("Sprites/Default"));
            if (tex != null) m.mainTexture = tex;
            // Whichever tint property the shader exposes is set, and both are set if both exist; a
            // null tint becomes white, leaving the texture's colours unchanged.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", tint ?? Color.white);
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint ?? Color.white);
            return m;
        }

        /// <summary>
        /// Returns the cached texture, which may be null; a null result lets NewMaterial keep the
        /// template's own texture.
        /// </summary>
        public static Texture2D Tex(string name)
        {
            if (Textures.TryGetValue(name, out Texture2D t)) return t;
            string path = Path.Combine(Dir, name + ".png");
            t = File.Exists(path) ? AssetUtils.LoadTexture(path) : null;
            Textures[name] = t;
            return t;
        }

        /// <summary>
        /// Curación/regeneración TEMPORAL: solo en la mano que la lanza.
        /// </summary>
        public static void HealHand(Player p)
        {
            // Brief burst at the casting hand: bright sparks plus a few large, slow, growing
            // glows, with a short-lived light.
            if (p == null || !MTMagiaPlugin.EfectosPropios.Value) return;
            Vector3 o = Fx.HandOrigin(p);
            Particulas.Spawn(o, new Particulas.Config
            {
                ColorA = LuzCura, ColorB = Color.white,
                LifeMin = 0.5f, LifeMax = 1f, SpeedMin = 0.5f, SpeedMax = 2f,
                SizeMin = 0.08f, SizeMax = 0.25f, Radius = 0.15f, Burst = 45, Gravity = -0.2f
            });
            Particulas.Spawn(o, new Particulas.Config
            {
                ColorA = new Color(LuzCura.r, LuzCura.g, LuzCura.b, 0.6f), ColorB = new Color(1f, 1f, 0.8f, 0.5f),
                LifeMin = 0.6f, LifeMax = 0.8f, SpeedMin = 0f, SpeedMax = 0.1f,
                SizeMin = 0.8f, SizeMax = 1.2f, Radius = 0.05f, Burst = 6, Grow = 1.5f,
            });
            // The light is not parented, so it stays where the hand was at cast time and is
            // destroyed after 0.8 s. The sparks and glows are left to Particulas.
            Light light = PRIRONOR.Core.Vfx.LucesMagicas.Registrar(new GameObject("MT_LuzManoCura").AddComponent<Light>());
            light.transform.position = o;
            light.color = LuzCura;
            light.range = 6f;
            light.intensity = 3f;
            UnityEngine.Object.Destroy(light.gameObject, 0.8f);
        }

        /// <summary>
        /// Efecto de curación persistente que sigue al objetivo, siempre con el look de destellos.
        /// </summary>
        public static void Heal(Character target, Color color, bool destellos = false, float duration = 1.5f, bool loop = false)
        {
            if (target == null) return;
            if (!MTMagiaPlugin.EfectosPropios.Value) return;

            // Plain Verde is swapped for the healing light colour, so callers passing the generic
            // green get the healing look; any other colour is used as given.
            if (color == Verde) color = LuzCura;

            GameObject go = new GameObject("MT_HealVFX");
            // The effect object is parented with worldPositionStays false, so it sits at the
            // target's origin and moves with it.
            go.transform.SetParent(target.transform, false);

            MTHealVFX v = go.AddComponent<MTHealVFX>();
            // The style is always Destellos whatever the destellos argument says. The textures are
            // looked up by name, and any missing file is passed on as null.
            v.style = MTHealVFX.Style.Destellos;
            v.color = color;
            v.duration = duration;
            v.loop = loop;
            v.crossTexture = Tex("heal_cross");
            v.sparkTexture = Tex("heal_spark");
            v.columnTexture = Tex("heal_column");
            v.star4Texture = Tex("heal_star4");
            v.streakTexture = Tex("heal_streak");
            v.groundGlowTexture = Tex("heal_ground_glow");

            // The particles start 1 m above the target's feet within a 0.9 m radius, emit for the
            // given duration and are parented to the target transform.
            Particulas.Spawn(target.transform.position + Vector3.up * 1f, new Particulas.Config
            {
                ColorA = color, ColorB = new Color(1f, 0.95f, 0.7f),
                LifeMin = 1.2f, LifeMax = 2f, SpeedMin = 0.2f, SpeedMax = 0.6f,
                SizeMin = 0.05f, SizeMax = 0.14f, Radius = 0.9f, Rate = 40f,
                Duration = duration, Gravity = -0.12f, Burst = 25
            }, target.transform);

            Light light = PRIRONOR.Core.Vfx.LucesMagicas.Registrar(new GameObject("MT_LuzCura").AddComponent<Light>());
            // Parented to the effect object, so the light follows the target and is destroyed
            // along with it.
            light.transform.SetParent(go.transform, false);
            light.transform.localPosition = Vector3.up * 1.2f;
            light.color = color;
            light.range = 5f;
            light.intensity = 1.8f;

            // Destruction is scheduled 2 s after the duration, so particles born late can finish
            // their 1.2 to 2 s life. This applies even when loop is true, so a looping heal also
            // ends here.
            UnityEngine.Object.Destroy(go, duration + 2f);
        }

        /// <summary>
        /// Electricidad: chispazos y filamentos eléctricos al golpear.
        /// </summary>
        public static void Electric(Character target, float duration = 2f)
        {
            if (target == null) return;
            if (!MTMagiaPlugin.EfectosPropios.Value) return;

            GameObject go = new GameObject("MT_ElectricVFX");
            go.transform.SetParent(target.transform, false);

            MTElectricVFX v = go.AddComponent<MTElectricVFX>();
            v.duration = duration;
            v.boltsTexture = Tex("electric_bolts");
            v.sparkTexture = Tex("heal_spark");

            // The half-second margin after the duration lets the component finish its last visuals
            // before the object goes.
            UnityEngine.Object.Destroy(go, duration + 0.5f);
        }

        /// <summary>
        /// Ráfaga de viento dirigida. Streaks estirados según la velocidad; opcionalmente con hojas.
        /// </summary>
        public static void Wind(Vector3 origin, Vector3 dir, float range, float spreadDeg, Color color, bool hojas = true)
        {
            if (!MTMagiaPlugin.EfectosPropios.Value) return;

            GameObject go = new GameObject("MT_Viento");
            go.transform.position = origin;
            // A near-zero direction falls back to world forward, so the LookRotation call always
            // gets a usable vector.
            go.transform.rotation = Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir : Vector3.forward);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A new ParticleSystem starts playing straight away, and Unity does not allow
            // main.duration to change while it plays. Stopping and clearing first lets the
            // settings below apply, and Play is called once they are set.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = 0.3f;
            // Speed is chosen so the fastest streak covers the whole range in its 0.45 s life. For
            // example, range 9 gives speed 20 and start speeds of 14 to 20.
            float speed = range / 0.45f;
            main.startLifetime = 0.45f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.7f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            main.startColor = color;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            // Two bursts, 40 streaks at once and 25 more at 0.1 s, both inside the 0.3 s emission
            // window.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)40), new ParticleSystem.Burst(0.1f, (short)25) });

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = spreadDeg;
            shape.radius = 0.2f;

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // The colour keys are white, so only alpha changes: streaks fade in over the first 15%
            // of their life and fade out to zero at the end.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            // Stretch mode lengthens each billboard along its velocity, so faster streaks draw as
            // longer lines.
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.06f;
            r.lengthScale = 2f;
            Material m = NewMaterial(Tex("heal_streak"), color);
            r.sharedMaterial = m;

            ps.Play();
            // 1.5 s covers the 0.3 s emission plus the 0.45 s lifetime. The material is destroyed
            // on the same timer because the GameObject does not own it.
            UnityEngine.Object.Destroy(go, 1.5f);
            UnityEngine.Object.Destroy(m, 1.5f);

            if (hojas) Leaves(origin, dir, range, 18);
        }

        /// <summary>
        /// Procedural leaf texture built on first use and shared by every leaf material. It is
        /// never destroyed, so destroying those materials leaves it intact.
        /// </summary>
        private static Texture2D _leaf;

        private static Texture2D LeafTex()
        {
            if (_leaf != null) return _leaf;
            _leaf = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            _leaf.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Pixel centres are mapped to -1..1. For example, x = 0 gives u = -0.96875 and
                    // x = 16 gives u = 0.03125.
                    float u = (x + 0.5f) / 32f * 2f - 1f;
                    float v = (y + 0.5f) / 32f * 2f - 1f;
                    // pétalo/hoja: más ancho en el centro, punta fina
                    float halfWidth = 0.55f * (1f - v * v);
                    // The lower bound keeps the division finite where the width reaches zero at
                    // the tips.
                    float across = Mathf.Abs(u) / Mathf.Max(0.01f, halfWidth);
                    // Alpha is fully opaque while the pixel is within 75% of the half-width, since
                    // (1 - 0.75) * 4 = 1, and fades to zero at the edge. Rows 0 and 31 have |v| =
                    // 0.96875 and are cleared entirely.
                    float edge = Mathf.Clamp01((1f - across) * 4f) * (Mathf.Abs(v) < 0.95f ? 1f : 0f);
                    // Only columns 15 and 16 have |u| = 0.03125 < 0.05, so a two-pixel vein runs
                    // down the middle.
                    float vein = Mathf.Abs(u) < 0.05f ? 1.3f : 1f; // vena central más luminosa

                    _leaf.SetPixel(x, y, new Color(0.45f * vein, 0.8f * vein, 0.3f * vein, edge));
                }
            // Apply uploads the SetPixel changes to the GPU; without it the texture would render
            // blank.
            _leaf.Apply();
            return _leaf;
        }

        /// <summary>
        /// Lluvia de hojas que viajan en la dirección de la ráfaga, girando y desvaneciéndose.
        /// </summary>
        public static void Leaves(Vector3 origin, Vector3 dir, float range, int count)
        {
            if (!MTMagiaPlugin.EfectosPropios.Value) return;

            GameObject go = new GameObject("MT_Hojas");
            go.transform.position = origin;
            go.transform.rotation = Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir : Vector3.forward);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = 0.3f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 2.7f);
            // The start speed scales with the range. Drag, noise and slight gravity then slow the
            // leaves, bend their paths and make them sink, so they drift instead of flying in
            // straight lines.
            main.startSpeed = new ParticleSystem.MinMaxCurve(range * 0.6f, range * 1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.28f);
            // The start rotation is random over a full turn in radians, and the spin below is up
            // to 8 rad/s either way, so no two leaves look alike.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 1f, 0.45f), new Color(0.9f, 0.85f, 0.35f));
            main.gravityModifier = 0.15f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            // All leaves come out in one burst at time zero. The count is cast to short, as Burst
            // requires.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 30f;
            shape.radius = 0.4f;

            ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-8f, 8f);

            ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.drag = 2.5f;

            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = 1.2f;
            noise.frequency = 0.8f;

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            Material m = NewMaterial(LeafTex(), Color.white);
            r.sharedMaterial = m;

            ps.Play();
            // 4.2 s exceeds the 0.3 s emission plus the longest 2.7 s lifetime, so no leaf is cut
            // off early.
            UnityEngine.Object.Destroy(go, 4.2f);
            UnityEngine.Object.Destroy(m, 4.2f);
        }

        /// <summary>
        /// Cuchilla de viento: un arco de streaks que sale disparado en la dirección del hechizo,
        /// acompañado de una lluvia de hojas en la misma dirección.
        /// </summary>
        public static void Blade(Vector3 origin, Vector3 dir, float range, Color color)
        {
            if (!MTMagiaPlugin.EfectosPropios.Value) return;

            GameObject go = new GameObject("MT_HojaViento");
            go.transform.position = origin;
            // There is no zero-vector fallback here, unlike Wind and Leaves, so callers pass a
            // non-zero direction.
            go.transform.rotation = Quaternion.LookRotation(dir);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = 0.05f;
            main.startLifetime = 0.35f;
            // The particles start still and are driven only by the local Z velocity below, so they
            // all move along the blade's facing.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.2f);
            main.startColor = color;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)50) });

            ParticleSystem.ShapeModule shape = ps.shape;
            // The particles spawn on a 120-degree arc of a 0.9 m circle. It is rotated and pushed
            // back along Z by its own radius, which forms the swept edge of the blade.
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.9f;
            shape.arc = 120f;
            shape.rotation = new Vector3(90f, 0f, 30f);
            shape.position = new Vector3(0f, 0f, -0.9f);

            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // The velocity is set so each particle covers the range in its 0.35 s life. For
            // example, range 7 gives 20 m/s.
            vel.z = new ParticleSystem.MinMaxCurve(range / 0.35f);

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.04f;
            r.lengthScale = 3f;
            r.material = NewMaterial(Tex("heal_streak"), color);

            ps.Play();
            UnityEngine.Object.Destroy(go, 1f);

            // The leaf burst is always added, with 32 leaves, in the same direction.
            Leaves(origin, dir, range, 32);
        }

        /// <summary>
        /// Gravedad: nubecillas moradas que orbitan alrededor del objetivo, con un halo de luz.
        /// Mucho más perceptible que tintar el skin.
        /// </summary>
        public static void Gravity(Character target, float duration, float radius = 0.7f)
        {
            if (target == null) return;
            if (!MTMagiaPlugin.EfectosPropios.Value) return;

            // An earlier aura on the target is removed first, so casting again refreshes the
            // effect rather than stacking two looping auras.
            Transform old = target.transform.Find("MT_GravedadAura");
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);

            GameObject go = new GameObject("MT_GravedadAura");
            go.transform.SetParent(target.transform, false);
            // Placed 0.9 m up the target and simulated in local space, so the cloud stays centred
            // on the body as the character moves.
            go.transform.localPosition = Vector3.up * 0.9f;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.18f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.14f);
            main.startColor = new ParticleSystem.MinMaxGradient(GravedadMorada, new Color(0.4f, 0.2f, 0.9f, 1f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // A looping emitter at 22/s with lifetimes up to 2 s. The 90-particle cap bounds the
            // count no matter how long the aura lasts.
            main.maxParticles = 90;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 22f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            // A thickness of 0.12 emits only from the outer 12% of the circle, so the particles
            // start near the ring's edge rather than its centre.
            shape.radiusThickness = 0.12f;
            // The 90-degree X rotation lays the emission circle flat around the body instead of
            // upright.
            shape.rotation = new Vector3(90f, 0f, 0f);

            // Orbitan el centro del objetivo.
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // The orbital range spans both signs, so individual particles circle either way, and
            // the small Y velocity lets them drift up or down.
            vel.orbitalY = new ParticleSystem.MinMaxCurve(-1.6f, 2.4f);
            vel.y = new ParticleSystem.MinMaxCurve(-0.2f, 0.35f);

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.95f, 0.18f), new GradientAlphaKey(0.65f, 0.78f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = NewMaterial(Tex("heal_spark"), GravedadMorada);

            // The light sits on the aura object itself, so it goes when the aura is replaced or
            // expires.
            Light light = PRIRONOR.Core.Vfx.LucesMagicas.Registrar(go.AddComponent<Light>());
            light.color = GravedadMorada;
            light.range = 2.5f;
            light.intensity = 0.9f;

            ps.Play();
            // The object outlives the duration by 0.3 s; its material is destroyed on the same
            // timer because the object does not own it.
            UnityEngine.Object.Destroy(go, duration + 0.3f);
            UnityEngine.Object.Destroy(r.sharedMaterial, duration + 0.3f);
        }

        /// <summary>
        /// Estallido de partículas moradas en el punto de impacto, con su brillo.
        /// </summary>
        public static void GravityPoint(Vector3 point, float radius, int count = 48)
        {
            if (!MTMagiaPlugin.EfectosPropios.Value) return;

            GameObject go = new GameObject("MT_GravedadImpacto");
            go.transform.position = point;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.65f, 1.25f);
            // Speed scales with the impact radius, so a larger blast throws particles further.
            main.startSpeed = new ParticleSystem.MinMaxCurve(radius * 0.35f, radius * 1.1f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(GravedadMorada, new Color(0.45f, 0.2f, 1f, 1f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            // The count is clamped to 1..120 before the short cast, so 0 becomes 1 and 500 becomes
            // 120.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Clamp(count, 1, 120)) });

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // The particles spawn from a small core sphere, 15% of the radius, and spread outwards
            // by speed.
            shape.radius = radius * 0.15f;

            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.45f;
            noise.frequency = 1.1f;

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = NewMaterial(Tex("heal_spark"), GravedadMorada);

            ps.Play();
            UnityEngine.Object.Destroy(go, 2f);
            UnityEngine.Object.Destroy(r.sharedMaterial, 2f);

            // Each impact also gets the glow ring and light at the same point.
            GravedadBrillo(point, radius);
        }

        public static void GravedadBrillo(Vector3 point, float radius)
        {
            if (!MTMagiaPlugin.EfectosPropios.Value) return;

            GameObject ring = new GameObject("MT_GravedadBrillo");
            ring.transform.position = point;

            Light lt = PRIRONOR.Core.Vfx.LucesMagicas.Registrar(ring.AddComponent<Light>());
            lt.color = GravedadMorada;
            // The light range scales with the radius but never drops below 3. For example, radius
            // 1 gives 3 and radius 5 gives 8.
            lt.range = Mathf.Max(3f, radius * 1.6f);
            lt.intensity = 2.2f;

            LineRenderer lr = ring.AddComponent<LineRenderer>();
            // Local space with 48 looping points. The positions are not set here; the ring's shape
            // is left to the GravedadAnillo component.
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.positionCount = 48;
            lr.widthMultiplier = 0.06f;
            // Uses the built-in white texture so the line shows the tint only.
            Material m = NewMaterial(Texture2D.whiteTexture, GravedadMorada);
            lr.sharedMaterial = m;

            // GravedadAnillo receives the radius, light and line before the 1.3 s destroy timers
            // are set.
            ring.AddComponent<GravedadAnillo>().Init(radius, lt, lr);

            UnityEngine.Object.Destroy(ring, 1.3f);
            UnityEngine.Object.Destroy(m, 1.3f);
        }

        /// <summary>Rayo fino del objetivo hacia el jugador durante la atracción.</summary>
        public static void GravityPull(Vector3 from, Vector3 to)
        {
            if (!MTMagiaPlugin.EfectosPropios.Value) return;

            GameObject go = new GameObject("MT_GravedadAtraccion");
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            // Twelve points along the beam, so the wobble below is sampled finely enough to look
            // curved.
            lr.positionCount = 12;
            lr.widthMultiplier = 0.13f;
            lr.startColor = lr.endColor = GravedadMorada;
            lr.sharedMaterial = NewMaterial(Tex("heal_streak"), GravedadMorada);
            for (int i = 0; i < lr.positionCount; i++)
            {
                // t runs from 0 at the start to 1 at the end, with i = 11 giving exactly 1.
                float t = i / (float)(lr.positionCount - 1);
                // The sine gives two full waves along the beam with an amplitude of 0.08 m. Its
                // phase comes from Time.time, so beams drawn on successive calls shift. The shape
                // is fixed once drawn and disappears after 0.45 s.
                float wobble = Mathf.Sin(t * Mathf.PI * 4f + Time.time * 7f) * 0.08f;
                lr.SetPosition(i, Vector3.Lerp(from, to, t) + Vector3.up * wobble);
            }
            UnityEngine.Object.Destroy(go, 0.45f);
            UnityEngine.Object.Destroy(lr.sharedMaterial, 0.45f);
        }

        /// <summary>
        /// Hojas girando alrededor de los pies de quien lleva el viento en los pies,
        /// pegadas al suelo y siguiendo al personaje.
        /// </summary>
        public static void WindFeet(Character target, float duration)
        {
            if (target == null) return;
            if (!MTMagiaPlugin.EfectosPropios.Value) return;

            // As with the gravity aura, an earlier foot effect is removed so repeated casts do not
            // stack.
            Transform old = target.transform.Find("MT_VientoPies");
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);

            GameObject go = new GameObject("MT_VientoPies");
            go.transform.SetParent(target.transform, false);
            // Un toque por encima del suelo para que no se clave en la superficie.
            go.transform.localPosition = Vector3.up * 0.12f;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.1f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 1f, 0.45f), new Color(0.9f, 0.85f, 0.35f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 14f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.45f;

            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // A constant orbital speed makes every leaf circle the same way around the feet while
            // rising slowly.
            vel.orbitalY = 2.5f;   // orbitan los pies y suben un poco
            vel.y = 0.35f;

            ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-8f, 8f);

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            // Leaves use the shared procedural texture with a white tint, so the per-particle
            // start colours show through.
            r.sharedMaterial = NewMaterial(LeafTex(), Color.white);

            ps.Play();
            UnityEngine.Object.Destroy(go, duration + 0.2f);
            UnityEngine.Object.Destroy(r.sharedMaterial, duration + 0.2f);
        }

        /// <summary>
        /// A single range ring shared across calls and kept alive between scenes. It is rebuilt
        /// only if the object has been destroyed.
        /// </summary>
        private static LineRenderer _ring;
        /// <summary>
        /// Time of the last Ring call, which RingWatcher reads to decide when to hide the ring.
        /// </summary>
        private static float _ringSeen;

        /// <summary>
        /// Must be called every frame, or at least within every 0.2 s, while the ring should show;
        /// otherwise RingWatcher hides it.
        /// </summary>
        public static void Ring(Vector3 center, float radius)
        {
            if (_ring == null)
            {
                GameObject go = new GameObject("MT_Alcance");
                // Not destroyed on scene load, so the cached reference stays valid.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _ring = go.AddComponent<LineRenderer>();
                _ring.loop = true;
                _ring.positionCount = 48;
                _ring.useWorldSpace = true;
                _ring.widthMultiplier = 0.08f;
                _ring.material = NewMaterial(Tex("heal_spark"), new Color(1f, 0.6f, 0.2f, 0.9f));
                _ring.startColor = _ring.endColor = new Color(1f, 0.6f, 0.2f, 0.9f);
                go.AddComponent<RingWatcher>();
            }
            _ring.enabled = true;
            _ringSeen = Time.time;

            // 48 points evenly spaced around the circle, so consecutive points are 7.5 degrees
            // apart.
            for (int i = 0; i < 48; i++)
            {
                float a = i / 48f * Mathf.PI * 2f;
                Vector3 p = center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                // Each point is dropped onto the ground. The ray starts 5 m above and runs 12 m,
                // so it finds surfaces from 5 m above to 7 m below the centre's height. A hit
                // lifts the point 0.1 m above the surface; a miss keeps the centre's height.
                if (Physics.Raycast(p + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 12f,
                    LayerMask.GetMask("terrain", "static_solid", "Default", "piece"), QueryTriggerInteraction.Ignore))
                    p.y = hit.point.y + 0.1f;
                _ring.SetPosition(i, p);
            }
        }

        public static void HideRing()
        {
            // Hides the ring at once without waiting for the watcher's 0.2 s timeout; the next
            // Ring call shows it again.
            if (_ring != null) _ring.enabled = false;
        }

        /// <summary>
        /// Lives on the ring's own GameObject, so it runs as long as the ring exists.
        /// </summary>
        private class RingWatcher : MonoBehaviour
        {
            void Update()
            {
                // Hides the ring once more than 0.2 s have passed since the last Ring call. For
                // example, a ring last drawn at time 10.0 is hidden on the first frame after 10.2.
                if (_ring != null && _ring.enabled && Time.time - _ringSeen > 0.2f)
                    _ring.enabled = false;
            }
        }
    }
}
