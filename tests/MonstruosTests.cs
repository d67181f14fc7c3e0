using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Core.Npc;
using PRIRONOR.Monstruos;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>
    /// Mini-boss and group-toughness rules. Every test that spawns goes to its own far spot and
    /// cleans up in finally.
    /// </summary>
    [Collection("Mundo")]
    public class MonstruosTests
    {
        private readonly Mundo _mundo;
        public MonstruosTests(Mundo mundo) { _mundo = mundo; }

        // Living creatures of that prefab within 80 m of the player.
        private static List<Character> Criaturas(string prefab) =>
            Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab
                && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) < 80f).ToList();

        // Of that item: lying within 5 m of there plus in the player's inventory (the player picks up what falls at their feet).
        private static int Botin(string prefab, Vector3 donde) =>
            ItemDrop.GetInstances().Where(i => i != null && Utils.GetPrefabName(i.gameObject) == prefab && Vector3.Distance(i.transform.position, donde) < 5f).Sum(i => i.m_itemData.m_stack)
            + Player.m_localPlayer.GetInventory().CountItems("$item_" + prefab.ToLowerInvariant());

        // Goes there, waits out the travel protection and closes any window that opened meanwhile (the journal opens by itself).
        private void IrA(float x, float z)
        {
            // Invariant culture keeps the decimal point as '.' in the console line whatever the
            // machine's locale.
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // Facing north: what spawns ahead faces away (a creature facing the player chases him at once).
            Player.m_localPlayer.transform.rotation = Quaternion.identity;
            // 3.5 s waits out the travel protection.
            _mundo.Ejecutar("/goto " + x.ToString(ci) + " " + z.ToString(ci), "/wait 3.5");
            if (PRIRONOR.Core.CapturaRaton.Activa) _mundo.Ejecutar("/key Escape");
        }

        // The player's power as the tests found it (mastery, reserve), to put back afterwards.
        private static string[] Poder()
        {
            Player p = Player.m_localPlayer;
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            return new[]
            {
                "mt_level mastery " + p.GetSkillLevel(PRIRONOR.Core.MTSkills.Dominio).ToString(ci),
                "mt_level reserve " + p.GetSkillLevel(PRIRONOR.Core.MTSkills.Reserva).ToString(ci),
            };
        }

        // Cheats on (the console's devcommands toggles them).
        private void Trucos()
        {
            if (!Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
        }

        private void Limpiar(params string[] prefabs)
        {
            // ToList because creatures are destroyed during the loop. The player is never
            // destroyed.
            foreach (Character c in Character.GetAllCharacters().ToList())
                if (c != null && !(c is Player) && prefabs.Contains(Utils.GetPrefabName(c.gameObject)))
                    ZNetScene.instance.Destroy(c.gameObject);
            // Two frames let the destroys go through.
            _mundo.Ejecutar("/frames 2");
            // Windows that opened meanwhile (a new journal entry opens it) are closed for the next test.
            if (PRIRONOR.Core.CapturaRaton.Activa) _mundo.Ejecutar("/key Escape");
        }

        [Fact]
        public void MON01_MiniJefeLejosDelJugador_CreceSueltaMasYDejaRelevoMasFuerte()
        {
            Trucos();
            string[] poder = Poder();
            // Power 0 gives rank 1, since RangoPorNivel puts anything below 35 at rank 1.
            _mundo.Ejecutar("mt_level mastery 0", "mt_level reserve 0");
            IrA(3000f, 0f);
            try
            {
                // Chance 1 makes the spawn a mini-boss and ReplacementChance 1 forces its relief.
                // Pack false keeps it alone, which is why Single works below.
                string salida = _mundo.Ejecutar("mt_cfg set Chance 1", "mt_cfg set ReplacementChance 1", "mt_cfg set Pack false", "/spawn Greydwarf_Shaman 50");
                Assert.Contains("[Center]", salida);
                Assert.Contains("Elite Greydwarf_Shaman", salida);

                Character c = Criaturas("Greydwarf_Shaman").Single();
                MiniJefe jefe = MiniJefe.De(c);
                Assert.Equal(1, jefe.Rango);
                // One star gives level 2. Speed 10 × 1.15 = 11.5; health 60 × 6 = 360.
                Assert.Equal(2, c.GetLevel());
                Assert.Equal(1.4f, c.transform.localScale.x, 3);
                Assert.Equal(10f * 1.15f, c.m_speed, 3);
                Assert.Equal(60f * 6f, c.GetMaxHealth(), 1);

                // Beside it: its name in the rank's colour on screen.
                Vector3 pos = c.transform.position;
                // One metre south of it, facing north, so it is right ahead.
                IrA(pos.x, pos.z - 1f);
                Assert.Contains("UI Text EnemyHud/Name [#6FB8FF]: Elite Greydwarf_Shaman", _mundo.Ejecutar("/screen"));

                // Killed with the club: a plain shaman drops one eye; its star doubles that and its rank doubles it again.
                // Then one rank higher comes 45–60 m off.
                c.SetHealth(1f);
                pos = c.transform.position;
                // Counted before the kill because the player may already carry eyes.
                int antes = Botin("GreydwarfEye", pos);
                salida = _mundo.Ejecutar("/equip Club", "/attack");
                Assert.Contains("it died", salida);
                // 1 eye × 2 for the star × 2 for the rank = 4.
                Assert.Equal(4, Botin("GreydwarfEye", pos) - antes);
                Assert.Contains("Champion Greydwarf_Shaman", salida);
                // The dead one is out of the list (Criaturas skips the dead), so the only one left
                // is the relief.
                Character otro = Criaturas("Greydwarf_Shaman").Single();
                Assert.Equal(2, MiniJefe.De(otro).Rango);
                Assert.Equal(1, MiniJefe.De(otro).Generacion);
                // It came 45–60 m off and has been running at the player for a few frames since.
                Assert.InRange(Vector3.Distance(otro.transform.position, Player.m_localPlayer.transform.position), 30f, 61f);
            }
            finally
            {
                // Run in finally so a failed assertion still resets the settings and the player's
                // power.
                _mundo.Ejecutar("mt_cfg reset Chance", "mt_cfg reset ReplacementChance", "mt_cfg reset Pack");
                _mundo.Ejecutar(poder);
                Limpiar("Greydwarf_Shaman");
            }
        }

        [Fact]
        public void MON01_ElPoderDelJugadorSubeElRango_ConManadaYGolpeConTope()
        {
            Trucos();
            string[] poder = Poder();
            _mundo.Ejecutar("mt_level reserve 0");
            IrA(-3000f, 0f);
            try
            {
                // Mastery 80 is at least 70, so the boss is rank 3.
                string salida = _mundo.Ejecutar("mt_cfg set Chance 1", "mt_level mastery 80", "/spawn Greydwarf_Elite 50");
                Assert.Contains("Lord Greydwarf_Elite", salida);
                // Only the boss has a MiniJefe; its pack are plain elites.
                Character c = Criaturas("Greydwarf_Elite").Single(x => MiniJefe.De(x) != null);
                Assert.Equal(3, MiniJefe.De(c).Rango);
                Assert.Equal(3, c.GetLevel());
                Assert.Equal(2f, c.transform.localScale.x, 3);
                // 150 hp × 10 × (1 + 0.3 × power/100), shared out over its three stars (the power it was made with: 80 or more).
                float poderJefe = MiniJefe.De(c).NivelJugador;
                Assert.True(poderJefe >= 80f);
                // With power 80: 150 × 10 × (1 + 0.24) = 1860.
                Assert.Equal(150f * 3f * 10f * (1f + 0.3f * poderJefe / 100f) / 3f, c.GetMaxHealth(), 1);
                List<Character> manada = Criaturas("Greydwarf_Elite").Where(x => x != c).ToList();
                Assert.Equal(MiniJefeRules.TamanoManada(3, 0), manada.Count);
                // The pack is removed so its blows do not muddle the health checks below.
                foreach (Character m in manada) ZNetScene.instance.Destroy(m.gameObject);

                // Its blows: ×2.5 over its stars' ×2, never more than 35 % of the player's health unless the blow already was.
                Vector3 pos = c.transform.position;
                IrA(pos.x, pos.z - 1f);
                Player p = Player.m_localPlayer;
                p.SetHealth(p.GetMaxHealth());
                _mundo.Ejecutar("/hurt 4");
                // 4 comes out as 5: ×2.5 in place of the stars' ×2 is ×1.25.
                Assert.Equal(p.GetMaxHealth() - 5f, p.GetHealth(), 2);
                p.SetHealth(p.GetMaxHealth());
                float tope = 0.35f * p.GetMaxHealth();
                // tope/1.1 × 1.25 ≈ 1.14 × tope, over the cap, so exactly tope is taken. The value
                // is printed to three decimals, hence the one-digit tolerance.
                _mundo.Ejecutar("/hurt " + (tope / 1.1f).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                Assert.Equal(p.GetMaxHealth() - tope, p.GetHealth(), 1);
                p.SetHealth(p.GetMaxHealth());
            }
            finally
            {
                _mundo.Ejecutar("mt_cfg reset Chance");
                _mundo.Ejecutar(poder);
                Limpiar("Greydwarf_Elite");
            }
        }

        [Fact]
        public void MON02_ConCompanerosCercaLaCriaturaSalvajeRecibeMenos()
        {
            IrA(0f, 3000f);
            try
            {
                // Chance 0 keeps the shaman a plain creature. At 2 m it is within club reach.
                _mundo.Ejecutar("mt_cfg set Chance 0", "/spawn Greydwarf_Shaman 2", "/equip Club");
                Character salvaje = Criaturas("Greydwarf_Shaman").Single();
                float antes = salvaje.GetHealth();
                string salida = _mundo.Ejecutar("/attack");
                float solo = antes - salvaje.GetHealth();
                Assert.True(solo > 0f, salida);

                // A companion behind the player, 10 m from the creature: it takes 1 / (1 + 0.5) of the blow.
                _mundo.Ejecutar("/spawn Fenring_Cultist -8");
                Criaturas("Fenring_Cultist").Single().gameObject.AddComponent<CompaneroNpc>();
                antes = salvaje.GetHealth();
                _mundo.Ejecutar("/wait 1.5", "/attack");
                // (the club skill went up a little between the two blows)
                Assert.InRange((antes - salvaje.GetHealth()) / (solo / 1.5f), 0.98f, 1.03f);
            }
            finally
            {
                _mundo.Ejecutar("mt_cfg reset Chance");
                Limpiar("Greydwarf_Shaman", "Fenring_Cultist");
            }
        }

        [Theory]
        [InlineData(0f, 1)]
        [InlineData(34.9f, 1)]
        [InlineData(35f, 2)]
        [InlineData(69.9f, 2)]
        [InlineData(70f, 3)]
        [InlineData(250f, 3)]
        public void MiniJefeRules_RangoPorNivelDelJugador(float nivel, int rango)
        {
            // The bounds are inclusive: 35 is already rank 2 and 70 rank 3; nothing goes above 3.
            Assert.Equal(rango, MiniJefeRules.RangoPorNivel(nivel));
        }

        [Fact]
        public void MiniJefeRules_SoloLejosYSinOtroJefeCerca()
        {
            // 40 is the first value allowed; any nonzero second value forbids it.
            Assert.False(MiniJefeRules.PermitidoAqui(39.9f, 0));
            Assert.True(MiniJefeRules.PermitidoAqui(40f, 0));
            Assert.False(MiniJefeRules.PermitidoAqui(100f, 1));
            // Allowed only when all three flags are false.
            Assert.False(MiniJefeRules.PuedeSer(true, false, false));
            Assert.False(MiniJefeRules.PuedeSer(false, true, false));
            Assert.True(MiniJefeRules.PuedeSer(false, false, false));
        }

        [Fact]
        public void MiniJefeRules_ElTopeNuncaBajaDelGolpeBase()
        {
            // 20 base with 60 hit on 100 health is capped at 35. A base of 50 stays above the cap.
            // A 30 hit is under the 35 cap. With 0 health no cap applies.
            Assert.Equal(35f, MiniJefeRules.DanoConTope(20f, 60f, 100f));
            Assert.Equal(50f, MiniJefeRules.DanoConTope(50f, 75f, 100f));
            Assert.Equal(30f, MiniJefeRules.DanoConTope(20f, 30f, 100f));
            Assert.Equal(60f, MiniJefeRules.DanoConTope(20f, 60f, 0f));
        }

        [Fact]
        public void MiniJefeRules_RelevosHastaElMaximoYRangoTope()
        {
            // A roll of 0.1 under 0.4 gives a relief; 0.5 does not.
            Assert.True(MiniJefeRules.Relevo(0, 2, 0.1f, 0.4f));
            Assert.False(MiniJefeRules.Relevo(0, 2, 0.5f, 0.4f));
            Assert.False(MiniJefeRules.Relevo(2, 2, 0f, 1f));
            Assert.False(MiniJefeRules.Relevo(2, 5, 0f, 1f));
            // The relief's rank stays at 3 at most.
            Assert.Equal(3, MiniJefeRules.RangoRelevo(3));
            // Pack size never goes below 0 or above ManadaMax.
            Assert.Equal(0, MiniJefeRules.TamanoManada(1, -4));
            Assert.Equal(MiniJefeRules.ManadaMax, MiniJefeRules.TamanoManada(3, 4));
        }

        [Fact]
        public void MiniJefeRules_FuriaBajoCuarentaPorCiento()
        {
            // 39 of 100 is under 40 %; exactly 40 is not; 0 max health never counts.
            Assert.True(MiniJefeRules.Furia(39f, 100f));
            Assert.False(MiniJefeRules.Furia(40f, 100f));
            Assert.False(MiniJefeRules.Furia(0f, 0f));
            // 1.25 × 1.2 = 1.5.
            Assert.Equal(1.25f * 1.2f, MiniJefeRules.FactorAtaque(2, true), 4);
        }

        [Fact]
        public void AguanteGrupoRules_TopeDeCompanerosYValoresNegativos()
        {
            // Ten companions capped at 4: 1 / (1 + 0.5 × 4) = 1/3. A cap of 0, a negative share or
            // a negative count each give 1.
            Assert.Equal(1f / 3f, AguanteGrupoRules.Factor(10, 0.5f, 4), 4);
            Assert.Equal(1f, AguanteGrupoRules.Factor(3, 0.5f, 0), 4);
            Assert.Equal(1f, AguanteGrupoRules.Factor(3, -1f, 5), 4);
            Assert.Equal(1f, AguanteGrupoRules.Factor(-2, 0.5f, 5), 4);
        }
    }
}
