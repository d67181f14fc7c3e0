/*
 * Runs after Projectile.Setup and decorates arrows and bolts fired by the local player while Manto
 * is active and the TajosManto setting is on. It adds a trail, a world-space spark emitter and a
 * registered point light to the projectile, with the emitter and light as its children. Their
 * size, duration and emission scale by k = 1 + 0.08 × the Touki level.
 */
using HarmonyLib;
using PRIRONOR.Core.Touki;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Espada
{
    // Flechas con el manto activo: estela, chispas y una luz cálida.
    [HarmonyPatch(typeof(Projectile), "Setup")]
    public static class FlechaTokiPatch
    {
        static readonly Color Brillo = new Color(1f, 0.92f, 0.6f);
        static readonly Color Naranja = new Color(1f, 0.5f, 0.08f);

        static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            // Projectiles from other characters, from other weapons, or with no item are left
            // alone.
            if (p == null || owner != p || !Manto.Active || !MTEspadaPlugin.TajosManto.Value
                || item is null) return;
            // Arco o ballesta.
            if (item.m_shared.m_skillType != Skills.SkillType.Bows && item.m_shared.m_skillType != Skills.SkillType.Crossbows) return;

            int lvl = ToukiRules.Level(p);
            // For example, level 5 gives k 1.4, a 0.49 s trail and a start width of 0.308.
            float k = 1f + 0.08f * lvl;

            // Estela que sigue a la flecha.
            var go = __instance.gameObject;
            var trail = go.AddComponent<TrailRenderer>();
            trail.time = 0.35f * k;
            trail.startWidth = 0.22f * k;
            trail.endWidth = 0f;
            trail.minVertexDistance = 0.05f;
            trail.numCapVertices = 3;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.sharedMaterial = PRIRONOR.Core.Vfx.MaterialesCompartidos.Particulas(
                true, PRIRONOR.Core.Vfx.Texturas.Punto());
            // El color varía a lo largo de la estela.
            var grad = new Gradient();
            // Colour goes from pale gold at the head to orange and then red. Alpha falls from 1 to
            // 0.8 and then to 0 at the tail.
            grad.SetKeys(
                new[] { new GradientColorKey(Brillo, 0f),
                        new GradientColorKey(Naranja, 0.35f),
                        new GradientColorKey(new Color(1f, 0.25f, 0f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(0.8f, 0.35f),
                        new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = grad;

            // Chispas que suelta la flecha según avanza.
            var emdObj = new GameObject("MT_ChispasFlecha");
            emdObj.transform.SetParent(go.transform, false);
            var em = emdObj.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before it is configured, so nothing is emitted
            // with default settings.
            em.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = em.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.14f * k);
            main.startColor = new ParticleSystem.MinMaxGradient(Brillo, Naranja);
            // World space leaves the sparks behind along the flight path instead of dragging them
            // with the arrow.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 200;
            var emis = em.emission;
            // Emission is per metre travelled only, about 6k sparks per metre, so a stopped arrow
            // emits none.
            emis.rateOverDistance = new ParticleSystem.MinMaxCurve(6f * k);
            emis.rateOverTime = 0f;
            var shape = em.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.05f;
            emdObj.GetComponent<ParticleSystemRenderer>().material = trail.material;
            em.Play();

            // Brillo cálido que acompaña a la punta.
            var light = PRIRONOR.Core.Vfx.LucesMagicas.Registrar(new GameObject("MT_LuzFlecha").AddComponent<Light>());
            light.transform.SetParent(go.transform, false);
            light.type = LightType.Point;
            light.color = Naranja;
            light.range = 2.5f + 0.2f * lvl;
            light.intensity = 2f;
        }
    }
}
