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

            public MinMaxCurve rateOverDistance = 0f;
            public float angle = 25f;
            public int emitidas;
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
        }

        private readonly Datos m_datos = new Datos();
        private bool m_reproduciendo;
        private bool m_emitiendo;

        public ParticleSystem()
        {
            // playOnAwake: un sistema nuevo empieza a emitir, como en Unity.
            m_reproduciendo = m_datos.playOnAwake;
            m_emitiendo = m_datos.playOnAwake;
        }

        public bool isPlaying { get { return m_reproduciendo; } }
        public bool isEmitting { get { return m_emitiendo; } }

        public MainModule main { get { return new MainModule(m_datos); } }
        public EmissionModule emission { get { return new EmissionModule(m_datos); } }
        public ShapeModule shape { get { return new ShapeModule(m_datos); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(m_datos); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(m_datos); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(m_datos); } }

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

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Sistemas(withChildren))
            {
                ps.m_emitiendo = false;
                ps.m_reproduciendo = false;
            }
        }

        // Emitir a mano: se cuentan las partículas pedidas (no se simulan).
        public void Emit(int count)
        {
            if (count > 0) m_datos.emitidas += count;
        }

        public void Emit(EmitParams emitParams, int count)
        {
            Emit(count);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public bool applyShapeToPosition { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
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
            public float angle { get { return d.angle; } set { d.angle = value; } }
            public float radius { get { return d.radius; } set { d.radius = value; } }
            public Vector3 rotation { get { return d.rotation; } set { d.rotation = value; } }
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
