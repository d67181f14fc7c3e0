using Xunit;

namespace MT.Tests
{
    /// <summary>The HUD's hover text under the crosshair.</summary>
    [Collection("Mundo")]
    public class HudHoverTests
    {
        private readonly Mundo _mundo;
        public HudHoverTests(Mundo mundo) { _mundo = mundo; }

        // Looking at Haldor shows his hover text, the game's words ($KEY_Use, $raven_interact) in English and MT Comercio's line.
        [Fact]
        public void MirarAHaldorMuestraSuTextoBajoLaMira()
        {
            Trader t = _mundo.Poner<Trader>("/spawn Haldor 0.5");
            // The trader is destroyed in finally even when the assert fails, so later tests
            // sharing the Mundo collection don't find him still standing there.
            try
            {
                Mundo.Mira(t.gameObject);
                string pantalla = _mundo.Ejecutar("/frames 2", "/screen");
                Assert.Contains("UI Text crosshair/HoverText: Haldor / [E] Talk / [L.Shift + E] Trade (haggle)", pantalla);
            }
            finally { ZNetScene.instance.Destroy(t.gameObject); _mundo.Ejecutar("/frames 2"); }
        }
    }
}
