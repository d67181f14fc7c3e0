using System.Linq;
using PRIRONOR.Comercio;
using PRIRONOR.Comercio.Mercado;
using PRIRONOR.Core.Registro;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Comercio (issue 7) jobs reached through the pieces of the other parts now in the build.</summary>
    [Collection("Mundo")]
    public class ComercioJobsTests
    {
        private readonly Mundo _mundo;
        public ComercioJobsTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        private static int Cuenta(string prefab) => P.GetInventory().CountItems(prefab);

        private static void Vaciar(string prefab) => P.GetInventory().RemoveItem(prefab, Cuenta(prefab));

        // COM-04: trophies sold to Haldor push their world index under the cheap mark, and that makes the news.
        [Fact]
        public void VenderTrofeosHastaAbaratarlosDaUnaNoticia()
        {
            Vaciar("Coins");
            Vaciar("TrophyHatchling");
            _mundo.Ejecutar("/give TrophyHatchling 2", "/spawn Haldor 0.5", "/frames 2");
            Trader t = Object.FindObjectsByType<Trader>(FindObjectsSortMode.None).Last();
            try
            {
                Assert.True(MercadoMundo.Indice("TrophyHatchling") >= 0.8f);
                if (_mundo.Ejecutar("/screen").Contains("Label: [J] or Esc closes the journal")) _mundo.Ejecutar("/key Escape");
                string pantalla = _mundo.Ejecutar("/hold LeftShift", "/interact", "/release LeftShift",
                    "/click Sell", "/click TrophyHatchling", "/click Sell#2", "/frames 2",
                    "/click TrophyHatchling", "/click Sell#2", "/frames 2", "/screen");
                Assert.Contains("Label: Sold TrophyHatchling x1", pantalla);
                Assert.Equal(0, Cuenta("TrophyHatchling"));
                Assert.True(MercadoMundo.Indice("TrophyHatchling") < 0.8f);
                Assert.Contains(Noticias.Lista(), n => n.Tipo == "barato" && n.A == "TrophyHatchling");
            }
            finally
            {
                if (VentanaComercio.Abierta) VentanaComercio.Cerrar();
                ZNetScene.instance.Destroy(t.gameObject);
                _mundo.Ejecutar("/frames 2");
                Vaciar("Coins");
                Vaciar("TrophyHatchling");
            }
        }
    }
}
