using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MT.Tests
{
    /// <summary>The stand-in world, started once per test run the way host/ starts it, and one input line at a time
    /// with what the game printed meanwhile.</summary>
    public sealed class Mundo
    {
        /// <summary>
        /// Static, so the host is started once per process even if more than one Mundo is made.
        /// </summary>
        private static readonly object Cerrojo = new object();
        private static bool _listo;

        public Mundo()
        {
            lock (Cerrojo)
            {
                if (_listo) return;
                // The folder is named per process, e.g. mt-tests-1234, so runs side by side do not
                // share it.
                Environment.SetEnvironmentVariable("MT_BEPINEX", Path.Combine(Path.GetTempPath(), "mt-tests-" + Environment.ProcessId));
                // A run replays: the engine's random numbers start from a fixed seed.
                UnityEngine.Random.InitState(20261211);
                // Startup output is swallowed rather than mixed into test output.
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
                // Set only after startup succeeds; if Arrancar throws, the next Mundo tries again.
                _listo = true;
            }
        }

        /// <summary>Runs lines as the host does and returns what was printed.</summary>
        public string Ejecutar(params string[] lineas)
        {
            // Console.Out is process-wide, so each capture holds the lock to keep other lines out
            // of it.
            lock (Cerrojo)
                return Capturar(() => { foreach (string l in lineas) Anfitrion.Ejecutar(l); });
        }

        /// <summary>Runs a "/spawn PREFAB [distance]" or "/place PIECE" line and returns the live T of that prefab nearest
        /// where it was put: the object this line made.</summary>
        public T Poner<T>(string linea) where T : UnityEngine.Component
        {
            string salida = Ejecutar(linea);
            // The coordinates may be negative or decimal and are parsed with the invariant
            // culture.
            Match m = Regex.Match(salida, "(?:Spawned|Placed) (\\S+) at \\(([-0-9.]+), ([-0-9.]+), ([-0-9.]+)\\)");
            Assert.True(m.Success, linea + ": " + salida);
            return MasCerca<T>(m.Groups[1].Value, new UnityEngine.Vector3(Numero(m.Groups[2].Value), Numero(m.Groups[3].Value), Numero(m.Groups[4].Value)));
        }

        /// <summary>The live T of that prefab nearest the player: what a console command just put beside them.</summary>
        public static T Cercano<T>(string prefab) where T : UnityEngine.Component =>
            MasCerca<T>(prefab, Player.m_localPlayer.transform.position);

        private static T MasCerca<T>(string prefab, UnityEngine.Vector3 donde) where T : UnityEngine.Component
        {
            // Squared distance orders the same as distance without the square root.
            T c = UnityEngine.Object.FindObjectsByType<T>(UnityEngine.FindObjectsSortMode.None)
                .Where(x => x != null && Utils.GetPrefabName(x.gameObject) == prefab)
                .OrderBy(x => (x.transform.position - donde).sqrMagnitude).FirstOrDefault();
            Assert.True(c != null, "No " + prefab + " in the world.");
            return c;
        }

        private static float Numero(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Before /interact (or /use on a target): the player looks at that object, nothing else nearer.</summary>
        public static void Mira(UnityEngine.GameObject objetivo)
        {
            UnityEngine.GameObject mira = Player.m_localPlayer.GetHoverObject();
            UnityEngine.Transform t = mira != null ? mira.transform : null;
            while (t != null && t != objetivo.transform) t = t.parent;
            Assert.True(t != null,
                "The player looks at " + (mira != null ? mira.name : "nothing") + ", not " + objetivo.name + ".");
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

    /// <summary>
    /// Every class marked [Collection("Mundo")] shares one Mundo, and xUnit does not run tests in
    /// one collection in parallel.
    /// </summary>
    [CollectionDefinition("Mundo")]
    public sealed class ColeccionMundo : ICollectionFixture<Mundo> { }
}
