// Stand-in for Unity's ParticleSystem: the modules keep what is set on them; Play/Stop keep the state; nothing is simulated or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        // Lo que guardan los módulos (los módulos son vistas de este objeto, como en Unity).
        internal sealed class Datos
        {
            public bool loop = true;
            public float duration = 5f;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public int maxParticles = 1000;
            public bool playOnAwake = true;

            public bool emisionActiva = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] rafagas = new Burst[0];

            public bool formaActiva = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public Vector3 rotation = Vector3.zero;

            public bool colorActivo;
            public MinMaxGradient colorOverLifetime = Color.white;

            public bool tamanoActivo;
            public MinMaxCurve sizeOverLifetime = 1f;

            public bool velocidadActiva;
            public ParticleSystemSimulationSpace velocidadEspacio = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve velX = 0f, velY = 0f, velZ = 0f;

            // Magia (012): rotación inicial, tamaño por eje, forma, órbitas y los módulos de rotación, límite, ruido y hoja de textura.
            public MinMaxCurve startRotation = 0f;
            public bool startSize3D;
            public MinMaxCurve startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f;
            public MinMaxCurve rateOverDistance = 0f;
            public float angle = 25f, arc = 360f, radiusThickness = 1f, length = 5f;
            public Vector3 position = Vector3.zero, scale = Vector3.one;
            public MinMaxCurve orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f, radial = 0f;
            public bool rotacionActiva;
            public MinMaxCurve rotX = 0f, rotY = 0f, rotZ = 0f;
            public bool limiteActivo;
            public float drag;
            public MinMaxCurve limit = 1f;
            public bool ruidoActivo;
            public MinMaxCurve noiseStrength = 1f;
            public float noiseFrequency = 0.5f;
            public bool hojaActiva;
            public int numTilesX = 1, numTilesY = 1, cycleCount = 1;
            public MinMaxCurve startFrame = 0f, frameOverTime = 0f;
            public int emitidas;
        }

        private readonly Datos m_datos = new Datos();
        private bool m_reproduciendo;
        private bool m_emitiendo;

        public ParticleSystem()
        {
            // playOnAwake: un sistema nuevo empieza a emitir, como en Unity.
            m_reproduciendo = m_datos.playOnAwake;
            // Both flags are set once, in the constructor, from the default of true. Setting
            // main.playOnAwake to false afterwards does not stop the system in this stub, while
            // Unity only starts a system on awake when playOnAwake is set.
            m_emitiendo = m_datos.playOnAwake;
        }

        /// <summary>
        /// Only Play and Stop change this flag. Unlike Unity, a non-looping system never stops by
        /// itself after its duration, since nothing is simulated.
        /// </summary>
        public bool isPlaying { get { return m_reproduciendo; } }
        public bool isEmitting { get { return m_emitiendo; } }

        public MainModule main { get { return new MainModule(m_datos); } }
        public EmissionModule emission { get { return new EmissionModule(m_datos); } }
        public ShapeModule shape { get { return new ShapeModule(m_datos); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(m_datos); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(m_datos); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(m_datos); } }
        public RotationOverLifetimeModule rotationOverLifetime { get { return new RotationOverLifetimeModule(m_datos); } }
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get { return new LimitVelocityOverLifetimeModule(m_datos); } }
        public NoiseModule noise { get { return new NoiseModule(m_datos); } }
        public TextureSheetAnimationModule textureSheetAnimation { get { return new TextureSheetAnimationModule(m_datos); } }

        /// <summary>
        /// Emit only adds a non-negative count to Datos.emitidas, which Clear resets, and no
        /// particle is created; Unity spawns count particles. For example, Emit(3) then Emit(-2)
        /// leaves the count at 3.
        /// </summary>
        public void Emit(int count) { m_datos.emitidas += Math.Max(0, count); }

        /// <summary>
        /// emitParams is ignored in this stub. Unity uses whichever of its values are set
        /// (position, velocity, size, lifetime, color) in place of the system's own settings for
        /// the emitted particles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { m_datos.emitidas += Math.Max(0, count); }

        public void Clear() { Clear(true); }

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Sistemas(withChildren))
                ps.m_datos.emitidas = 0;
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly Datos d;
            internal RotationOverLifetimeModule(Datos datos) { d = datos; }

            public bool enabled { get { return d.rotacionActiva; } set { d.rotacionActiva = value; } }
            public MinMaxCurve x { get { return d.rotX; } set { d.rotX = value; } }
            public MinMaxCurve y { get { return d.rotY; } set { d.rotY = value; } }
            public MinMaxCurve z { get { return d.rotZ; } set { d.rotZ = value; } }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly Datos d;
            internal LimitVelocityOverLifetimeModule(Datos datos) { d = datos; }

            public bool enabled { get { return d.limiteActivo; } set { d.limiteActivo = value; } }
            public MinMaxCurve limit { get { return d.limit; } set { d.limit = value; } }
            public float drag { get { return d.drag; } set { d.drag = value; } }
        }

        public struct NoiseModule
        {
            private readonly Datos d;
            internal NoiseModule(Datos datos) { d = datos; }

            public bool enabled { get { return d.ruidoActivo; } set { d.ruidoActivo = value; } }
            public MinMaxCurve strength { get { return d.noiseStrength; } set { d.noiseStrength = value; } }
            public float frequency { get { return d.noiseFrequency; } set { d.noiseFrequency = value; } }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly Datos d;
            internal TextureSheetAnimationModule(Datos datos) { d = datos; }

            public bool enabled { get { return d.hojaActiva; } set { d.hojaActiva = value; } }
            public int numTilesX { get { return d.numTilesX; } set { d.numTilesX = value; } }
            public int numTilesY { get { return d.numTilesY; } set { d.numTilesY = value; } }
            public MinMaxCurve startFrame { get { return d.startFrame; } set { d.startFrame = value; } }
            public MinMaxCurve frameOverTime { get { return d.frameOverTime; } set { d.frameOverTime = value; } }
            public int cycleCount { get { return d.cycleCount; } set { d.cycleCount = value; } }
        }

        private IEnumerable<ParticleSystem> Sistemas(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        public void Play() { Play(true); }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Sistemas(withChildren))
            {
                ps.m_reproduciendo = true;
                ps.m_emitiendo = true;
            }
        }

        public void Stop() { Stop(true, ParticleSystemStopBehavior.StopEmitting); }

        public void Stop(bool withChildren) { Stop(withChildren, ParticleSystemStopBehavior.StopEmitting); }

        /// <summary>
        /// stopBehavior is ignored in this stub: both flags drop at once and the emitted count is
        /// kept. In Unity, StopEmitting leaves isPlaying true until the live particles die, and
        /// StopEmittingAndClear also removes them.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Sistemas(withChildren))
            {
                ps.m_emitiendo = false;
                ps.m_reproduciendo = false;
            }
        }

        public struct MainModule
        {
            private readonly Datos d;
            internal MainModule(Datos datos) { d = datos; }

            public bool loop { get { return d.loop; } set { d.loop = value; } }
            public float duration { get { return d.duration; } set { d.duration = value; } }
            public MinMaxCurve startLifetime { get { return d.startLifetime; } set { d.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return d.startSpeed; } set { d.startSpeed = value; } }
            public MinMaxCurve startSize { get { return d.startSize; } set { d.startSize = value; } }
            public MinMaxGradient startColor { get { return d.startColor; } set { d.startColor = value; } }
            public MinMaxCurve gravityModifier { get { return d.gravityModifier; } set { d.gravityModifier = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return d.simulationSpace; } set { d.simulationSpace = value; } }
            public int maxParticles { get { return d.maxParticles; } set { d.maxParticles = value; } }
            public bool playOnAwake { get { return d.playOnAwake; } set { d.playOnAwake = value; } }
            public MinMaxCurve startRotation { get { return d.startRotation; } set { d.startRotation = value; } }
            public bool startSize3D { get { return d.startSize3D; } set { d.startSize3D = value; } }
            public MinMaxCurve startSizeX { get { return d.startSizeX; } set { d.startSizeX = value; } }
            public MinMaxCurve startSizeY { get { return d.startSizeY; } set { d.startSizeY = value; } }
            public MinMaxCurve startSizeZ { get { return d.startSizeZ; } set { d.startSizeZ = value; } }
        }

        public struct EmissionModule
        {
            private readonly Datos d;
            internal EmissionModule(Datos datos) { d = datos; }

            public bool enabled { get { return d.emisionActiva; } set { d.emisionActiva = value; } }
            public MinMaxCurve rateOverTime { get { return d.rateOverTime; } set { d.rateOverTime = value; } }
            public MinMaxCurve rateOverDistance { get { return d.rateOverDistance; } set { d.rateOverDistance = value; } }

            public void SetBursts(Burst[] bursts)
            {
                d.rafagas = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
            }
        }

        public struct ShapeModule
        {
            private readonly Datos d;
            internal ShapeModule(Datos datos) { d = datos; }

            public bool enabled { get { return d.formaActiva; } set { d.formaActiva = value; } }
            public ParticleSystemShapeType shapeType { get { return d.shapeType; } set { d.shapeType = value; } }
            public float radius { get { return d.radius; } set { d.radius = value; } }
            public Vector3 rotation { get { return d.rotation; } set { d.rotation = value; } }
            public float angle { get { return d.angle; } set { d.angle = value; } }
            public float arc { get { return d.arc; } set { d.arc = value; } }
            public float radiusThickness { get { return d.radiusThickness; } set { d.radiusThickness = value; } }
            public float length { get { return d.length; } set { d.length = value; } }
            public Vector3 position { get { return d.position; } set { d.position = value; } }
            public Vector3 scale { get { return d.scale; } set { d.scale = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Datos d;
            internal ColorOverLifetimeModule(Datos datos) { d = datos; }

            public bool enabled { get { return d.colorActivo; } set { d.colorActivo = value; } }
            public MinMaxGradient color { get { return d.colorOverLifetime; } set { d.colorOverLifetime = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly Datos d;
            internal SizeOverLifetimeModule(Datos datos) { d = datos; }

            public bool enabled { get { return d.tamanoActivo; } set { d.tamanoActivo = value; } }
            public MinMaxCurve size { get { return d.sizeOverLifetime; } set { d.sizeOverLifetime = value; } }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly Datos d;
            internal VelocityOverLifetimeModule(Datos datos) { d = datos; }

            public bool enabled { get { return d.velocidadActiva; } set { d.velocidadActiva = value; } }
            public ParticleSystemSimulationSpace space { get { return d.velocidadEspacio; } set { d.velocidadEspacio = value; } }
            public MinMaxCurve x { get { return d.velX; } set { d.velX = value; } }
            public MinMaxCurve y { get { return d.velY; } set { d.velY = value; } }
            public MinMaxCurve z { get { return d.velZ; } set { d.velZ = value; } }
            public MinMaxCurve orbitalX { get { return d.orbitalX; } set { d.orbitalX = value; } }
            public MinMaxCurve orbitalY { get { return d.orbitalY; } set { d.orbitalY = value; } }
            public MinMaxCurve orbitalZ { get { return d.orbitalZ; } set { d.orbitalZ = value; } }
            public MinMaxCurve radial { get { return d.radial; } set { d.radial = value; } }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get { return constantMax; } set { constantMax = value; } }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public AnimationCurve curve { get; set; }
            public float curveMultiplier { get; set; }

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = 0f;
                constantMax = constant;
                curve = null;
                curveMultiplier = 0f;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curve = null;
                curveMultiplier = 0f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constantMin = 0f;
                constantMax = 0f;
                this.curve = curve;
                curveMultiplier = multiplier;
            }

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get { return colorMax; } set { colorMax = value; } }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = Color.black;
                colorMax = color;
                gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                colorMin = Color.black;
                colorMax = Color.black;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
        }

        [Serializable]
        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }

            public Burst(float _time, short _count)
            {
                time = _time;
                count = _count;
            }
        }
    }
}
