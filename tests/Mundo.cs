using System;
using System.IO;
using Xunit;

namespace MT.Tests
{
    /// <summary>The stand-in world, started once per test run the way host/ starts it, and one input line at a time
    /// with what the game printed meanwhile.</summary>
    public sealed class Mundo
    {
        private static readonly object Cerrojo = new object();
        private static bool _listo;

        public Mundo()
        {
            lock (Cerrojo)
            {
                if (_listo) return;
                Environment.SetEnvironmentVariable("MT_BEPINEX", Path.Combine(Path.GetTempPath(), "mt-tests-" + Environment.ProcessId));
                // A run replays: the engine's random numbers start from a fixed seed.
                UnityEngine.Random.InitState(20261211);
                Capturar(() =>
                {
                    Anfitrion.Arrancar();
                    // The world's random barbarian bands stay away (gremio_banda still calls one): a band reaching the player
                    // would end the fights other tests set up.
                    PRIRONOR.Gremio.Encuentros.ConfigEncuentros.BandasActivas.Value = false;
                    // Nor do the adventurer parties that attack the world's places near a player (gremio_encuentros grupo still sends one).
                    PRIRONOR.Gremio.Encuentros.ConfigEncuentros.Activos.Value = false;
                    // As a new player does: the path page opens once a few seconds after spawning, and is closed.
                    Anfitrion.Ejecutar("/wait 8");
                    if (PRIRONOR.Core.Diario.DiarioVentana.Abierto) Anfitrion.Ejecutar("/key Escape");
                });
                _listo = true;
            }
        }

        /// <summary>Runs lines as the host does and returns what was printed.</summary>
        public string Ejecutar(params string[] lineas)
        {
            lock (Cerrojo)
                return Capturar(() => { foreach (string l in lineas) Anfitrion.Ejecutar(l); });
        }

        private static string Capturar(Action accion)
        {
            TextWriter antes = System.Console.Out;
            var salida = new StringWriter();
            System.Console.SetOut(salida);
            try { accion(); }
            finally { System.Console.SetOut(antes); }
            return salida.ToString();
        }
    }

    [CollectionDefinition("Mundo")]
    public sealed class ColeccionMundo : ICollectionFixture<Mundo> { }
}
