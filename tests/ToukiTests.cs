/*
 * Integration tests for tōki in the shared "Mundo" world: the mantle lit and put out with B, the
 * shout and third-eye arts, damage and tool use with tōki, damage absorption, death modes, the
 * crisis trial, and the F step with air jumps and dashes. Input goes through _mundo.Ejecutar as
 * keys, holds, waits and frame steps, and state is read from Manto, Esperas, the player's
 * customData and the screen dump. Despertado sets up the character and its saved level,
 * MantoEncendido and MantoApagado put the mantle in a known state, and Dispose turns it off after
 * each test. The PasoRules tests call the rules directly.
 */
using PRIRONOR.Core;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Touki;
using PRIRONOR.Paso;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>
    /// The shared collection keeps these tests from running in parallel with the other world tests,
    /// since they all drive the same local player.
    /// </summary>
    [Collection("Mundo")]
    public class ToukiTests : System.IDisposable
    {
        private readonly Mundo _mundo;
        public ToukiTests(Mundo mundo) { _mundo = mundo; }

        // Each test leaves the mantle off, as the others expect the player's eitr to be theirs.
        public void Dispose() { MantoApagado(); }

        private static Player P => Player.m_localPlayer;

        // An awakened character whose saved tōki level is `nivel` (the level lives on the character), with a full reserve.
        private void Despertado(int nivel)
        {
            // devcommands toggles cheats; if the reply contains "False" it is sent again, so
            // cheats end up on either way.
            if (_mundo.Ejecutar("devcommands").Contains("False")) _mundo.Ejecutar("devcommands");
            // Awakening and reserve, mastery and control at 100 come first; the level keys are
            // written afterwards.
            _mundo.Ejecutar("mt_awaken", "mt_level reserve 100", "mt_level mastery 100", "mt_level control 100");
            // Both the current and previous level keys get the same value, and the assert checks
            // that ToukiRules.Level reads it back, e.g. nivel 8 stores "8" in both.
            P.m_customData["MT.Core.Toki.Nivel"] = nivel.ToString();
            P.m_customData["MT.Core.Toki.NivelPrevio"] = nivel.ToString();
            Assert.Equal(nivel, ToukiRules.Level(P));
        }

        // The mantle lit with B (after any fatigue and with the eitr back).
        private string MantoEncendido()
        {
            // If the mantle is already lit, the method returns an empty string at once, with no
            // wait and no key press.
            if (Manto.Active) return "";
            string salida = _mundo.Ejecutar("/wait 40");
            if (PRIRONOR.Core.Diario.DiarioVentana.Abierto) _mundo.Ejecutar("/key Escape");   // the path page opens once after spawn and covers the bars
            // Three frames after B give the mantle time to light; the returned text covers the
            // whole sequence and serves as the failure message.
            salida += _mundo.Ejecutar("/key B", "/frames 3");
            Assert.True(Manto.Active, salida);
            return salida;
        }

        private void MantoApagado()
        {
            // Putting the mantle out takes holding B for 25 frames, with two frames after release
            // before the state is checked.
            if (Manto.Active) _mundo.Ejecutar("/hold B", "/frames 25", "/release B", "/frames 2");
            Assert.False(Manto.Active);
        }

        private static Character Cercano(string prefab)
        {
            // Picks the character nearest the player whose name starts with prefab, skipping the
            // player; if none is found, the NotNull fails.
            Character cerca = null;
            foreach (Character c in Character.GetAllCharacters())
                if (c != P && c.name.StartsWith(prefab) && (cerca == null
                    || Vector3.Distance(c.transform.position, P.transform.position) < Vector3.Distance(cerca.transform.position, P.transform.position)))
                    cerca = c;
            Assert.NotNull(cerca);
            // Max and current health go to 1000, so a test's hits leave it alive and the damage
            // can be measured.
            cerca.SetMaxHealth(1000f);
            cerca.SetHealth(1000f);
            return cerca;
        }

        private static Character Enemigo(float distancia)
        {
            // Spawns a Dverger distancia metres straight ahead of the player, without the /spawn
            // command, and gives it 1000 health.
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Dverger"),
                P.transform.position + P.transform.forward * distancia, Quaternion.identity);
            Character c = go.GetComponent<Character>();
            c.SetMaxHealth(1000f);
            c.SetHealth(1000f);
            return c;
        }

        [Fact]
        public void TOK01_B_EnciendeElMantoYMantenerloLoApaga()
        {
            Despertado(3);
            // Putting the mantle out first makes MantoEncendido really press B, so its output
            // includes the lighting message.
            MantoApagado();
            string salida = MantoEncendido();
            Assert.Contains("Toki Mantle  (−", salida);
            Assert.True(Manto.Charge > 0f);
            Assert.Contains("UI Text MT_ToukiBar/EitrText: ", _mundo.Ejecutar("/screen"));   // MT HUD draws the tōki bar
            float eitr = P.GetEitr();
            // The eitr is read before the mantle goes out, so the gain from the returned charge
            // can be compared.
            _mundo.Ejecutar("/hold B", "/frames 25", "/release B", "/frames 2");
            Assert.False(Manto.Active);
            Assert.True(P.GetEitr() > eitr);   // the bar's charge goes back to the eitr
        }

        [Fact]
        public void TOK02_GritoAgonicoSobrecogeAlEnemigoCercano()
        {
            Despertado(8);
            MantoEncendido();
            _mundo.Ejecutar("/wait 15");   // lighting the mantle took the eitr: the shout's mana comes back
            // Lighting again after the wait does nothing if the mantle is still lit.
            MantoEncendido();
            Character enemigo = Enemigo(3f);
            try
            {
                Assert.True(GritoAgonico.Instancia.Conoce(P));
                float carga = Manto.Charge, eitr = P.GetEitr();
                bool usado = GritoAgonico.Instancia.Usar(P);
                // On failure the message reports charge, eitr and remaining cooldown, so the
                // reason for a refusal can be traced.
                Assert.True(usado, $"carga {carga} eitr {eitr} espera {Esperas.Restante(P, GritoAgonico.Instancia)} " + _mundo.Ejecutar("/frames 1"));
                // Thirty frames let the shout reach the enemy 3 m ahead before its status effect
                // is checked.
                _mundo.Ejecutar("/frames 30");
                Assert.True(Manto.Charge < carga);
                Assert.True(P.GetEitr() < eitr);
                Assert.True(enemigo.GetSEMan().HaveStatusEffect(SE_Sobrecogido.Hash));
                // Using the shout also records it as learned in the player's customData.
                Assert.True(P.m_customData.ContainsKey("MT.Core.GritoAprendido"));
            }
            finally { ZNetScene.instance.Destroy(enemigo.gameObject); }
        }

        // TOK-03: the eye's opening takes its mana once; while open the mantle pays its tōki each second, and the eye
        // closes early when the mantle can no longer pay.
        [Fact]
        public void TOK03_TercerOjoCobraTokiCadaSegundoYSeCierraSinManto()
        {
            Despertado(10);
            MantoEncendido();
            Assert.True(ArteTercerOjo.Instancia.Conoce(P));
            // If the eye is still cooling down from an earlier test, the test waits out the
            // remaining time plus one second.
            if (Esperas.Restante(P, ArteTercerOjo.Instancia) > 0f) _mundo.Ejecutar("/wait " + (Esperas.Restante(P, ArteTercerOjo.Instancia) + 1f));
            float eitr = P.GetEitr();
            Assert.True(ArteTercerOjo.Instancia.Usar(P));
            Assert.True(P.GetEitr() < eitr);
            Assert.True(Esperas.Restante(P, ArteTercerOjo.Instancia) > 0f);
            Assert.True(TercerOjo.Abierto(P));

            // The expected tōki per second is the rule's base cost times the player's mantle
            // multiplier; at least that much must drain in 1.1 s.
            float porSegundo = TercerOjoRules.CosteToki * Manto.CostMultiplier(P);
            float carga = Manto.Charge;
            eitr = P.GetEitr();
            _mundo.Ejecutar("/wait 1.1");
            Assert.True(carga - Manto.Charge >= porSegundo, $"{carga} → {Manto.Charge}");
            Assert.True(P.GetEitr() >= eitr);   // the mana was paid once
            Assert.True(TercerOjo.Abierto(P));

            // The mantle is left with less than a second's tōki: the eye closes before its time is up.
            Manto.Spend(P, (Manto.Charge - porSegundo / 2f) / Manto.CostMultiplier(P), false);
            _mundo.Ejecutar("/wait 1.1");
            Assert.False(TercerOjo.Abierto(P));
            // The cooldown keeps running after the early close.
            Assert.True(Esperas.Restante(P, ArteTercerOjo.Instancia) > 0f);
        }

        [Fact]
        public void TOK04_AttackConTokiHaceMasDanoQueElArma()
        {
            Despertado(5);
            MantoApagado();
            // Two Dvergers are spawned; Cercano takes the nearer one.
            _mundo.Ejecutar("/give SwordIron", "/equip SwordIron", "/spawn Dverger 2");
            ItemDrop.ItemData espada = P.GetCurrentWeapon();
            Character enemigo = Cercano("Dverger");
            try
            {
                espada.m_shared.m_damages.m_slash = 20f;   // the stand-in's sword is blank: give it its cut
                float antes = enemigo.GetHealth();
                string salida = _mundo.Ejecutar("/attack");
                Assert.Contains("Attacked Dverger", salida);
                // With the mantle off, the hit must still take more than the sword's 20 slash, so
                // the extra comes from tōki and not from the mantle.
                Assert.True(antes - enemigo.GetHealth() > 20f, salida);
            }
            finally
            {
                ZNetScene.instance.Destroy(enemigo.gameObject);
                // The sword is unequipped and removed, so later tests start with the player's own
                // weapon.
                P.UnequipItem(espada, false);
                P.GetInventory().RemoveItem(espada);
            }
        }

        [Fact]
        public void TOK04_ElPicoNoEsArmaDeToki()
        {
            Despertado(6);
            MantoApagado();
            Character enemigo = Enemigo(2f);
            try
            {
                // A HitData is built by hand with the pickaxe skill and 10 blunt; after Damage the
                // same object is read again to check the 10 was not raised.
                var hit = new HitData { m_skill = Skills.SkillType.Pickaxes };
                hit.m_damage.m_blunt = 10f;
                hit.SetAttacker(P);
                enemigo.Damage(hit);
                Assert.Equal(10f, hit.m_damage.m_blunt);   // the pickaxe is not a tōki weapon
            }
            finally { ZNetScene.instance.Destroy(enemigo.gameObject); }
        }

        // What one swing took from the nearest tree or rock, as /attack shows it.
        private float Tala(string prefab)
        {
            // Stamina is refilled before each swing, so a tired player doesn't fail the attack.
            P.AddStamina(P.GetMaxStamina());
            string salida = _mundo.Ejecutar("/attack");
            // Parses "health A -> B." from the /attack output, and the difference is the damage:
            // "health 100 -> 85." gives 15.
            var m = System.Text.RegularExpressions.Regex.Match(salida, "Attacked " + prefab + @": health ([\d.]+) -> ([\d.]+)\.");
            Assert.True(m.Success, salida);
            return float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
                - float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void Quitar<T>() where T : MonoBehaviour
        {
            // Destroys every object of type T in the scene through ZNetScene, not just the last
            // one spawned.
            foreach (T o in Object.FindObjectsByType<T>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(o.gameObject);
        }

        // TOK-04: with tōki a sword's cut also mines and chops, as a tool of tier 1 + level/2 (copper asks for 2); the mantle adds to it.
        [Fact]
        public void TOK04_ConTokiLaEspadaMinaYTalaYElMantoLoSube()
        {
            Despertado(4);
            MantoApagado();
            _mundo.Ejecutar("/give SwordIron", "/equip SwordIron");
            ItemDrop.ItemData espada = P.GetCurrentWeapon();
            try
            {
                _mundo.Ejecutar("/spawn rock4_copper 2");
                // At level 4 the sword works as a tool of tier 1 + 4/2 = 3, which meets copper's
                // 2, so the rock must lose health.
                Assert.True(Tala("rock4_copper") > 0f);
                // The rock is removed before the tree spawns, so the next /attack reports Beech1
                // and not the rock.
                Quitar<MineRock5>();
                _mundo.Ejecutar("/spawn Beech1 2");
                float sinManto = Tala("Beech1");
                Assert.True(sinManto > 0f);
                MantoEncendido();
                // With the mantle lit, the same swing on the tree must do more than 10% above the
                // unlit figure.
                Assert.True(Tala("Beech1") > sinManto * 1.1f);
            }
            finally
            {
                Quitar<MineRock5>();
                Quitar<TreeBase>();
                P.UnequipItem(espada, false);
                P.GetInventory().RemoveItem(espada);
            }
        }

        [Fact]
        public void TOK05_ElMantoAmortiguaElGolpe()
        {
            Despertado(5);
            MantoEncendido();
            Character enemigo = Enemigo(2f);
            try
            {
                // Health is set to full first, so the loss is measured from a known value.
                P.SetHealth(P.GetMaxHealth());
                float vida = P.GetHealth(), carga = Manto.Charge;
                var hit = new HitData();
                hit.m_damage.m_blunt = 10f;
                hit.SetAttacker(enemigo);
                P.Damage(hit);
                // Less than the 10 blunt dealt reaches health, and the mantle's charge falls.
                Assert.True(vida - P.GetHealth() < 10f);
                Assert.True(Manto.Charge < carga);
            }
            finally { ZNetScene.instance.Destroy(enemigo.gameObject); P.SetHealth(P.GetMaxHealth()); }
        }

        [Fact]
        public void TOK05_UnGolpeMortalConElMantoDejaVivo()
        {
            Despertado(5);
            MantoEncendido();
            try
            {
                P.SetHealth(P.GetMaxHealth());
                var hit = new HitData();
                hit.m_damage.m_blunt = 10000f;
                // The hit has no attacker; the mantle alone must keep the player alive.
                P.Damage(hit);
                _mundo.Ejecutar("/frames 1");
                // One frame later the player must be alive with health above zero despite 10000
                // blunt.
                Assert.False(P.IsDead());
                Assert.True(P.GetHealth() > 0f);
            }
            finally { P.SetHealth(P.GetMaxHealth()); }
        }

        [Fact]
        public void TOK06_LaMuerteQuitaSegunElModo()
        {
            Despertado(3);
            // The death mode is a shared config value, so it is saved and restored in finally,
            // along with mastery back at 100.
            var modo = CoreConfig.Muerte.Value;
            try
            {
                CoreConfig.Muerte.Value = CoreConfig.ModoMuerte.Protegido;
                _mundo.Ejecutar("mt_level mastery 80");
                P.GetSkills().OnDeath();   // what the game's Player.OnDeath runs
                // In protected mode, mastery must stay at 80 to two decimal places.
                Assert.Equal(80f, P.GetSkillLevel(MTSkills.Dominio), 2);

                CoreConfig.Muerte.Value = CoreConfig.ModoMuerte.Clasico;
                P.GetSkills().OnDeath();
                // In classic mode the same call must drop mastery below 80.
                Assert.True(P.GetSkillLevel(MTSkills.Dominio) < 80f);
            }
            finally { CoreConfig.Muerte.Value = modo; _mundo.Ejecutar("mt_level mastery 100"); }
        }

        [Fact]
        public void TOK07_LaCrisisConPocaVidaCuentaComoPrueba()
        {
            Despertado(5);
            MantoApagado();
            // The crisis key is removed first, so a key left by an earlier test cannot pass the
            // check.
            P.m_customData.Remove(ToukiRules.PruebaCrisisKey);
            try
            {
                // At 15% of max health, even a 1-point hit must record the crisis trial.
                P.SetHealth(P.GetMaxHealth() * 0.15f);
                var hit = new HitData();
                hit.m_damage.m_blunt = 1f;
                P.Damage(hit);
                Assert.True(P.m_customData.ContainsKey(ToukiRules.PruebaCrisisKey));
            }
            finally { P.SetHealth(P.GetMaxHealth()); }
        }

        [Fact]
        public void TOK08_FDaUnPasoQuePagaTokiYEmpiezaLaEspera()
        {
            Despertado(6);
            MantoEncendido();
            _mundo.Ejecutar("/wait 40");   // any step still cooling down, and its chain, are over
            MantoEncendido();
            float carga = Manto.Charge;
            Vector3 antes = P.transform.position;
            string salida = _mundo.Ejecutar("/key F", "/frames 1");
            // The charge is read one frame after F, so primero is what the step took in that
            // frame.
            float primero = carga - Manto.Charge;
            salida += _mundo.Ejecutar("/frames 9", "/screen");
            Assert.True(primero > 0f, salida);
            Assert.True(Vector3.Distance(antes, P.transform.position) > 3f);   // 16 m/s
            Assert.True(Esperas.Restante(P, HabilidadPaso.Instancia) > 0f);
            Assert.Contains("UI Bar MT_Skill_9/MT_Cooldown", salida);   // MT HUD's Step slot (key F) cooling down
            var hud = new PRIRONOR.Core.Interfaz.EstadoHud();
            PRIRONOR.Core.Interfaz.Hud.Llenar(P, hud);   // what the MT HUD reads from the "paso" provider
            Assert.True(hud.PasoVisible);
            Assert.True(hud.PasoEspera > 0f && hud.PasoSegundos > 0f);

            // Within the fatigue window the next step is dearer.
            _mundo.Ejecutar("/wait " + (Esperas.Restante(P, HabilidadPaso.Instancia) + 0.5f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            MantoEncendido();
            carga = Manto.Charge;
            _mundo.Ejecutar("/key F", "/frames 1");
            Assert.True(carga - Manto.Charge > primero * 1.3f, $"{primero} then {carga - Manto.Charge}");
        }

        [Fact]
        public void TOK08_ElPasoEnElAireSeRearmaAlAterrizarSinPulsarF()
        {
            Despertado(6);
            // Two rounds in a row: the second air step must work although F was never pressed on
            // the ground in between, so landing alone rearms it.
            for (int salto = 0; salto < 2; salto++)
            {
                MantoEncendido();
                // Waits out the cooldown plus half a second, then 30 frames so the player is
                // standing when Space is pressed.
                _mundo.Ejecutar("/wait " + (Esperas.Restante(P, HabilidadPaso.Instancia) + 0.5f).ToString(System.Globalization.CultureInfo.InvariantCulture), "/frames 30");
                _mundo.Ejecutar("/key Space", "/frames 6");
                Assert.False(P.IsOnGround());
                float carga = Manto.Charge;
                string salida = _mundo.Ejecutar("/key F", "/frames 1");
                // The refusal message must not appear, and the charge must drop, so the air step
                // really went off.
                Assert.DoesNotContain("You already stepped in the air.", salida);
                Assert.True(Manto.Charge < carga, salida);
                // Three seconds to land before the next round or the end of the test.
                _mundo.Ejecutar("/wait 3");
                Assert.True(P.IsOnGround());
            }
        }

        [Fact]
        public void TOK09_DobleSaltoYImpulsoEnElAire()
        {
            Despertado(8);
            MantoEncendido();
            _mundo.Ejecutar("/frames 30");   // on the ground
            float carga = Manto.Charge;
            _mundo.Ejecutar("/key Space", "/frames 6");
            Assert.False(P.IsOnGround());
            float alto = P.transform.position.y;
            // A second Space while airborne is the air jump; it must raise the player and cost
            // tōki.
            _mundo.Ejecutar("/key Space", "/frames 6");
            Assert.True(Manto.Charge < carga);   // the air jump paid its tōki
            Assert.True(P.transform.position.y > alto);
            float cargaSalto = Manto.Charge;
            Vector3 antes = P.transform.position;
            // Holding W and Mouse1 while pressing Space in the air gives the dash; both are
            // released in the same call.
            _mundo.Ejecutar("/hold W", "/hold Mouse1", "/key Space", "/frames 6", "/release Mouse1", "/release W");
            Assert.True(Manto.Charge < cargaSalto);   // the air dash paid too
            // Only horizontal movement is measured, and it must be over 1 m.
            Assert.True(Vector3.Distance(new Vector3(antes.x, 0f, antes.z), new Vector3(P.transform.position.x, 0f, P.transform.position.z)) > 1f);
            _mundo.Ejecutar("/wait 3");
            Assert.True(P.IsOnGround());
        }

        [Fact]
        public void TOK10_ElRastroDelPasoParaNpcVaPorCore()
        {
            Character npc = Enemigo(4f);
            try
            {
                // PoderesNpc.Rastro must succeed for a Dverger's trail from its own position to 5
                // m along world forward.
                Assert.True(PRIRONOR.Core.Npc.PoderesNpc.Rastro(npc, npc.transform.position, npc.transform.position + Vector3.forward * 5f));
            }
            finally { ZNetScene.instance.Destroy(npc.gameObject); }
        }

        // ---- Paso rules ----

        [Fact]
        public void PasoRules_PagaMk1LuegoTokiLuegoEstamina()
        {
            // Elegir's five flags: all true gives Mk1; with the first true and the fourth false it
            // gives Nada rather than falling back; with the first false it gives Toki, or Estamina
            // once the third is also false; all false gives Nada.
            Assert.Equal(PasoRules.Pago.Mk1, PasoRules.Elegir(true, true, true, true, true));
            Assert.Equal(PasoRules.Pago.Nada, PasoRules.Elegir(true, true, true, false, true));
            Assert.Equal(PasoRules.Pago.Toki, PasoRules.Elegir(false, true, true, false, true));
            Assert.Equal(PasoRules.Pago.Estamina, PasoRules.Elegir(false, true, false, false, true));
            Assert.Equal(PasoRules.Pago.Nada, PasoRules.Elegir(false, false, false, false, false));
        }

        [Fact]
        public void PasoRules_LaCadenaEncareceAlargaYSeAgota()
        {
            // With 0 and 30 as the second and fourth arguments, a count of 2 is kept when the
            // first is 10 and drops to 0 when it is 40. MultCoste(2, 0.5) is 2, EsperaExtra(2, 5)
            // is 10, and Agotado holds at 3, 3 but not at 5, 0.
            Assert.Equal(2, PasoRules.Seguidos(10f, 0f, 2, 30f));
            Assert.Equal(0, PasoRules.Seguidos(40f, 0f, 2, 30f));
            Assert.Equal(2f, PasoRules.MultCoste(2, 0.5f));
            Assert.Equal(10f, PasoRules.EsperaExtra(2, 5f));
            Assert.True(PasoRules.Agotado(3, 3));
            Assert.False(PasoRules.Agotado(5, 0));
        }
    }
}
