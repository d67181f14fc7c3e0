using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Core;
using PRIRONOR.Core.Mana;
using PRIRONOR.Core.Touki;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Core's gameplay rules, second part: regen and carry, talent, rest, food slots, specialties, sleep,
    /// swimming and jumping, tōki, status effects, visuals, attack speed, charged arts, the guild shield, duels and the network hooks.</summary>
    [Collection("Mundo")]
    public class CoreReglasBTests
    {
        /// <summary>
        /// Every test in the "Mundo" collection shares one world and one local player, and xUnit
        /// runs them one after another. Each test must therefore undo what it changes, usually in a
        /// finally block.
        /// </summary>
        private readonly Mundo _mundo;
        public CoreReglasBTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        private void Trucos()
        {
            // devcommands switches cheats on and off, so it only runs while they are off.
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
        }

        // Standing, no window open, full bars: the state a test starts from.
        private void Descansado()
        {
            // W gets the player out of an emote or off whatever it is attached to.
            if (P.InEmote() || P.IsAttached()) _mundo.Ejecutar("/key W");
            if (PRIRONOR.Core.Diario.DiarioVentana.Abierto) _mundo.Ejecutar("/key Escape");
            SEMan se = P.GetSEMan();
            if (se.HaveStatusEffect(SE_Agotamiento.Hash)) se.RemoveStatusEffect(SE_Agotamiento.Hash, true);
            P.AddStamina(P.GetMaxStamina());
            P.AddEitr(P.GetMaxEitr());
        }

        private Character Criatura(string prefab, float distancia)
        {
            // The invariant culture always writes a point, e.g. "1.5", whatever the system locale.
            return _mundo.Poner<Character>("/spawn " + prefab + " " + distancia.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private void Quitar(Component c)
        {
            // A networked object goes with its ZDO (a persistent one left behind would be loaded again).
            ZNetView v = c != null ? c.GetComponent<ZNetView>() : null;
            if (v != null && v.IsValid()) v.Destroy();
            else if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            // Two frames let the destruction finish before the next step.
            _mundo.Ejecutar("/frames 2");
        }

        /// <summary>
        /// A missing key reads as null, which Poner turns back into a removal. Saving with Dato and
        /// restoring with Poner therefore also restores a key's absence.
        /// </summary>
        private static string Dato(string clave) => P.m_customData.TryGetValue(clave, out string v) ? v : null;

        private static void Poner(string clave, string valor)
        {
            if (valor == null) P.m_customData.Remove(clave);
            else P.m_customData[clave] = valor;
        }

        // The tōki awakened (as the cheat does) for a test, and put back as it was.
        private string _despierto;
        private string _nivelToki;
        private void Despertar()
        {
            Trucos();
            _despierto = Dato("MT.Core.ToukiDespertado");
            _nivelToki = Dato("MT.Core.Toki.Nivel");
            if (!ToukiState.IsAwakened(P)) _mundo.Ejecutar("mt_awaken");
        }

        private void Dormir()
        {
            // The tōki goes back to sleep unless the saved flag read "1" before the test.
            if (_despierto != "1") _mundo.Ejecutar("mt_sleep");
            // A null saved level removes the key instead of writing an empty value.
            Poner("MT.Core.Toki.Nivel", _nivelToki);
            Lleno();
        }

        // Full bars again, once the maxima follow the restored state (the food tick recomputes them each second): other
        // tests read the bars while the game regenerates them.
        private void Lleno()
        {
            // The wait is a little over the one-second food tick, so the maxima read below are
            // already recomputed.
            _mundo.Ejecutar("/wait 1.1");
            P.Heal(P.GetMaxHealth(), false);
            P.AddStamina(P.GetMaxStamina());
            P.AddEitr(P.GetMaxEitr());
        }

        // CORE-11: eitr regen follows the ManaRegen setting; the tōki adds carry weight.
        [Fact]
        public void LaRegeneracionSigueLaConfigYElTokiCarga()
        {
            float antes = CoreConfig.RegenManaMult.Value;
            float regen1 = 1f;
            P.GetSEMan().ModifyEitrRegen(ref regen1);
            CoreConfig.RegenManaMult.Value = antes * 2f;
            try
            {
                float regen2 = 1f;
                P.GetSEMan().ModifyEitrRegen(ref regen2);
                // Doubling the setting must double the factor, e.g. 1.5 becomes 3.0, compared to
                // three decimals.
                Assert.Equal(regen1 * 2f, regen2, 3);
            }
            finally { CoreConfig.RegenManaMult.Value = antes; }

            bool estaba = ToukiState.IsAwakened(P);
            // The baseline is read with the tōki asleep, after waiting past a food tick so the
            // maximum has dropped.
            if (estaba) _mundo.Ejecutar("mt_sleep");
            _mundo.Ejecutar("/wait 1.2");
            float carga = P.GetMaxCarryWeight();
            Despertar();
            try
            {
                string salida = _mundo.Ejecutar("/wait 1.2", "mt_status");
                // The tōki must add at least CargaPorToki per level. Example: 10 per level at
                // level 1 means at least baseline + 10. The 0.01 absorbs float error, and ">="
                // allows other bonuses.
                Assert.True(P.GetMaxCarryWeight() >= carga + CoreConfig.CargaPorToki.Value * ToukiRules.Level(P) - 0.01f, salida);
                // ":0" rounds the weight to a whole number, as mt_status prints it.
                Assert.Contains($"Max weight: {P.GetMaxCarryWeight():0}", salida);
            }
            finally
            {
                if (!estaba) _mundo.Ejecutar("mt_sleep");
                Poner("MT.Core.Toki.Nivel", _nivelToki);
            }
        }

        // CORE-12: a Reserve level-up may awaken Laplace; SE_Talento.Apply takes the talent badges off.
        [Fact]
        public void LaplacePuedeDespertarAlSubirLaReserva()
        {
            Trucos();
            string talento = Dato("MT.Core.TalentoMagia");
            float prob = CoreConfig.ProbLaplaceNivel.Value;
            try
            {
                _mundo.Ejecutar("mt_talent normal");
                // Reserve rises a level: with a sure chance the Laplace Factor awakens.
                CoreConfig.ProbLaplaceNivel.Value = 1f;
                _mundo.Ejecutar("mt_level reserve 3");
                // A large raise makes sure the skill crosses into the next level, where the
                // level-up roll happens.
                P.RaiseSkill(MTSkills.Reserva, 500f);
                Assert.Equal(TipoTalento.Laplace, Talento.Tipo(P));
                Assert.False(P.GetSEMan().HaveStatusEffect("MT_TalentoLaplace".GetStableHashCode()));
            }
            finally
            {
                CoreConfig.ProbLaplaceNivel.Value = prob;
                _mundo.Ejecutar("mt_level reserve 0");
                Poner("MT.Core.TalentoMagia", talento);
                // Apply puts the badges back to match the restored talent.
                SE_Talento.Apply(P);
                _mundo.Ejecutar("/frames 2");
                Lleno();
            }
        }

        // CORE-13: sitting down (H) makes stamina come back faster; the eitr bar stays visible when full.
        [Fact]
        public void SentarseAceleraLaRegeneracion()
        {
            Descansado();
            float depie = 1f;
            P.GetSEMan().ModifyStaminaRegen(ref depie);
            try
            {
                // H toggles sitting, and the second press in finally stands the player up.
                _mundo.Ejecutar("/key H", "/frames 2");
                Assert.True(P.IsSitting());
                float sentado = 1f;
                P.GetSEMan().ModifyStaminaRegen(ref sentado);
                // Sitting gives 1.5 times the standing stamina factor, to two decimals.
                Assert.Equal(depie * 1.5f, sentado, 2);
                Assert.True(global::Hud.instance.m_eitrAnimator.GetBool("Visible"));
            }
            finally
            {
                _mundo.Ejecutar("/key H", "/frames 2");
                Lleno();
            }
        }

        // CORE-14: more than three different foods at once, each with its icon.
        [Fact]
        public void SeComenMasDeTresComidas()
        {
            // ToList copies the foods first, so clearing the player's list doesn't lose what is
            // put back afterwards.
            var antes = P.GetFoods().ToList();
            P.GetFoods().Clear();
            string[] comidas = { "CookedMeat", "CookedDeerMeat", "Blueberries", "Honey" };
            try
            {
                string salida = _mundo.Ejecutar(comidas.SelectMany(c => new[] { "/give " + c, "/use " + c }).Concat(new[] { "/frames 2", "/screen" }).ToArray());
                Assert.Equal(4, P.GetFoods().Count);
                Assert.Contains("UI Text Food/foodtime2(Clone): 15m", salida);
                Assert.DoesNotContain("You are full", salida);
            }
            finally
            {
                P.GetFoods().Clear();
                P.GetFoods().AddRange(antes);
                // Items are removed by their "$item_" name in lower case, up to 5 of each, for
                // whatever eating left behind.
                foreach (string c in comidas) P.GetInventory().RemoveItem("$item_" + c.ToLowerInvariant(), 5);
                Lleno();
            }
        }

        // CORE-16: a trained skill lifts a specialty's rank: the player is told, and its skills learn faster.
        [Fact]
        public void LaEspecialidadSubeDeRango()
        {
            Trucos();
            float dominio = P.GetSkillLevel(MTSkills.Dominio);
            try
            {
                // Mastery is dropped to 0 first, so raising it to 60 is a rank change. The long
                // waits let the game notice each level before the next step.
                _mundo.Ejecutar("mt_level mastery 0", "/wait 5.5");
                string salida = _mundo.Ejecutar("mt_level mastery 60", "/wait 5.5", "mt_specialties");
                Assert.Contains("Sword specialty: you are now Intermediate!", salida);
                Assert.Matches(@"Sword +\d+\.\d  Intermediate  \(\+5 % XP\)", salida);
            }
            finally { _mundo.Ejecutar("mt_level mastery " + dominio.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)); }
        }

        // CORE-19: nights without sleep bring MT_Trasnochado; lying in bed at night under a roof consolidates the day and wakes
        // the player in the morning rested from it.
        [Fact]
        public void DormirEnLaCamaConsolidaElDia()
        {
            Descansado();
            _mundo.Ejecutar("/time 0.3", "/time 0.3", "/time 0.5", "/wait 1.5");
            Assert.True(P.GetSEMan().HaveStatusEffect(SE_Trasnochado.Hash));

            Vector3 pos = P.transform.position;
            // Away from what other tests left near the start (bodies, monuments), so that nothing else takes the E.
            _mundo.Ejecutar("/goto 1500 -1500");
            Bed cama = _mundo.Poner<Bed>("/place bed");
            Piece[] techo = null;
            try
            {
                // Some effort is spent so that Esfuerzo.Hoy reading 0 after sleeping shows
                // consolidation and not an idle day.
                P.UseStamina(20f);   // a day's effort
                // The clock is set to night so the bed can be used. The first try must fail for
                // lack of a roof.
                _mundo.Ejecutar("/time 0.8");
                Mundo.Mira(cama.gameObject);
                Assert.Contains("[Center] A bed needs a roof", _mundo.Ejecutar("/interact"));
                // A roof built over the bed as the hammer does: each piece on top of the one the player looks at.
                string obra = _mundo.Ejecutar("/place woodwall", "/place woodwall", "/place wood_floor");
                // Pieces within 2 m of the bed, except the bed itself, are the new roof. Exactly
                // three are expected, the highest more than 1 m above the bed.
                techo = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(p => p.GetComponent<Bed>() == null && Vector3.Distance(p.transform.position, cama.transform.position) < 2f).ToArray();
                Assert.True(techo.Length == 3 && techo.Max(p => p.transform.position.y) > cama.transform.position.y + 1f, obra);
                Mundo.Mira(cama.gameObject);
                string salida = _mundo.Ejecutar("/interact", "/wait 6");
                Assert.True(salida.Contains("Interacting with bed."), salida);
                Assert.Contains("[Center] Good morning", salida);
                Assert.Matches(@"\[Center\] You (wake up|rest)", salida);
                Assert.Equal(0f, Esfuerzo.Hoy(P));
                Assert.False(P.GetSEMan().HaveStatusEffect(SE_Trasnochado.Hash));
                // The player must wake in the morning window of day fractions 0.25 to 0.3.
                Assert.InRange(global::EnvMan.instance.GetDayFraction(), 0.25f, 0.3f);
                Assert.True(P.InBed());
                // CORE-13: lying in bed doubles health regeneration against standing.
                float enCama = 1f;
                P.GetSEMan().ModifyHealthRegen(ref enCama);
                _mundo.Ejecutar("/key W", "/frames 2");
                float dePie = 1f;
                P.GetSEMan().ModifyHealthRegen(ref dePie);
                // In bed the health factor is twice the standing one, to two decimals.
                Assert.Equal(dePie * 2f, enCama, 2);
            }
            finally
            {
                _mundo.Ejecutar("/key W", "/frames 2");
                // techo is still null if the test failed before the roof was built.
                foreach (Piece p in techo ?? new Piece[0]) Quitar(p);
                Quitar(cama);
                P.transform.position = pos;
                Lleno();
            }
            // Checked after finally, so it also proves that W gets the player out of bed.
            Assert.False(P.InBed());
        }
    
        // CORE-20: relaxed swimming costs no stamina, the tōki swims faster; a jump costs little stamina.
        [Fact]
        public void NadarYSaltarCuestanPoco()
        {
            Descansado();
            Vector3 pos = P.transform.position;
            Despertar();
            try
            {
                _mundo.Ejecutar("/frames 2");
                P.AddStamina(P.GetMaxStamina());
                float estamina = P.GetStamina();
                string salida = _mundo.Ejecutar("/key Space", "/frames 1");
                float gasto = estamina - P.GetStamina();
                // The jump must cost something, but no more than SaltoCosto, with 0.01 for float
                // error.
                Assert.True(gasto > 0f && gasto <= CoreConfig.SaltoCosto.Value + 0.01f, gasto + " " + salida);

                // The test expects water at this point.
                _mundo.Ejecutar("/wait 1.5", "/goto 10100 0", "/wait 1");
                Assert.True(P.IsSwimming());
                P.AddStamina(P.GetMaxStamina());
                _mundo.Ejecutar("/hold W", "/wait 2", "/release W");
                Assert.True(P.IsSwimming());
                // Relaxed swimming keeps stamina at its maximum, to one decimal.
                Assert.Equal(P.GetMaxStamina(), P.GetStamina(), 1);
                Assert.True(P.m_swimSpeed > 2f);   // the tōki's swim speed over the body's 2 m/s

                // Swimming fast out of stamina: no drowning with relaxed swimming on; drowning hits without it.
                P.UseStamina(P.GetMaxStamina());
                P.SetHealth(P.GetMaxHealth());   // full: no regeneration meanwhile
                float vida = P.GetHealth();
                _mundo.Ejecutar("/hold LeftShift", "/hold W", "/wait 2.5");
                Assert.Equal(0f, P.GetStamina(), 2);
                Assert.Equal(vida, P.GetHealth());
                // Relaxed swimming is off only for this wait, and is switched back on even if the
                // wait throws.
                CoreConfig.NadoRelajado.Value = false;
                try { _mundo.Ejecutar("/wait 2.5"); }
                finally { CoreConfig.NadoRelajado.Value = true; }
                Assert.True(P.GetHealth() < vida);
            }
            finally
            {
                // Held keys are released before the teleport so the player doesn't keep moving
                // afterwards.
                _mundo.Ejecutar("/release W", "/release LeftShift");
                _mundo.Ejecutar($"/goto {pos.x.ToString(System.Globalization.CultureInfo.InvariantCulture)} {pos.z.ToString(System.Globalization.CultureInfo.InvariantCulture)}", "/frames 2");
                Dormir();
                _mundo.Ejecutar("/frames 2");
                Descansado();
            }
        }

        // CORE-21 and CORE-23: awakening the tōki starts it at level 1 with MT_ToukiPasivo (softer falls, faster steps);
        // putting it back to sleep takes both away.
        [Fact]
        public void DespertarElTokiDaSuPasiva()
        {
            Trucos();
            bool estaba = ToukiState.IsAwakened(P);
            // Starting from a dormant tōki, mt_awaken must give level 1.
            if (estaba) _mundo.Ejecutar("mt_sleep");
            try
            {
                Assert.False(P.GetSEMan().HaveStatusEffect(SE_ToukiPasivo.Hash));
                string salida = _mundo.Ejecutar("mt_awaken", "mt_status");
                Assert.Contains("Toki: awakened · level 1", salida);
                Assert.True(P.GetSEMan().HaveStatusEffect(SE_ToukiPasivo.Hash));
                float caida = 10f;
                P.GetSEMan().ModifyFallDamage(10f, ref caida);
                // A fall of 10 is cut by CaidaCut(1). Example: a cut of 0.2 leaves 8.
                Assert.Equal(10f * (1f - SE_ToukiPasivo.CaidaCut(1)), caida, 3);
                float paso = 1f;
                P.GetSEMan().ModifySpeed(1f, ref paso, P, Vector3.forward);
                Assert.True(paso > 1f);

                salida = _mundo.Ejecutar("mt_sleep", "mt_status");
                Assert.Contains("Toki: dormant · level 0", salida);
                Assert.False(P.GetSEMan().HaveStatusEffect(SE_ToukiPasivo.Hash));
            }
            finally { if (estaba) _mundo.Ejecutar("mt_awaken"); }
        }

        // CORE-21: surviving a crisis (health low after a hit) with the tōki awake passes the crisis trial: the level cap
        // rises from 5 to the next trial's.
        [Fact]
        public void SobrevivirUnaCrisisSuperaSuPrueba()
        {
            Descansado();
            Despertar();
            string crisis = Dato(ToukiRules.PruebaCrisisKey);
            Character c = Criatura("Greydwarf_Elite", 1.5f);
            try
            {
                // With the crisis trial cleared, the level cap starts from 5.
                Poner(ToukiRules.PruebaCrisisKey, null);
                Assert.Equal(5, ToukiRules.TopePruebas(P));
                P.Heal(P.GetMaxHealth(), false);
                // The hit leaves the player at half the crisis threshold. Example: max health 100
                // and VidaCrisis 0.3 give a hit of 100 − 15 = 85, leaving 15. The "0" format sends
                // a whole number.
                float golpe = P.GetHealth() - P.GetMaxHealth() * CoreConfig.VidaCrisis.Value * 0.5f;
                string salida = _mundo.Ejecutar("/hurt " + golpe.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
                Assert.False(P.IsDead(), salida);
                // The player must survive the hit for the crisis trial to count as passed.
                Assert.True(ToukiRules.PruebaCrisis(P), salida);
                Assert.True(ToukiRules.TopePruebas(P) >= 7);
                // Mastery maps to tōki level: 38 gives 5 and 100 gives 10.
                Assert.Equal(5, ToukiRules.LevelFromDominio(38f));
                Assert.Equal(10, ToukiRules.LevelFromDominio(100f));
            }
            finally
            {
                Quitar(c);
                Poner(ToukiRules.PruebaCrisisKey, crisis);
                P.Heal(P.GetMaxHealth(), false);
                Dormir();
            }
        }

        // CORE-22: a milestone is announced once, when it is complete and the tōki level reaches its gate; the mantle's
        // cushioned hits add to Mastery.
        [Fact]
        public void ElHitoSeAnunciaUnaVez()
        {
            Despertar();
            string[] claves = { "MT.Core.Toki.NivelPrevio", "PRIRONOR.Core.Hito.Reflejo", "PRIRONOR.Core.Hito.Reflejo.Avisado", "PRIRONOR.Core.Hito.Maestria" };
            string[] antes = claves.Select(Dato).ToArray();
            Character c = Criatura("Greydwarf_Elite", 1.5f);
            try
            {
                // Skip(1) clears only the milestone keys. The previous level keeps its value until
                // it is set below, and all four keys are put back in finally.
                foreach (string k in claves.Skip(1)) Poner(k, null);
                string salida = _mundo.Ejecutar("mt_milestone reflex");
                Assert.DoesNotContain("Milestone: Reflex", salida);   // level 1: the milestone waits for level 4

                Poner("MT.Core.Toki.Nivel", "4");
                Poner("MT.Core.Toki.NivelPrevio", "4");
                salida = _mundo.Ejecutar("/frames 3");
                Assert.Equal(4, ToukiRules.Level(P));
                Assert.Contains("[Center] Milestone: Reflex.", salida);
                // A second request after the announcement prints nothing: the milestone is
                // announced once.
                Assert.DoesNotContain("Milestone: Reflex", _mundo.Ejecutar("mt_milestone reflex", "/frames 3"));

                float maestria = Hitos.Progress(P, Hito.Maestria);
                P.AddEitr(P.GetMaxEitr());
                // The mantle's private fatigue time is zeroed so B can light it even when another
                // test put it out.
                HarmonyLib.AccessTools.Field(typeof(Manto), "_fatigaHasta").SetValue(null, 0f);   // a mantle put out by another test
                salida = _mundo.Ejecutar("/key B", "/frames 3");
                Assert.True(Manto.Active, salida);
                // The Greydwarf's club lands from the front (/hurt's hit is untyped; the mantle cushions blows by their kind).
                HitData golpe = new HitData();
                golpe.m_damage.m_blunt = 10f;
                golpe.m_point = P.GetCenterPoint();
                golpe.m_dir = P.transform.forward;
                golpe.SetAttacker(c);
                P.Damage(golpe);
                salida += _mundo.Ejecutar("/frames 2");
                Assert.True(Hitos.Progress(P, Hito.Maestria) > maestria, salida);
            }
            finally
            {
                // Holding B for 1.5 s puts a lit mantle out before the keys and level are
                // restored.
                if (Manto.Active) _mundo.Ejecutar("/hold B", "/wait 1.5", "/release B");
                Quitar(c);
                for (int i = 0; i < claves.Length; i++) Poner(claves[i], antes[i]);
                Dormir();
                P.Heal(P.GetMaxHealth(), false);
            }
        }

        // CORE-24: MT_Sobrecogido holds a player still for at most 1.5 s and stops attacks.
        [Fact]
        public void SobrecogidoInmovilizaYNoDejaAtacar()
        {
            Descansado();
            Character c = Criatura("Greydwarf_Elite", 1.5f);
            try
            {
                StatusEffect se = P.GetSEMan().AddStatusEffect(SE_Sobrecogido.Hash, true);
                Assert.True(se.m_ttl <= 1.5f);
                Vector3 pos = P.transform.position;
                string salida = _mundo.Ejecutar("/hold W", "/wait 0.5", "/release W", "/attack");
                // Holding W for half a second must move the player less than 5 cm.
                Assert.True(Vector3.Distance(pos, P.transform.position) < 0.05f, salida);
                Assert.True(salida.Contains("The attack did not start"), salida);
                // 0.5 s held plus 1.2 s waited is 1.7 s, longer than the effect's 1.5 s at most,
                // so it must be gone.
                _mundo.Ejecutar("/wait 1.2");
                Assert.False(P.GetSEMan().HaveStatusEffect(SE_Sobrecogido.Hash));
            }
            finally
            {
                Quitar(c);
                Lleno();
            }
        }

        // CORE-27: with the tōki awake an attack's animation runs faster, by VelocidadAtaque.Factor.
        [Fact]
        public void ElTokiAceleraElAtaque()
        {
            Descansado();
            Despertar();
            // The Animator is the one on the object that receives the character's animation
            // events.
            Animator animador = P.GetComponentInChildren<CharacterAnimEvent>().GetComponent<Animator>();
            try
            {
                float factor = VelocidadAtaque.Factor(P);
                Assert.True(factor > 1f);
                _mundo.Ejecutar("/key Mouse0", "/frames 2");
                Assert.True(P.InAttack());
                // The animator runs at the tōki factor during the attack and back at 1 once it
                // ends.
                Assert.Equal(factor, animador.speed, 3);
                _mundo.Ejecutar("/wait 2");
                Assert.Equal(1f, animador.speed, 3);
            }
            finally { Dormir(); }
        }

        // CORE-25: the lit mantle is published on the player's ZDO; a humanoid whose ZDO carries a tōki gets the aura and fist visuals.
        [Fact]
        public void ElMantoSePublicaYOtrosMuestranSuAura()
        {
            Descansado();
            Despertar();
            Character otro = Criatura("Dverger", 4f);
            try
            {
                HarmonyLib.AccessTools.Field(typeof(Manto), "_fatigaHasta").SetValue(null, 0f);
                string salida = _mundo.Ejecutar("/key B", "/frames 3");
                Assert.True(Manto.Active, salida);
                ZDO zdo = P.GetComponent<ZNetView>().GetZDO();
                _mundo.Ejecutar("/wait 1");   // the roar's appearance grows to the full factor
                Assert.True(zdo.GetBool("mt_toki_a".GetStableHashCode(), false));
                Assert.True(zdo.GetFloat("mt_toki_f".GetStableHashCode(), 0f) > 0f);
                Assert.NotNull(P.GetComponent<PRIRONOR.Core.Vfx.ToukiRemoto>());

                // The dverger has no aura until its ZDO carries a tōki.
                Assert.Null(otro.GetComponent<PRIRONOR.Core.Vfx.ToukiAura>());
                // The dverger's ZDO gets a tōki value, as a remote player's would carry.
                otro.GetComponent<ZNetView>().GetZDO().Set("mt_toki_f".GetStableHashCode(), 0.8f);
                _mundo.Ejecutar("/wait 1.2");
                Assert.Equal(otro, otro.GetComponent<PRIRONOR.Core.Vfx.ToukiAura>().Para);
                Assert.NotNull(otro.GetComponent<PRIRONOR.Core.Vfx.ToukiPunos>());
            }
            finally
            {
                if (Manto.Active) _mundo.Ejecutar("/hold B", "/wait 1.5", "/release B");
                Quitar(otro);
                Dormir();
            }
        }

        // CORE-26: the third eye marks enemies within its radius with a diamond and their distance.
        [Fact]
        public void ElTercerOjoMarcaEnemigos()
        {
            Descansado();
            P.transform.rotation = Quaternion.identity;   // facing north: it spawns facing away, and doesn't see the player
            Character c = Criatura("Greydwarf_Elite", 5.3f);   // beyond the 5 m where it hears a player standing still
            try
            {
                TercerOjo.Abrir(P, 6f);   // what the art Tercer Ojo does at level 6
                string salida = _mundo.Ejecutar("/frames 2", "/screen");
                Assert.Contains("Label: ◆", salida);
                // The distance label may read 4 or 5 m for a creature placed at 5.3 m.
                Assert.Matches(@"Label: [45] m", salida);
                // The radius is 30 m at level 6 and 50 m at level 20.
                Assert.Equal(30f, TercerOjoRules.Radio(6f));
                Assert.Equal(50f, TercerOjoRules.Radio(20f));
            }
            finally
            {
                Quitar(c);
                _mundo.Ejecutar("/wait 6.5");
            }
        }

        // CORE-28: a charged sword art fires on the next melee swing.
        [Fact]
        public void ElArteCargadoSaleConElSiguienteGolpe()
        {
            Descansado();
            Despertar();
            // All custom data is copied. finally clears the dictionary and refills it, so keys the
            // test added go away too.
            var datos = new Dictionary<string, string>(P.m_customData);
            Character c = Criatura("Greydwarf_Elite", 1.5f);
            try
            {
                _mundo.Ejecutar("mt_style_rank sword 1", "/equip SwordIron", "/frames 2");
                PRIRONOR.Core.Habilidades.Habilidad tajo = PRIRONOR.Core.Habilidades.Catalogo.Todas.First(h => h.Codigo == "tecnica.air_slash");
                // Put on the bar's first slot (as the wheel's number key does), then its key charges it.
                PRIRONOR.Core.Barra.BarraArtes.Asignar(P, PRIRONOR.Core.Barra.BarraArtes.Para(P).Id, 0, tajo.Opcion(P));
                string carga = _mundo.Ejecutar("/key Alpha1", "/frames 2");
                Assert.True(PRIRONOR.Core.Habilidades.Preparadas.Contiene(P, tajo), carga);
                float estamina = P.GetStamina();
                string salida = _mundo.Ejecutar("/attack", "/frames 5");
                Assert.False(PRIRONOR.Core.Habilidades.Preparadas.Contiene(P, tajo), salida);
                Assert.True(P.GetStamina() < estamina, salida);
            }
            finally
            {
                Quitar(c);
                PRIRONOR.Core.Habilidades.Preparadas.Vaciar(P);
                ItemDrop.ItemData arma = P.GetCurrentWeapon();
                // The weapon is unequipped only if it is the iron sword the test gave.
                if (arma != null && arma.m_shared.m_name == "$item_swordiron") P.UnequipItem(arma);
                P.GetInventory().RemoveItem("$item_swordiron", P.GetInventory().CountItems("$item_swordiron"));
                P.m_customData.Clear();
                foreach (var kv in datos) P.m_customData[kv.Key] = kv.Value;
                Dormir();
            }
        }

        // CORE-46: inside a lit Guild shield enemy hits are cancelled, pieces take no damage and monsters are pushed out.
        [Fact]
        public void ElEscudoDelGremioProtege()
        {
            Trucos();
            Descansado();
            // The shield is placed at the player with a 12 m radius and lit.
            string salida = _mundo.Ejecutar("mt_escudo here 12", "mt_escudo on");
            PRIRONOR.Core.Planos.EscudoGremio escudo = PRIRONOR.Core.Planos.EscudoGremio.MasCercano(P.transform.position);
            Character c = Criatura("Greydwarf_Elite", 1.5f);
            try
            {
                Assert.Contains("Shield: on, level 1, radius 12 m.", salida);
                float vida = P.GetHealth();
                salida = _mundo.Ejecutar("/hurt 10");
                // /hurt 10 does nothing inside the lit shield.
                Assert.Equal(vida, P.GetHealth());

                WearNTear muro = escudo.GetComponent<WearNTear>();   // the Guild's own piece
                float salud = muro.GetHealth();
                HitData golpe = new HitData();
                golpe.m_damage.m_blunt = 500f;
                golpe.m_point = muro.transform.position;
                golpe.SetAttacker(c);
                muro.Damage(golpe);
                _mundo.Ejecutar("/frames 2");
                // Unity's null check: the Guild's piece must not have been destroyed by the 500
                // blunt.
                Assert.True(muro != null);
                Assert.Equal(salud, muro.GetHealth());

                Assert.Contains("Cannot place woodwall here.", _mundo.Ejecutar("/place woodwall"));   // no building inside it

                salida = _mundo.Ejecutar("/wait 3");
                Assert.True(c != null && escudo != null, salida + (c == null) + (escudo == null));
                // Within 3 s the creature must end up more than 8 m from the shield centre, after
                // spawning 1.5 m from the player.
                Assert.True(Vector3.Distance(c.transform.position, escudo.transform.position) > 8f);
            }
            finally
            {
                Quitar(c);
                // The shield is destroyed through ZNetScene directly, not through Quitar.
                ZNetScene.instance.Destroy(escudo.gameObject);
                _mundo.Ejecutar("/frames 2");
                Lleno();
            }
        }

        // CORE-49: in a duel a lethal hit on a duellist is cut to 5 %, and bystanders are pushed out of the arena.
        [Fact]
        public void EnElDueloElGolpeLetalSeRecorta()
        {
            Descansado();
            P.Heal(P.GetMaxHealth(), false);
            Character kalman = Criatura("MT_Kalman", 1.5f);
            Character mirón = Criatura("Greydwarf_Elite", 6f);
            PRIRONOR.Core.Duelos.DuelArena arena = PRIRONOR.Core.Duelos.DuelArena.StartDuel(P, kalman.GetComponent<PRIRONOR.Potencias.Components.AleksanderKalman>());
            try
            {
                Assert.True(PRIRONOR.Core.Duelos.DuelArena.IsInActiveDuel(P));
                float vida = P.GetHealth();
                Vector3 antes = mirón.transform.position;
                // Four times the current health would be lethal. The duel must leave the player
                // alive with less health.
                string salida = _mundo.Ejecutar("/hurt " + (vida * 4f).ToString("0", System.Globalization.CultureInfo.InvariantCulture));
                Assert.False(P.IsDead(), salida);
                Assert.True(P.GetHealth() < vida && P.GetHealth() > 0f, salida);
                _mundo.Ejecutar("/wait 0.6");
                // The bystander must end farther from the arena centre than where it stood.
                Assert.True(Vector3.Distance(mirón.transform.position, arena.Center) > Vector3.Distance(antes, arena.Center));
            }
            finally
            {
                arena.Conclude(false, true);
                Quitar(mirón);
                Quitar(kalman);
                Lleno();
            }
        }

        // CORE-50: a registered visual method is sent as it runs (with nobody else connected nothing leaves) and a received
        // call within 100 m is replayed here.
        [Fact]
        public void UnVisualRegistradoSeEnviaYSeRepite()
        {
            Assert.True(RedVfx.Registrados >= 4);
            var intentos = HarmonyLib.AccessTools.Field(typeof(RedVfx), "Intentos");
            int antes = (int)intentos.GetValue(null);
            // Even with nobody connected, the local call counts one send attempt.
            TercerOjo.Pulso(P.transform.position, 20f);
            Assert.Equal(antes + 1, (int)intentos.GetValue(null));

            // The same call as another client's, received from 10 m away.
            System.Reflection.MethodInfo pulso = HarmonyLib.AccessTools.Method(typeof(TercerOjo), "Pulso");
            object metodo = HarmonyLib.AccessTools.Method(typeof(RedVfx), "Registrado").Invoke(null, new object[] { pulso });
            var paquete = (ZPackage)HarmonyLib.AccessTools.Method(typeof(RedVfx), "Empaquetar").Invoke(null,
                new object[] { HarmonyLib.AccessTools.Method(typeof(RedVfx), "IdDe").Invoke(null, new object[] { pulso }), metodo,
                    new object[] { P.transform.position + Vector3.right * 10f, 25f }, P.transform.position + Vector3.right * 10f });
            // Empaquetar leaves the read position at the end of what it wrote. Rewinding lets
            // Recibir read the package from its start.
            paquete.SetPos(0);
            var inst = HarmonyLib.AccessTools.Field(typeof(TercerOjo), "_inst").GetValue(null);
            // The wave radius is zeroed first, so the 25 read afterwards can only come from the
            // replayed call.
            HarmonyLib.AccessTools.Field(typeof(TercerOjo), "_ondaRadio").SetValue(inst, 0f);
            HarmonyLib.AccessTools.Method(typeof(RedVfx), "Recibir").Invoke(null, new object[] { 12345L, paquete });
            Assert.Equal(25f, (float)HarmonyLib.AccessTools.Field(typeof(TercerOjo), "_ondaRadio").GetValue(inst));
            // The count is still the one from the local pulse: Recibir runs the method without
            // sending it out again.
            Assert.Equal(antes + 1, (int)intentos.GetValue(null));   // a replayed call is not sent again
            // From 150 m away it is not replayed.
            paquete = (ZPackage)HarmonyLib.AccessTools.Method(typeof(RedVfx), "Empaquetar").Invoke(null,
                new object[] { HarmonyLib.AccessTools.Method(typeof(RedVfx), "IdDe").Invoke(null, new object[] { pulso }), metodo,
                    new object[] { P.transform.position, 40f }, P.transform.position + Vector3.right * 150f });
            paquete.SetPos(0);
            HarmonyLib.AccessTools.Method(typeof(RedVfx), "Recibir").Invoke(null, new object[] { 12345L, paquete });
            // The radius stays 25, not 40, because the sender's position was 150 m away and beyond
            // the replay range.
            Assert.Equal(25f, (float)HarmonyLib.AccessTools.Field(typeof(TercerOjo), "_ondaRadio").GetValue(inst));
        }

        // CORE-51: the world registry runs the registered operations on the server: the Guild treasury adds up, unknown
        // operations and oversized data are refused.
        [Fact]
        public void ElRegistroDelMundoEjecutaSoloLoRegistrado()
        {
            // Totals are compared against the value found, since the treasury may hold sums from
            // before.
            long tesoro = PRIRONOR.Core.Registro.TesoroGremio.Total();
            PRIRONOR.Core.Registro.TesoroGremio.Sumar(250);
            _mundo.Ejecutar("/frames 1");
            Assert.Equal(tesoro + 250, PRIRONOR.Core.Registro.TesoroGremio.Total());
            // A negative amount, a 5000-character value and an unregistered operation must all
            // leave the total as it was.
            PRIRONOR.Core.Registro.RegistroMundo.Pedir("tesoro", "-50");
            PRIRONOR.Core.Registro.RegistroMundo.Pedir("tesoro", new string('1', 5000));
            PRIRONOR.Core.Registro.RegistroMundo.Pedir("borrar_todo", "tesoro");
            _mundo.Ejecutar("/frames 1");
            Assert.Equal(tesoro + 250, PRIRONOR.Core.Registro.TesoroGremio.Total());
            Assert.True(PRIRONOR.Core.Registro.RegistroMundo.Listo);
        }

        // CORE-52: a spawn closes MT windows left open (focus reset); a networked object destroyed by hand leaves the scene's list.
        [Fact]
        public void AlAparecerSeReiniciaElFocoYLasVistasMuertasSePurgan()
        {
            Descansado();
            try
            {
                _mundo.Ejecutar("/key J", "/frames 2");
                Assert.True(PRIRONOR.Core.Diario.DiarioVentana.Abierto);
                // OnSpawned is called directly, as a respawn would call it, with the journal still
                // open.
                P.OnSpawned(false);
                _mundo.Ejecutar("/frames 2");
                Assert.False(PRIRONOR.Core.Diario.DiarioVentana.Abierto);
                Assert.False(PRIRONOR.Core.UI.MediadorFocoUI.HayVentanaAbierta);
            }
            finally { Lleno(); }

            WearNTear muro = _mundo.Poner<WearNTear>("/place woodwall");
            ZNetView vista = muro.GetComponent<ZNetView>();
            ZDO zdo = vista.GetZDO();
            Assert.Same(vista, ZNetScene.instance.FindInstance(zdo));
            // Object.Destroy bypasses ZNetScene, so the view dies while the wall's ZDO stays. That
            // is the case where the scene must purge the dead view by itself.
            Object.Destroy(muro.gameObject);
            _mundo.Ejecutar("/frames 2");
            // The dead view is gone from the scene's list; the wall's persistent ZDO brings a new one.
            ZNetView nueva = ZNetScene.instance.FindInstance(zdo);
            // A different view now stands for the same ZDO, not the destroyed one.
            Assert.True(nueva != null && !ReferenceEquals(nueva, vista));
            // ZNetScene.Destroy removes the new view together with its ZDO.
            ZNetScene.instance.Destroy(nueva.gameObject);
            _mundo.Ejecutar("/frames 2");
        }
}
}
