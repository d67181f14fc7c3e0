using Xunit;

namespace MT.Tests
{
    [Collection("Mundo")]
    public class CoreComandosTests
    {
        private readonly Mundo _mundo;
        public CoreComandosTests(Mundo mundo) { _mundo = mundo; }

        [Fact]
        public void MtStatusInformaDelJugadorAparecido()
        {
            string salida = _mundo.Ejecutar("mt_status");
            Player p = Player.m_localPlayer;
            Assert.NotNull(p);
            Assert.Contains($"Health: {p.GetHealth():0}/{p.GetMaxHealth():0}", salida);
            Assert.Contains($"Mana: {p.GetEitr():0}/{p.GetMaxEitr():0}", salida);
            Assert.Contains("Magic talent: ", salida);
        }
    }
}
