using UnityEngine;

// VFX for the healing magic, built entirely in code: either green crosses rising from the
// ground with a light column, or a ground glow with stars and streaks; sparks in both styles.
// Systems assigned as children of the effect → they go wherever the effect goes.
namespace PRIRONOR.Magia;

public class MTHealVFX : MonoBehaviour
{
    [Header("Aspecto")]
    public Color color   = new(0.35f, 1f, 0.45f, 1f); // soft green
    public float radius  = 0.6f;
    public float height  = 2.2f;
    public float duration = 1.5f;

    public enum Style
    {
        Cruces,   // column + crosses + sparks
        Destellos // ground glow + stars + streaks + sparks
    }
    public Style style;

    [Header("Texturas (Textures/Heal)")]
    public Texture2D crossTexture;
    public Texture2D sparkTexture;
    public Texture2D columnTexture;
    public Texture2D star4Texture;
    public Texture2D streakTexture;
    public Texture2D groundGlowTexture;
    public bool  loop;

    private void Start()
    {
        // Only Cruces gets the column and crosses, and any other style value gets the Destellos
        // set. Sparks are added in both cases.
        if (style == Style.Cruces) { CreateColumn(); CreateCrosses(); }
        else { CreateGroundGlow(); CreateStars(); CreateStreaks(); }
        CreateSparks();
    }

    private Material MakeMaterial(Texture2D tex)
    {
        var mat = Vfx.NewMaterial(null, null);
        mat.mainTexture = tex;
        return mat;
    }

    // Systems as children of the effect; particles are simulated in world space.
    private ParticleSystem MakeSystem(string name, Texture2D tex, out ParticleSystemRenderer renderer)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        // Stopped and cleared first, since a new system plays by default and its duration cannot
        // be set while it is playing.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.duration = duration;
        main.loop = loop;
        // The systems follow the effect, but particles already emitted stay where they spawned if
        // the effect moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startColor = color;
        renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.material = MakeMaterial(tex);
        return ps;
    }

    // Per-lifetime transparence (fade-in → fade-out) through the color gradient.
    private static ParticleSystem.MinMaxGradient FadeInOut(Color c)
    {
        // Alpha is 0 at birth, full from 20% to 60% of life, and 0 at death. The gradient
        // multiplies the start colour, so an input alpha of 0.5 peaks at half the start alpha.
        var g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
                  new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        return new ParticleSystem.MinMaxGradient(g);
    }

    // 1) Light column covering the whole body.
    private void CreateColumn()
    {
        var ps = MakeSystem("Column", columnTexture, out var renderer);
        var main = ps.main;
        // Lifetime equals duration, so with loop on each cycle's burst replaces the previous pair
        // just as it dies.
        main.startLifetime = duration;
        main.startSpeed    = 0f;
        main.startSize3D   = true;
        main.startSizeX    = radius * 2.2f;
        main.startSizeY    = height;
        main.startSizeZ    = 1f;
        main.maxParticles  = 3;
        var emission = ps.emission;
        emission.rateOverTime = 0f;
        // With the rate at 0, this burst of 2 at the start of each cycle is the only emission.
        // maxParticles 3 leaves room for it.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)2) });
        var shape = ps.shape;
        // With the shape disabled, every particle spawns at the system origin.
        shape.enabled = false;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        col.color   = FadeInOut(new Color(color.r, color.g, color.b, 0.5f));
        renderer.renderMode = ParticleSystemRenderMode.VerticalBillboard; // stays upright
        renderer.pivot = new Vector3(0f, 0.5f, 0f);             // grows up from the feet
        ps.Play();
    }

    // 2) Crosses rising from the ground over the body (flat cross-shaped billboards).
    private void CreateCrosses()
    {
        var ps = MakeSystem("Crosses", crossTexture, out var renderer);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.3f);
        main.startSpeed    = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
        main.startSize     = new ParticleSystem.MinMaxCurve(0.12f, 0.28f);
        main.maxParticles  = 40;
        var emission = ps.emission;
        // Without loop, the three bursts give 15 crosses within 0.5 s. Burst times here and in the
        // other systems must stay below duration, because a non-looping system fires bursts only
        // within its single cycle.
        emission.rateOverTime = loop ? 8f : 0f;
        if (!loop)
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)6), new ParticleSystem.Burst(0.25f, (short)5), new ParticleSystem.Burst(0.5f, (short)4) });
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius    = radius;
        shape.rotation  = new Vector3(-90f, 0f, 0f); // circle flat on the XZ plane
        shape.position  = new Vector3(0f, 0.3f, 0f);
        // The circle shape sends the start speed outward in the XZ plane (0.6 to 1.2). This adds a
        // 0.4 to 0.9 rise in world space, so it stays vertical whatever the effect's rotation.
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space   = ParticleSystemSimulationSpace.World; // upwards
        vel.y       = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
        var col = ps.colorOverLifetime;
        col.enabled = true;
        col.color   = FadeInOut(color);
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        ps.Play();
    }

    // 1) Soft blob of light on the ground: flat circular glow beneath the feet.
    private void CreateGroundGlow()
    {
        var ps = MakeSystem("GroundGlow", groundGlowTexture, out var renderer);
        var main = ps.main;
        main.startLifetime = duration;
        main.startSpeed    = 0f;
        // 3.5 times the radius gives a glow 2.1 wide with the default radius of 0.6, wider than
        // the body.
        main.startSize     = radius * 3.5f;
        main.maxParticles  = 1;
        var emission = ps.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1) });
        var shape = ps.shape;
        shape.enabled = false;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        col.color   = FadeInOut(new Color(color.r, color.g, color.b, 0.6f));
        renderer.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        // Placed 0.05 above the effect origin, so the flat quad sits just over the floor.
        ps.transform.localPosition = new Vector3(0f, 0.05f, 0f);
        ps.Play();
    }

    // 2) 4-pointed stars that appear and fade over the whole height of the body.
    private void CreateStars()
    {
        var ps = MakeSystem("Stars", star4Texture, out var renderer);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
        main.startSpeed    = new ParticleSystem.MinMaxCurve(0.05f, 0.3f);  // slow: they mostly stay in place
        main.startSize     = new ParticleSystem.MinMaxCurve(0.1f, 0.25f);
        // The burst total of 24 (10+8+6) fits within this cap of 50.
        main.maxParticles  = 50;
        var emission = ps.emission;
        emission.rateOverTime = loop ? 14f : 0f;
        if (!loop)
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)10), new ParticleSystem.Burst(0.2f, (short)8), new ParticleSystem.Burst(0.45f, (short)6) });
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        // The box is 0.8 of the height tall and centred at 0.45 of it. With height 2.2 it spans y
        // 0.11 to 1.87.
        shape.scale     = new Vector3(radius * 2f, height * 0.8f, radius * 2f);
        shape.position  = new Vector3(0f, height * 0.45f, 0f);
        // Twinkle: each star grows, dips, grows again and vanishes.
        var size = ps.sizeOverLifetime;
        size.enabled = true;
        var curve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.2f, 1f), new Keyframe(0.4f, 0.4f), new Keyframe(0.6f, 1f), new Keyframe(1f, 0f));
        // Multiplier 1 leaves the curve as the fraction of start size.
        size.size = new ParticleSystem.MinMaxCurve(1f, curve);
        var col = ps.colorOverLifetime;
        col.enabled = true;
        col.color   = FadeInOut(color); // fade-in → fade-out of each star
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        ps.Play();
    }

    // 3) Streaks shooting upwards as pulses of light through the target.
    private void CreateStreaks()
    {
        var ps = MakeSystem("Streaks", streakTexture, out var renderer);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
        main.startSpeed    = new ParticleSystem.MinMaxCurve(2f, 4f);
        main.startSize     = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
        main.maxParticles  = 30;
        var emission = ps.emission;
        emission.rateOverTime = loop ? 6f : 0f;
        if (!loop)
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)8), new ParticleSystem.Burst(0.3f, (short)5) });
        var shape = ps.shape;
        // The hemisphere is turned upward, with radius 0.3 by default, placed at 0.4 of the height
        // (0.88 with the defaults).
        shape.shapeType = ParticleSystemShapeType.Hemisphere;
        shape.radius    = radius * 0.5f;
        shape.position  = new Vector3(0f, height * 0.4f, 0f);
        shape.rotation  = new Vector3(-90f, 0f, 0f); // upwards
        var col = ps.colorOverLifetime;
        col.enabled = true;
        col.color   = FadeInOut(Color.Lerp(color, Color.white, 0.4f));
        renderer.renderMode = ParticleSystemRenderMode.Stretch; // long and thin along the velocity
        // The stretched length grows with speed. At 2 to 4 units/s, velocityScale 0.12 adds 0.24
        // to 0.48 to the length given by lengthScale times size.
        renderer.velocityScale = 0.12f;
        renderer.lengthScale   = 2f;
        ps.Play();
    }

    // 3) Little sparks drifting around the entire body.
    private void CreateSparks()
    {
        var ps = MakeSystem("Sparks", sparkTexture, out var renderer);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
        main.startSpeed    = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
        main.startSize     = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
        main.startColor    = Color.Lerp(color, Color.white, 0.7f); // whitish sparks, the other systems carry the color
        main.maxParticles  = 60;
        var emission = ps.emission;
        emission.rateOverTime = loop ? 15f : 0f;
        if (!loop)
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)20), new ParticleSystem.Burst(0.4f, (short)12) });
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        // This gives 0.78 with the default radius, wider than the crosses' circle, set at height
        // 0.8.
        shape.radius    = radius * 1.3f;
        shape.rotation  = new Vector3(-90f, 0f, 0f);
        shape.position  = new Vector3(0f, 0.8f, 0f);
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space   = ParticleSystemSimulationSpace.World;
        vel.y       = new ParticleSystem.MinMaxCurve(0.2f, 0.7f); // they drift upwards around the body
        var col = ps.colorOverLifetime;
        col.enabled = true;
        col.color   = FadeInOut(Color.white);      // fade-in → fade-out, keeping the start color
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        ps.Play();
    }
}
