using UnityEngine;

// Electric effect built in code: electric arcs (2x2 texture sheet of bolts) in the
// character's local space + short sparks scattered around the body of the target.
namespace PRIRONOR.Magia;

public class MTElectricVFX : MonoBehaviour
{
    [Header("Texturas")]
    public Texture2D boltsTexture;   // 2x2 grid of arcs
    public Texture2D sparkTexture;

    private Character _target;
    private float     _age;

    /// <summary>
    /// The 0.5 s margin past duration outlasts the longest particle life here (0.35 s), so sparks
    /// emitted at the very end can finish. With loop on, the effect still ends at that point. If no
    /// Character is found above it, the effect lasts only 0.1 s.
    /// </summary>
    private void Update()
    {
        _age += Time.deltaTime;
        // Destroyed once the effect has run out, the target died, the effect lost its
        // parent, or no target was found shortly after spawning.
        if(_age > duration + 0.5f ||
           (_target != null && _target.IsDead()) ||
           (transform.parent == null) ||
           (_target == null && _age > 0.1f))
            Destroy(gameObject);
    }

    private void Start()
    {
        // GetComponentInParent also searches this object itself. A null result makes Update
        // destroy the effect once 0.1 s have passed.
        _target = GetComponentInParent<Character>();
        CreateBolts();
        CreateSparks();
    }

    // Systems placed as children, in local space → the arcs follow the character's turns.
    private ParticleSystem MakeSystem(string name, Texture2D tex, out ParticleSystemRenderer renderer)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        // A newly added system plays by default, and main.duration cannot be changed while it is
        // playing. So it is stopped and cleared first, and each Create method calls Play at the
        // end.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.duration = duration;
        main.loop = loop;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.startColor = color;
        renderer = go.GetComponent<ParticleSystemRenderer>();
        var mat = Vfx.NewMaterial(tex, null);
        renderer.material = mat;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        return ps;
    }

    private void CreateBolts()
    {
        // Billboards picking a random arc from the 2x2 texture sheet, spread along the body.
        var ps = MakeSystem("Bolts", boltsTexture, out var _);
        var main = ps.main;
        main.startLifetime  = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
        main.startSpeed     = 0f;
        main.startSize      = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
        main.startRotation  = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.maxParticles   = 20;
        var emission = ps.emission;
        emission.rateOverTime = 28f;
        var shape = ps.shape;
        shape.shapeType    = ParticleSystemShapeType.ConeVolume;
        // With angle 0 the cone is a cylinder, and radiusThickness 0 emits only from its outer
        // surface. With the defaults that is a shell of radius 0.45 and height 1.8.
        shape.angle        = 0f;
        shape.radius       = radius;
        shape.radiusThickness = 0f;
        shape.length       = height;
        shape.rotation     = new Vector3(-90f, 0f, 0f); // cone upwards, along +Y of the parent
        var tex = ps.textureSheetAnimation;
        tex.enabled        = true;
        tex.numTilesX      = 2;
        tex.numTilesY      = 2;
        // 3.99 instead of 4 keeps the frame index below the tile count, so it always lands on one
        // of tiles 0 to 3.
        tex.startFrame     = new ParticleSystem.MinMaxCurve(0f, 3.99f); // random of the 4 arcs
        // A constant 0 here keeps each bolt on its starting arc for its whole life.
        tex.frameOverTime  = new ParticleSystem.MinMaxCurve(0f);
        tex.cycleCount     = 1;
        ps.Play();
    }

    private void CreateSparks()
    {
        // Sparks in a lighter tint of the effect colour, scattered in a box around the body.
        var ps = MakeSystem("Sparks", sparkTexture, out var _);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
        main.startSpeed    = new ParticleSystem.MinMaxCurve(0.8f, 2f);
        main.startSize     = new ParticleSystem.MinMaxCurve(0.03f, 0.06f);
        // This overrides the start colour set in MakeSystem.
        main.startColor    = Color.Lerp(color, Color.white, 0.6f);
        main.maxParticles  = 40;
        var emission = ps.emission;
        emission.rateOverTime = 35f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        // The box is 0.9 of the height tall and centred at half height. With height 1.8 it spans y
        // 0.09 to 1.71, leaving a margin at the feet and head.
        shape.scale     = new Vector3(radius * 2f, height * 0.9f, radius * 2f);
        shape.position  = new Vector3(0f, height * 0.5f, 0f);
        ps.Play();
    }

    [Header("Aspecto")]
    public Color color   = new(0.35f, 0.75f, 1f, 1f); // Electric blue
    public float radius  = 0.45f;
    public float height  = 1.8f;
    public float duration = 2f;
    public bool  loop    = true;
}
