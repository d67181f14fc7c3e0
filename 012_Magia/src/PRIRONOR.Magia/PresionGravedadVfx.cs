/*
 * Plays the gravity-pressure visual at a point. Two particle systems emit from 32 random ground
 * spots within the radius, drifting inward and down. After 0.35 seconds a third system sends 32
 * puffs outward in an even ring. All of it is skipped when EfectosPropios is off. The setting is
 * checked again in the delayed step, so turning it off in between cancels the ring.
 */
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// Efecto de la presión de gravedad: polvo y fragmentos que caen hacia el centro y, poco después, una onda de
    /// polvo que se abre en anillo.
    /// </summary>
    internal static class PresionGravedadVfx
    {
        /// <summary>
        /// Sets both the number of falling spots and the number of ring directions. The stone
        /// system's Max equals it, one stone per spot.
        /// </summary>
        private const int Fragmentos = 32;

        internal static void Lanzar(Vector3 centro, float radio)
        {
            if (!MTMagiaPlugin.EfectosPropios.Value)
            {
                return;
            }
            // Dust gets two particles per spot, 64 in all, within its cap of 80. Speed and spawn
            // radius are zero, so motion comes from the velocity given at each emission.
            var polvo = Particulas.Spawn(centro, new Particulas.Config
            {
                ColorA = new Color(0.46f, 0.41f, 0.35f, 0.32f),
                ColorB = new Color(0.64f, 0.58f, 0.48f, 0.2f),
                LifeMin = 0.6f, LifeMax = 0.9f,
                SpeedMin = 0f, SpeedMax = 0f,
                SizeMin = 0.18f, SizeMax = 0.4f,
                Radius = 0f,
                Additive = false,
                Grow = 1.4f,
                Max = 80,
            }, null);
            var piedras = Particulas.Spawn(centro, new Particulas.Config
            {
                ColorA = new Color(0.3f, 0.28f, 0.25f),
                ColorB = new Color(0.49f, 0.45f, 0.39f),
                LifeMin = 0.55f, LifeMax = 0.75f,
                SpeedMin = 0f, SpeedMax = 0f,
                SizeMin = 0.05f, SizeMax = 0.11f,
                Radius = 0f,
                Additive = false,
                Gravity = 0.7f,
                Max = Fragmentos,
            }, null);
            for (int i = 0; i < Fragmentos; i++)
            {
                // Spots are spread uniformly over a horizontal disc of the given radius around
                // centro.
                var circulo = Random.insideUnitCircle * radio;
                var suelo = centro + new Vector3(circulo.x, 0f, circulo.y);
                // Without a ZoneSystem, the spot keeps centro's height.
                if (ZoneSystem.instance != null)
                {
                    suelo.y = ZoneSystem.instance.GetGroundHeight(suelo);
                }
                // Horizontal vector to the centre, as long as the spot's distance, so farther
                // spots drift in faster. A spot 4 m out moves 2.2 m/s inward while falling at 1.2
                // to 2.1 m/s.
                var haciaCentro = Vector3.ProjectOnPlane(centro - suelo, Vector3.up);
                var emision = new ParticleSystem.EmitParams
                {
                    position = suelo + Vector3.up * Random.Range(0.5f, 1.4f),
                    velocity = haciaCentro * 0.55f + Vector3.down * Random.Range(1.2f, 2.1f),
                };
                polvo.Emit(emision, 2);
                piedras.Emit(emision, 1);
            }
            SpellRunner.After(0.35f, () =>
            {
                if (!MTMagiaPlugin.EfectosPropios.Value)
                {
                    return;
                }
                var onda = Particulas.Spawn(centro, new Particulas.Config
                {
                    ColorA = new Color(0.51f, 0.45f, 0.37f, 0.28f),
                    ColorB = new Color(0.66f, 0.59f, 0.48f, 0.15f),
                    LifeMin = 0.5f, LifeMax = 0.8f,
                    SpeedMin = 0f, SpeedMax = 0f,
                    SizeMin = 0.3f, SizeMax = 0.65f,
                    Radius = 0f,
                    Additive = false,
                    Grow = 1.7f,
                    Max = 48,
                }, null);
                for (int k = 0; k < Fragmentos; k++)
                {
                    // Evenly spaced angles: with 32 fragments, each step is 2π/32, about 11.25
                    // degrees.
                    float angulo = k * Mathf.PI * 2f / Fragmentos;
                    var dir = new Vector3(Mathf.Cos(angulo), 0f, Mathf.Sin(angulo));
                    // Each puff starts 0.5 m out and 0.12 m up, and moves outward at 1.1 times the
                    // radius per second, for example 5.5 m/s for radius 5.
                    onda.Emit(new ParticleSystem.EmitParams
                    {
                        position = centro + dir * 0.5f + Vector3.up * 0.12f,
                        velocity = dir * radio * 1.1f,
                    }, 1);
                }
            });
        }
    }
}
