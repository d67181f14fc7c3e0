/*
 * Builds water and wind spell visuals from particle emitters spawned through Particulas.Spawn,
 * plus a flash from FuegoVfx. Diluvio and Lavar add the shared rain or splash helpers on top of
 * their own emitter, while Ventisca stacks three emitters of its own. Most colors come from the
 * two water tints below, with each layer setting its own alpha.
 */
using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>Efectos de agua y viento: diluvio, ventisca y vaho de lavado sobre el mago.</summary>
    public static class AguaVfx
    {
        /// <summary>
        /// These are the base and pale water tints. Emitters reuse only their RGB and give each
        /// layer its own alpha.
        /// </summary>
        private static readonly Color Agua = new Color(0.45f, 0.7f, 1f);
        private static readonly Color AguaClara = new Color(0.8f, 0.92f, 1f);

        /// <summary>Diluvio: destello, chorro de agua y aguacero sobre el punto.</summary>
        public static void Diluvio(Vector3 pos)
        {
            // The flash is placed one unit above the point, while the jet below starts at the
            // point itself.
            FuegoVfx.Destello(pos + Vector3.up, 14f, 2.5f, 0.6f, Agua);
            // Upward hemisphere jet: at Rate 250 for Duration 1 it emits about 250 particles, well
            // under Max 3000. Low gravity 0.4 lets them rise at speed 12 to 20.
            Particulas.Spawn(pos, new Particulas.Config
            {
                ColorA = new Color(Agua.r, Agua.g, Agua.b, 0.9f),
                ColorB = new Color(AguaClara.r, AguaClara.g, AguaClara.b, 0.8f),
                LifeMin = 0.8f, LifeMax = 1.3f,
                SpeedMin = 12f, SpeedMax = 20f,
                SizeMin = 0.1f, SizeMax = 0.25f,
                Gravity = 0.4f, Radius = 0.6f, Hemisphere = true,
                Rate = 250f, Duration = 1f, FadeIn = 0.05f, Grow = 0.6f, Max = 3000
            });
            // Rain over radius 10 for 4 seconds at 700 per second gives about 2800 drops, under
            // the helper's cap of 4000.
            Chaparron(pos, 10f, 4f, 700f);
            // A burst of 70 splash particles at ground level over radius 3.
            Salpicadura(pos, 3f, 70);
        }

        /// <summary>Ventisca: destello, remolino de viento, nubes de nieve alrededor y nevada
        /// sobre la zona.</summary>
        public static void Ventisca(Vector3 pos)
        {
            // A smaller, shorter flash than Diluvio's (12 and 2 against 14 and 2.5), using the
            // pale tint.
            FuegoVfx.Destello(pos + Vector3.up, 12f, 2f, 0.6f, AguaClara);
            // Remolino de viento alrededor.
            Particulas.Spawn(pos, new Particulas.Config
            {
                ColorA = new Color(1f, 1f, 1f, 0.9f), ColorB = new Color(0.75f, 0.88f, 1f, 0.7f),
                LifeMin = 1.2f, LifeMax = 2f,
                SpeedMin = 3f, SpeedMax = 8f,
                SizeMin = 0.06f, SizeMax = 0.16f,
                Gravity = -0.1f,
                Radius = 3f, Hemisphere = true,
                Rate = 300f, Duration = 2.5f, FadeIn = 0.1f, Max = 3000
            });
            // Nubes de nieve densas alrededor del mago.
            Particulas.Spawn(pos, new Particulas.Config
            {
                ColorA = new Color(0.9f, 0.95f, 1f, 0.4f), ColorB = new Color(0.8f, 0.88f, 1f, 0.25f),
                LifeMin = 1.5f, LifeMax = 2.5f,
                SpeedMin = 1f, SpeedMax = 3f,
                SizeMin = 1.2f, SizeMax = 2.4f,
                Radius = 2f, Hemisphere = true, Burst = 25, Additive = false,
                FadeIn = 0.15f, Grow = 2.5f
            });
            // Nevada cayendo sobre la zona.
            Particulas.Spawn(pos + Vector3.up * 8f, new Particulas.Config
            {
                ColorA = Color.white, ColorB = new Color(0.8f, 0.9f, 1f, 0.8f),
                LifeMin = 2.5f, LifeMax = 3.5f,
                SpeedMin = 0f, SpeedMax = 0.5f,
                SizeMin = 0.06f, SizeMax = 0.14f,
                Gravity = 0.25f,
                Radius = 10f, Rate = 400f, Duration = 4f, FadeIn = 0.1f, Max = 3000
            });
        }

        /// <summary>Lavado: vaho azulado que cae sobre el mago.</summary>
        public static void Lavar(Player p)
        {
            // The position is read once, and the emitters get only this vector, not the player
            // transform.
            Vector3 pos = p.transform.position;
            // The mist starts 2.6 above the feet and is pulled down by gravity 2. At 300 per
            // second for 0.5 seconds it emits about 150 particles.
            Particulas.Spawn(pos + Vector3.up * 2.6f, new Particulas.Config
            {
                ColorA = new Color(Agua.r, Agua.g, Agua.b, 0.9f),
                ColorB = new Color(AguaClara.r, AguaClara.g, AguaClara.b, 0.8f),
                LifeMin = 0.45f, LifeMax = 0.7f,
                SpeedMin = 0.5f, SpeedMax = 1.5f,
                SizeMin = 0.08f, SizeMax = 0.2f,
                Gravity = 2f, Radius = 0.45f,
                Rate = 300f, Duration = 0.5f, FadeIn = 0.05f, Max = 1000
            });
            // A small burst of 50 at the feet, radius 0.6.
            Salpicadura(pos, 0.6f, 50);
        }

        // Chaparrón continuo sobre el punto.
        private static void Chaparron(Vector3 pos, float radio, float segundos, float porSegundo)
        {
            // The emitter sits 10 above the target and falls with gravity 2.2. The caller's rate
            // and duration set the number of drops.
            Particulas.Spawn(pos + Vector3.up * 10f, new Particulas.Config
            {
                ColorA = new Color(Agua.r, Agua.g, Agua.b, 0.75f),
                ColorB = new Color(AguaClara.r, AguaClara.g, AguaClara.b, 0.6f),
                LifeMin = 0.8f, LifeMax = 1.1f,
                SpeedMin = 0f, SpeedMax = 1f,
                SizeMin = 0.06f, SizeMax = 0.14f,
                Gravity = 2.2f, Radius = radio,
                Rate = porSegundo, Duration = segundos, FadeIn = 0.05f, Max = 4000
            });
        }

        // Salpicadura al chocar.
        internal static void Salpicadura(Vector3 pos, float radio, int cantidad)
        {
            // Raised 0.1 above the point. Burst emits all cantidad particles at once with no Rate.
            // It is internal, unlike Chaparron, so it can be called from elsewhere in the
            // assembly.
            Particulas.Spawn(pos + Vector3.up * 0.1f, new Particulas.Config
            {
                ColorA = new Color(AguaClara.r, AguaClara.g, AguaClara.b, 0.9f),
                ColorB = new Color(Agua.r, Agua.g, Agua.b, 0.7f),
                LifeMin = 0.4f, LifeMax = 0.8f,
                SpeedMin = 2f, SpeedMax = 4.5f,
                SizeMin = 0.06f, SizeMax = 0.16f,
                Gravity = 1.5f, Radius = radio, Hemisphere = true,
                Burst = cantidad, FadeIn = 0.02f, Max = 1000
            });
        }
    }
}
