using PRIRONOR.Gremio.Quests;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Gremio (issue 18): the Guild's status and ranking reports from the console.</summary>
    [Collection("Mundo")]
    public class GremioTests
    {
        private readonly Mundo _mundo;
        public GremioTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        [Fact]
        public void GRE01_EstadoMuestraRangoPuntosYContratos()
        {
            string salida = _mundo.Ejecutar("gremio_status");
            Assert.Contains("=== ESTADO DEL GREMIO ===", salida);
            Assert.Contains("Rango: " + EnlaceGremioCore.Rango(P) + " | Puntos: " + GuildQuestManager.GetPlayerPoints(P), salida);
            Assert.Contains("Sin contratos", salida);
        }

        [Fact]
        public void GRE02_ClasificacionConLosAventurerosYElJugadorAlIngresar()
        {
            string fuera = _mundo.Ejecutar("gremio_ranking");
            Assert.Contains("ADVENTURERS' GUILD RANKING", fuera);
            Assert.Contains("Name", fuera);
            Assert.Contains("10  ", fuera);
            Assert.Contains("Speak to a Guild guard to join", fuera);
            Assert.DoesNotContain(P.GetPlayerName() + " *", fuera);

            bool eraMiembro = Afiliacion.Miembro(P);
            try
            {
                Afiliacion.Ingresar(P);
                string dentro = _mundo.Ejecutar("gremio_ranking");
                Assert.Contains(P.GetPlayerName() + " *", dentro);
                Assert.Contains("Your place: #", dentro);
            }
            finally
            {
                if (!eraMiembro) P.m_customData.Remove("mt_gremio_miembro");
            }
        }
    }
}
