/*
 * Attaches trail effects to a projectile. Poner checks the two plugin settings, derives a size
 * factor from the charge, then builds the effect: three thin offset TrailRenderers for Aire, or
 * two additive trails plus a world-space ember particle system for Fuego. Each piece is a child
 * GameObject of the projectile, so it follows it and is destroyed with it. Materials are created
 * on first use, one per blend mode, cached in static fields and shared by every trail.
 */
using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Magia;

/// Estelas discretas para los proyectiles (se pueden desactivar en los ajustes).
public static class EstelaProyectil
{
    public enum Tipo
    {
        Aire,
        Fuego
    }

    /// <summary>
    /// Lazily filled cache: one alpha-blended and one additive material, built by Mat and then
    /// reused by every trail and ember renderer.
    /// </summary>
    private static Material? _matAditivo, _matSuave;

    private static Material Mat(bool aditivo)
    {
        Material? m = aditivo ? _matAditivo : _matSuave;
        if (m != null)
            return m;
        // Shader.Find returns null when a shader is not available, so the sprite shader is the
        // fallback for either blend mode.
        Shader sh = Shader.Find(aditivo ? "Legacy Shaders/Particles/Additive" : "Legacy Shaders/Particles/Alpha Blended")
                    ?? Shader.Find("Sprites/Default")!;
        // HideAndDontSave keeps the cached material out of the hierarchy and out of scene saving
        // and unloading, so it survives across projectiles.
        m = new Material(sh) { mainTexture = Texturas.Punto(), hideFlags = HideFlags.HideAndDontSave };
        if (aditivo)
            _matAditivo = m;
        else
            _matSuave = m;
        return m;
    }

    /// Aire: 3 cintas finísimas, repartidas cada 120°.
    /// Fuego: estela ancha + estela estrecha + rastro de brasas efímeras.
    public static void Poner(GameObject proyectil, Tipo tipo, float carga)
    {
        if (!MTMagiaPlugin.EfectosPropios.Value || !MTMagiaPlugin.EstelasProyectiles.Value || proyectil == null)
            return;
        // Size factor k is the square root of the charge, clamped to 1..2.5; charges of 1 or less
        // (including zero or negative) give 1, charge 4 gives 2, charge 9 gives 3 and is clamped
        // to 2.5.
        float k = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(1f, carga)), 1f, 2.5f);
        if (tipo == Tipo.Aire)
        {
            for (int i = 0; i < 3; i++)
            {
                // Angles 0°, 120° and 240° place the three ribbons evenly on a circle in the
                // projectile's local XY plane.
                float ang = i * 120f * Mathf.Deg2Rad;
                // Radius grows with charge: k = 2 puts each ribbon 0.36 units from the centre.
                Vector3 desplazado = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f) * 0.18f * k;
                Linea(proyectil, desplazado, 0.06f * k, 0.25f * k,
                    new Color(1f, 1f, 1f, 0.55f), new Color(0.85f, 0.92f, 1f, 0f), false);
            }
        }
        else
        {
            // Wide outer trail; the narrower, brighter inner trail below is drawn over it with the
            // same additive material.
            Linea(proyectil, Vector3.zero, 0.45f * k, 0.35f * k,
                new Color(1f, 0.55f, 0.15f, 0.9f), new Color(0.6f, 0.08f, 0f, 0f), true);
            Linea(proyectil, Vector3.zero, 0.18f * k, 0.15f * k,
                new Color(1f, 0.9f, 0.5f, 1f), new Color(1f, 0.5f, 0.1f, 0f), true);
            Brasas(proyectil, k);
        }
    }

    private static void Linea(GameObject padre, Vector3 desplazado, float ancho, float tiempo,
        Color ini, Color fin, bool aditivo)
    {
        GameObject go = new GameObject("MT_Estela");
        // worldPositionStays false makes the offset set next a local position relative to the
        // projectile.
        go.transform.SetParent(padre.transform, false);
        go.transform.localPosition = desplazado;
        TrailRenderer tr = go.AddComponent<TrailRenderer>();
        tr.time = tiempo;
        tr.minVertexDistance = 0.1f;
        // Width runs from full at the head to zero at the tail; widthMultiplier sets the full
        // width.
        tr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
        tr.widthMultiplier = ancho;
        Gradient g = new Gradient();
        // Gradient keeps colour and alpha keys separately, so the alpha keys are taken from the
        // two colours' alpha.
        g.SetKeys(
            new[] { new GradientColorKey(ini, 0f), new GradientColorKey(fin, 1f) },
            new[] { new GradientAlphaKey(ini.a, 0f), new GradientAlphaKey(fin.a, 1f) });
        tr.colorGradient = g;
        tr.sharedMaterial = Mat(aditivo);
        tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        tr.receiveShadows = false;
    }

    private static void Brasas(GameObject padre, float k)
    {
        GameObject go = new GameObject("MT_EstelaBrasas");
        go.transform.SetParent(padre.transform, false);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // A ParticleSystem added at runtime can start playing straight away; stopping and clearing
        // it here means it only emits after Play at the end, once configured.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule m = ps.main;
        m.loop = true;
        m.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.7f);
        m.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1.2f);
        m.startSize = new ParticleSystem.MinMaxCurve(0.04f * k, 0.1f * k);
        m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.75f, 0.3f), new Color(1f, 0.4f, 0.1f));
        m.gravityModifier = 0.3f;
        // World simulation leaves emitted embers behind in the world instead of dragging them
        // along with the projectile.
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        m.maxParticles = 120;
        ParticleSystem.EmissionModule em = ps.emission;
        em.rateOverTime = 0f;
        // Emission is by distance only: 4·k embers per unit travelled, so a projectile that stops
        // moving emits none.
        em.rateOverDistance = 4f * k;
        ParticleSystem.ShapeModule sh = ps.shape;
        sh.shapeType = ParticleSystemShapeType.Sphere;
        sh.radius = 0.15f * k;
        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        col.color = g;
        // The renderer is added together with the ParticleSystem, so it is fetched here rather
        // than added.
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = Mat(true);
        ps.Play();
    }
}
