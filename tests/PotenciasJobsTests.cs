using System.Linq;
using PRIRONOR.Core.Duelos;
using PRIRONOR.Potencias;
using PRIRONOR.Potencias.Components;
using PRIRONOR.Potencias.Ranking;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Potencias fought as a player fights: swings of a real weapon (/attack) in real armour, no health set by hand.</summary>
    [Collection("Mundo")]
    public class PotenciasJobsTests
    {
        private readonly Mundo _mundo;
        public PotenciasJobsTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        /// <summary>
        /// Armarse equips these by prefab name and Desarmarse removes them by the same names.
        /// </summary>
        private static readonly string[] Equipo = { "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "MT_EspadaDiosDragon" };

        /// <summary>
        /// Finds the instance nearest the player, or null when there is none. FindObjectsOfType
        /// skips inactive objects.
        /// </summary>
        private static T Cercano<T>(string prefab) where T : Component
            => Object.FindObjectsOfType<T>().Where(c => Utils.GetPrefabName(c.gameObject) == prefab)
                .OrderBy(c => (c.transform.position - P.transform.position).sqrMagnitude).FirstOrDefault();

        // At the world's start, in carapace armour with the Dragon God's sword, fed.
        private void Armarse()
        {
            _mundo.Ejecutar("/goto 0 0", "/wait 1");
            foreach (string e in Equipo) _mundo.Ejecutar("/equip " + e);
            _mundo.Ejecutar("/give CookedMeat", "/use CookedMeat", "/wait 5");
        }

        private void Desarmarse(string prefab)
        {
            // This destroys every instance of the prefab, not only the nearest one.
            foreach (ZNetView v in Object.FindObjectsOfType<ZNetView>())
                if (Utils.GetPrefabName(v.gameObject) == prefab) ZNetScene.instance.Destroy(v.gameObject);
            _mundo.Ejecutar("/frames 1");
            // Runs a frame after the destroy, so the destroyed companions are already gone when
            // the party is pruned.
            PRIRONOR.Core.Npc.Companeros.LiberarAusentes(P);
            foreach (ItemDrop.ItemData it in P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && Equipo.Contains(i.m_dropPrefab.name)).ToList())
            {
                P.UnequipItem(it, false);
                P.GetInventory().RemoveItem(it);
            }
            P.Heal(P.GetMaxHealth(), false);
            _mundo.Ejecutar("/goto 0 0", "/wait 1");
        }

        // POT-05: the duel with Kalman is won by swinging the sword until he yields; then he follows.
        [Fact]
        public void POT05_DueloConKalmanGanadoAEspadazos()
        {
            // Rank 7 unclaimed, as in a world where nobody has beaten him yet (another test may have).
            string rango7 = PRIRONOR.Core.Registro.RegistroMundo.Leer("potencia_7");
            // Null is written as an empty value for rank 7. The earlier value is restored in the
            // finally block.
            Rango7(null);
            // The duel writes the player's data, and this copy is put back afterwards.
            var datos = new System.Collections.Generic.Dictionary<string, string>(P.m_customData);
            Armarse();
            _mundo.Ejecutar("/spawn MT_Kalman");
            Character kalman = Cercano<Character>("MT_Kalman");
            try
            {
                Mundo.Mira(kalman.gameObject);
                Assert.Contains("Duel with Aleksander Kalman! Stay inside the ring.", _mundo.Ejecutar("/interact"));
                string salida = "";
                // At most 60 swings 1.5 s apart, about 90 s. The loop stops as soon as the duel is
                // over.
                for (int i = 0; i < 60 && DuelArena.IsInActiveDuel(kalman); i++)
                    salida += _mundo.Ejecutar("/attack", "/wait 1.5");
                Assert.Contains("You defeated Aleksander Kalman in a duel.", salida);
                // The duel log is passed as the failure message so it shows when this fails.
                Assert.True(RankingPotencias.LeerClave(7, out string quien, out _), salida);
                Assert.Equal(P.GetPlayerName(), quien);

                // Walk up to him again once he has settled, and he follows.
                _mundo.Ejecutar("/wait 5");
                Vector3 k = kalman.transform.position;
                // This stands 0.8 m beside him. Interpolation uses the current culture, so a comma
                // separator is turned into a point.
                _mundo.Ejecutar($"/goto {k.x + 0.8f:0.0} {k.z:0.0}".Replace(',', '.'));
                Mundo.Mira(kalman.gameObject);
                salida = _mundo.Ejecutar("/interact");
                Assert.Contains("Aleksander Kalman follows you.", salida);
            }
            finally
            {
                Desarmarse("MT_Kalman");
                Rango7(rango7);
                P.m_customData.Clear();
                foreach (var kv in datos) P.m_customData[kv.Key] = kv.Value;
            }
        }

        // POT-03: in god mode (devcommands, god) the player swings at Orsted until she has gone through her three phases:
        // her techniques, dodges and counters, the Dragon Gate on entering phase 2 swallowing an arrow, her potions.
        [Fact]
        public void POT03_OrstedPeleadaEnModoDiosPasaPorSusFases()
        {
            // Read first so devcommands is toggled back only if this test turned it on.
            bool trucos = Terminal.m_cheat;
            var datos = new System.Collections.Generic.Dictionary<string, string>(P.m_customData);
            // The swings train swords and bows; their levels come back after (a companion's strength follows them).
            var metodo = typeof(Skills).GetMethod("GetSkill", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // GetSkill is not public, so it is reached by reflection. The Skill objects themselves
            // are held, so the finally block writes back into the player's own skills.
            var habilidades = new[] { Skills.SkillType.Swords, Skills.SkillType.Bows }
                .Select(h => (Skills.Skill)metodo.Invoke(P.GetSkills(), new object[] { h }))
                .Select(h => (h, h.m_level, h.m_accumulator)).ToList();
            Armarse();
            // Name hashes of the effects already on the player; any effect not in this list is
            // removed afterwards.
            var efectos = P.GetSEMan().GetStatusEffects().Select(e => e.NameHash()).ToList();
            float hora = EnvMan.instance.GetDayFraction();   // the fight takes minutes of the day: the clock comes back
            if (!trucos) _mundo.Ejecutar("devcommands");
            Assert.Contains("God mode:True", _mundo.Ejecutar("god"));
            PotenciaBrain.Depurar = true;   // her choices, with their reasons, to the console
            float vidaJugador = P.GetHealth();
            _mundo.Ejecutar("/spawn MT_Orsted");
            PotenciaBrain orsted = Cercano<PotenciaBrain>("MT_Orsted");
            Character cuerpo = orsted.GetComponent<Character>();
            PRIRONOR.Core.Npc.MochilaNpc mochila = orsted.GetComponent<PRIRONOR.Core.Npc.MochilaNpc>();
            int pociones = mochila.Pociones;
            int golpes = 0;
            // Counts only damage dealt by Orsted's own body.
            System.Action<float, Character> recibido = (d, quien) => { if (quien == cuerpo) golpes++; };
            P.m_onDamaged += recibido;
            try
            {
                string salida = "";
                // Up to 200 swings to push her out of phase 1.
                for (int i = 0; i < 200 && orsted.CurrentPhase == PotenciaBrain.CombatPhase.Phase1_Unarmed; i++)
                    salida += Golpear(orsted);
                Assert.Equal(PotenciaBrain.CombatPhase.Phase2_DragonGate, orsted.CurrentPhase);
                Assert.Contains("Dragon Gate! Ranged attacks are swallowed.", salida);

                // An arrow while the Gate stands: swallowed, her health unchanged. Shot from afar, she opens it again.
                _mundo.Ejecutar("/give ArrowWood 10", "/equip Bow");
                // A point 10 m further away from her, on the line from her through the player.
                Vector3 lejos = P.transform.position + (P.transform.position - orsted.transform.position).normalized * 10f;
                if (!orsted.Puerta.IsActive) _mundo.Ejecutar($"/goto {lejos.x:0.0} {lejos.z:0.0}".Replace(',', '.'));
                string flecha = "";
                // Polls every 0.4 s and shoots only while the Gate stands, until an attack is
                // reported.
                for (int i = 0; i < 60 && !flecha.Contains("Attacked"); i++)
                    flecha = orsted.Puerta.IsActive ? _mundo.Ejecutar("/attack") : _mundo.Ejecutar("/wait 0.4");
                // The \1 back-reference requires the health after the hit to equal the health
                // before, so the arrow did nothing.
                Assert.Matches(@"Attacked MT_Orsted: health ([0-9.]+) -> \1\.", flecha);

                _mundo.Ejecutar("/equip MT_EspadaDiosDragon");
                for (int i = 0; i < 250 && orsted.CurrentPhase != PotenciaBrain.CombatPhase.Phase3_GodSword; i++)
                    salida += Golpear(orsted);
                // Four more seconds let the phase-3 log lines reach the output.
                salida += _mundo.Ejecutar("/wait 4");
                Assert.Equal(PotenciaBrain.CombatPhase.Phase3_GodSword, orsted.CurrentPhase);
                Assert.False(cuerpo.IsDead());

                // These lines come from the debug log that Depurar switches on.
                foreach (string s in new[] { "[F1] Golpe del Dragón", "Esquiva", "Contraataque", "[F2] Fase 2", "Puerta del Dragón", "[F3] Fase 3", "Espada del Dios Dragón" })
                    Assert.Contains(s, salida);
                // She drinks her potions, and her health rises between two blows.
                Assert.True(mochila.Pociones < pociones, pociones + " -> " + mochila.Pociones);
                var tramos = System.Text.RegularExpressions.Regex.Matches(salida, @"Attacked MT_Orsted: health ([0-9.]+) -> ([0-9.]+)\.")
                    .Select(m => (antes: float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                                  despues: float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture))).ToList();
                // At least one hit starts above where the previous one ended, meaning she healed
                // in between. For example, 800→760 followed by 790→750 passes, since 790 > 760.
                Assert.Contains(Enumerable.Range(1, tramos.Count - 1), i => tramos[i].antes > tramos[i - 1].despues);
                // Her blows land on the player; in god mode they take nothing.
                Assert.True(golpes > 0);
                Assert.True(P.GetHealth() >= vidaJugador, vidaJugador + " -> " + P.GetHealth());
            }
            finally
            {
                P.m_onDamaged -= recibido;
                // What her blows left on the player (torn, the moon's cleft...) goes with her.
                foreach (StatusEffect e in P.GetSEMan().GetStatusEffects().Where(e => !efectos.Contains(e.NameHash())).ToList())
                    P.GetSEMan().RemoveStatusEffect(e, true);
                PotenciaBrain.Depurar = false;
                Desarmarse("MT_Orsted");
                foreach (ItemDrop.ItemData it in P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && (i.m_dropPrefab.name == "Bow" || i.m_dropPrefab.name == "ArrowWood")).ToList())
                {
                    P.UnequipItem(it, false);
                    P.GetInventory().RemoveItem(it);
                }
                // God mode is toggled off only if it is still on.
                if (P.InGodMode()) _mundo.Ejecutar("god");
                // Three decimals of the day fraction are enough to put the clock back.
                _mundo.Ejecutar("/time " + hora.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                _mundo.Ejecutar("/wait 10");   // the uproar of the fight dies down
                if (!trucos && Terminal.m_cheat) _mundo.Ejecutar("devcommands");
                P.m_customData.Clear();
                foreach (var kv in datos) P.m_customData[kv.Key] = kv.Value;
                // Writes the saved level and progress back into the same Skill objects.
                foreach (var (h, nivel, acumulado) in habilidades) { h.m_level = nivel; h.m_accumulator = acumulado; }
            }
        }

        // A swing at her, walking up to her first if she stands out of reach (her dashes, her ranged phase).
        private string Golpear(Component orsted)
        {
            Vector3 ella = orsted.transform.position, yo = P.transform.position;
            string salida = "";
            // Beyond 2.5 m the player is moved to 1.5 m from her, on the side he already stands.
            if (Vector3.Distance(ella, yo) > 2.5f)
            {
                Vector3 junto = ella + (yo - ella).normalized * 1.5f;
                salida = _mundo.Ejecutar($"/goto {junto.x:0.0} {junto.z:0.0}".Replace(',', '.'));
            }
            // Swings are spaced 0.7 s apart.
            return salida + _mundo.Ejecutar("/attack", "/wait 0.7");
        }

        private static void Rango7(string valor)
        {
            // The world record's ZDO is private, so it is reached by reflection.
            var zdo = (ZDO)typeof(PRIRONOR.Core.Registro.RegistroMundo).GetMethod("Zdo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
            zdo.Set("mt_r_potencia_7", valor ?? "");
        }
    }
}
