using System.Linq;
using PRIRONOR.Core.Npc;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Core's companions (CORE-55 to CORE-66) as the player reaches them in the stand-in world.</summary>
    [Collection("Mundo")]
    public class CoreCompanerosTests
    {
        private readonly Mundo _mundo;
        public CoreCompanerosTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        // A companion as MT Potencias hires one: Aleksander Kalman, once beaten in his duel (the won duel marks his ZDO),
        // follows the player who presses E on him.
        private Character Kalman()
        {
            // A fallen NPC's body lies for minutes: one left by another test within reach would take the E.
            foreach (Ragdoll r in Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None))
                if (Vector3.Distance(r.transform.position, P.transform.position) < 6f) Quitar(r);
            Character k = _mundo.Poner<Character>("/spawn MT_Kalman 2");
            // Set on the ZDO before pressing E, so the interaction hires him.
            k.GetComponent<ZNetView>().GetZDO().Set("mt_kalman_vencido", true);
            // Aims the view at him so /interact reaches him.
            Mundo.Mira(k.gameObject);
            string salida = _mundo.Ejecutar("/interact");
            Assert.True(salida.Contains("Aleksander Kalman follows you."), salida);
            Assert.True(Companeros.De(k).Siguiendo, salida);
            return k;
        }

        private Character Criatura(string prefab, float distancia)
        {
            // Invariant culture so 2.5 prints as "2.5"; a comma would split the /spawn arguments
            // differently.
            return _mundo.Poner<Character>("/spawn " + prefab + " " + distancia.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // Companions let go, creatures and what they left taken away, the party slots freed.
        private void Quitar(params Object[] cosas)
        {
            foreach (Object o in cosas)
            {
                // Accepts a GameObject or any component of one; nulls such as an unset creature
                // are skipped.
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go == null) continue;
                // Let go before being destroyed, so the leader's link drops with him.
                go.GetComponent<CompaneroNpc>()?.Despedir();
                ZNetView v = go.GetComponent<ZNetView>();
                // Networked objects go through their own ZNetView; anything else through the
                // scene.
                if (v != null && v.IsValid()) v.Destroy();
                else ZNetScene.instance.Destroy(go);
            }
            // Two frames let the destruction land before absent companions are counted and freed.
            _mundo.Ejecutar("/frames 2");
            Companeros.LiberarAusentes(P);
            // Healed so damage taken here does not carry into the next test.
            P.Heal(P.GetMaxHealth(), false);
        }

        private static float Distancia(Component a, Component b) => Vector3.Distance(a.transform.position, b.transform.position);

        // CORE-55: the hired companion walks after the leader; the party window (N) makes him wait, regroups him and unlinks him.
        [Fact]
        public void ElCompaneroSigueEsperaSeReagrupaYSeDespide()
        {
            Character k = Kalman();
            CompaneroNpc comp = Companeros.De(k);
            Vector3 antes = P.transform.position;
            try
            {
                _mundo.Ejecutar($"/goto {antes.x + 20f:0} {antes.z:0}", "/wait 8");
                Assert.True(Distancia(k, P) < 8f, "distance " + Distancia(k, P));

                string salida = _mundo.Ejecutar("/key N", "/frames 2", "/click Wait", "/frames 2", "/key Escape");
                Assert.False(comp.Siguiendo, salida);
                Assert.True(comp.Anclado);
                Vector3 puesto = k.transform.position;
                // 10 m the other way puts the player about 30 m from where he was told to wait: he
                // must stay within 8 m of that spot and over 15 m from the player.
                _mundo.Ejecutar($"/goto {antes.x - 10f:0} {antes.z:0}", "/wait 5");
                Assert.True(Vector3.Distance(k.transform.position, puesto) < 8f && Distancia(k, P) > 15f, k.transform.position + " " + puesto);

                salida = _mundo.Ejecutar("/key N", "/frames 2", "/click Follow", "/frames 2");
                Assert.True(comp.Siguiendo, salida);
                // Checked with no wait after Follow: regrouping brings him within 6 m at once.
                Assert.True(Distancia(k, P) < 6f, "distance " + Distancia(k, P));

                // Unlink takes a second, confirming click; a LiderId of 0 means no leader.
                _mundo.Ejecutar("/click Unlink", "/frames 2", "/click Sure? Click again", "/frames 2");
                Assert.Equal(0L, comp.LiderId);
            }
            finally
            {
                if (VentanaGrupo.Abierta) _mundo.Ejecutar("/key Escape");
                Quitar(k);
                _mundo.Ejecutar($"/goto {antes.x:0} {antes.z:0}");
            }
        }

        // CORE-56: an S-rank fighter (CombateNpc, as MT Gremio's adventurers carry it) badly hurt in a fight lights his tōki.
        [Fact]
        public void ElCompaneroMalheridoEnciendeSuToki()
        {
            Character k = Kalman();
            CombateNpc combate = k.gameObject.AddComponent<CombateNpc>();
            combate.RangoFijo = CombateRules.RangoS;
            combate.RolFijo = 0;
            Character g = null;
            try
            {
                // Half health is below the S-rank threshold, like the 0.5 case in the rules test
                // further down.
                k.SetHealth(k.GetMaxHealth() * 0.5f);
                g = Criatura("Greydwarf_Elite", 5f);
                _mundo.Ejecutar("/wait 1");
                Assert.True(combate.EnCombate);
                Assert.True(combate.ToukiActivo);
                // The lit tōki is also written to the ZDO, where other clients read it.
                Assert.True(k.GetComponent<ZNetView>().GetZDO().GetBool("mt_toki_a", false));
            }
            finally { Quitar(g, k); }
        }

        // CORE-57: a monster goes for the companion beside it rather than the player; a companion struck turns on who struck him.
        [Fact]
        public void ElMonstruoPrefiereAlCompaneroYElCompaneroAlQueLePega()
        {
            Character k = Kalman();
            Character g = null;
            try
            {
                g = Criatura("Greydwarf_Elite", 8f);
                // 2 m from the monster, while the player stands about 8 m away.
                k.transform.position = g.transform.position + new Vector3(0f, 0f, 2f);
                _mundo.Ejecutar("/wait 1");
                Assert.Equal(k, ((MonsterAI)g.GetBaseAI()).GetTargetCreature());

                HitData golpe = new HitData();
                golpe.m_damage.m_blunt = 5f;
                golpe.m_point = k.GetCenterPoint();
                // The attacker is set so the companion knows whom to turn on.
                golpe.SetAttacker(g);
                k.Damage(golpe);
                _mundo.Ejecutar("/frames 2");
                Assert.Equal(g, ((MonsterAI)k.GetBaseAI()).GetTargetCreature());
            }
            finally { Quitar(g, k); }
        }

        // CORE-58: the player's sword does nothing to his companion; the companion's blows carry his factor and draw the monster to him.
        [Fact]
        public void NoHayDanoEntreAliadosYElCompaneroPegaConSuFactor()
        {
            Character k = Kalman();
            CompaneroNpc comp = Companeros.De(k);
            Character g = null;
            try
            {
                float vida = k.GetHealth();
                P.AddStamina(P.GetMaxStamina());
                SEMan se = P.GetSEMan();
                // Full stamina and no exhaustion, so the swing is not refused.
                if (se.HaveStatusEffect(PRIRONOR.Core.Mana.SE_Agotamiento.Hash)) se.RemoveStatusEffect(PRIRONOR.Core.Mana.SE_Agotamiento.Hash, true);
                // Thirty frames let the sword finish being equipped before the swing.
                string salida = _mundo.Ejecutar("/equip SwordIron", "/frames 30", "/attack");
                Assert.True(salida.Contains("Attacked MT_Kalman"), salida);
                Assert.Equal(vida, k.GetHealth());

                g = Criatura("Greydwarf_Elite", 10f);
                float sencillo = Golpe(k, g);
                comp.MultDanoRol = 2f;
                // Doubling the role multiplier doubles the landed blow: 7 becomes 14.
                Assert.Equal(2f * sencillo, Golpe(k, g), 2);
                Assert.Equal(k, ((MonsterAI)g.GetBaseAI()).GetTargetCreature());
            }
            finally
            {
                comp.MultDanoRol = 1f;
                ItemDrop.ItemData arma = P.GetCurrentWeapon();
                if (arma != null && arma.m_shared.m_name == "$item_swordiron") P.UnequipItem(arma);
                P.GetInventory().RemoveItem("$item_swordiron", P.GetInventory().CountItems("$item_swordiron"));
                Quitar(g, k);
            }
        }

        // A landed blunt blow of 10 from one on the other: the health it took.
        private static float Golpe(Character de, Character a)
        {
            float antes = a.GetHealth();
            HitData golpe = new HitData();
            golpe.m_damage.m_blunt = 10f;
            golpe.m_point = a.GetCenterPoint();
            golpe.SetAttacker(de);
            a.Damage(golpe);
            // The health actually lost, after his resistances.
            return antes - a.GetHealth();
        }

        // CORE-59: resting by a fire, the hungry companion with meat cooks it, heals the party 30 % and leaves cooked meat.
        [Fact]
        public void ElCompaneroHambrientoCocinaJuntoAlFuego()
        {
            Character k = Kalman();
            ZDO z = k.GetComponent<ZNetView>().GetZDO();
            // Hungry, with one piece of meat to cook.
            z.Set("mt_hambre", 0.8f);
            z.Set("mt_carne", 1);
            k.SetHealth(k.GetMaxHealth() * 0.5f);
            GameObject fuego = null;
            try
            {
                fuego = _mundo.Poner<Fireplace>("/place fire_pit").gameObject;
                // Forty seconds to start cooking; the 22 below to finish.
                string salida = _mundo.Ejecutar("/wait 40");
                Assert.True(salida.Contains("I'll cook something."), salida);
                salida = _mundo.Ejecutar("/wait 22");
                Assert.True(salida.Contains("Have some "), salida);
                Assert.Equal(0, z.GetInt("mt_carne", 0));
                // Half health plus the 30 % heal gives 0.8; 0.79 leaves room for rounding.
                Assert.True(k.GetHealthPercentage() >= 0.79f, "health " + k.GetHealthPercentage());
            }
            finally
            {
                // Cooked meat left on the ground is matched by prefab name prefix.
                foreach (ItemDrop d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.name.StartsWith("CookedDeerMeat") || d.name.StartsWith("CookedMeat")))
                    ZNetScene.instance.Destroy(d.gameObject);
                Quitar(fuego, k);
            }
        }

        // CORE-60: a companion below 40 % health takes a healing mead's effect, which heals him over its time.
        [Fact]
        public void ElCompaneroMalheridoBebeHidromiel()
        {
            Character k = Kalman();
            try
            {
                // 30 % is under the 40 % mark.
                k.SetHealth(k.GetMaxHealth() * 0.3f);
                _mundo.Ejecutar("/wait 1");
                Assert.True(k.GetSEMan().HaveStatusEffect("Potion_health_minor".GetStableHashCode()));
                float vida = k.GetHealth();
                _mundo.Ejecutar("/wait 4");
                // More than 15 health back within 4 seconds.
                Assert.True(k.GetHealth() > vida + 15f, vida + " -> " + k.GetHealth());
            }
            finally { Quitar(k); }
        }

        // CORE-61: with Alt held, a hotbar key uses the item on the companion looked at: he asks first, then the mead goes into his backpack.
        [Fact]
        public void DarUnObjetoAlCompaneroPideConfirmacionYLoGuardaEnSuMochila()
        {
            Character k = Kalman();
            MochilaNpc mochila = k.GetComponent<MochilaNpc>();
            Inventory inv = P.GetInventory();
            int tenia = inv.CountItems("$item_meadhealthminor");
            inv.RemoveItem("$item_meadhealthminor", tenia);   // one mead alone, given back afterwards
            try
            {
                int pociones = mochila.Pociones;
                _mundo.Ejecutar("/give MeadHealthMinor");
                ItemDrop.ItemData hidromiel = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_meadhealthminor");
                // Moved to a free slot of the hotbar row, as the player drags it in the inventory.
                int casilla = Enumerable.Range(0, 8).First(x => inv.GetItemAt(x, 0) == null);
                // Row 0 is the hotbar; column x is key Alpha(x + 1), so column 0 is Alpha1.
                hidromiel.m_gridX = casilla;
                hidromiel.m_gridY = 0;
                Mundo.Mira(k.gameObject);
                // Alt is held while the key is pressed, so the item is offered to him instead of
                // used.
                string pantalla = _mundo.Ejecutar("/hold LeftAlt", "/key Alpha" + (casilla + 1), "/release LeftAlt", "/frames 2", "/screen");
                Assert.Contains("Give an item", pantalla);
                string salida = _mundo.Ejecutar("/click Give");
                Assert.True(salida.Contains("Aleksander Kalman takes the "), salida);
                Assert.Equal(pociones + 1, mochila.Pociones);
                Assert.Equal(0, inv.CountItems("$item_meadhealthminor"));
            }
            finally
            {
                inv.RemoveItem("$item_meadhealthminor", inv.CountItems("$item_meadhealthminor"));
                if (tenia > 0) _mundo.Ejecutar("/give MeadHealthMinor " + tenia);
                Quitar(k);
            }
        }

        // CORE-61: a hired hand (MT Gremio's mercenaries) is paid his week from the leader's coins; unpaid, he waits.
        [Fact]
        public void ElMercenarioCobraSuSemanaOSeQuedaEsperando()
        {
            Character k = Kalman();
            MochilaNpc mochila = k.GetComponent<MochilaNpc>();
            mochila.Mercenario = true;
            ZDO z = k.GetComponent<ZNetView>().GetZDO();
            Inventory inv = P.GetInventory();
            int monedas = inv.CountItems("$item_coins");
            inv.RemoveItem("$item_coins", monedas);
            try
            {
                int semana = MochilaRules.SueldoSemana(mochila.SueldoDia());
                // Exactly one week's wage; the wait lets the first payment time be stamped.
                _mundo.Ejecutar("/give Coins " + semana, "/wait 6");
                Assert.NotEqual(0L, z.GetLong("mt_pago_t", 0L));
                z.Set("mt_pago_t", (long)ZNet.instance.GetTimeSeconds() - 12700L);   // a week ago
                int oro = mochila.Oro;
                string salida = _mundo.Ejecutar("/wait 6");
                Assert.True(salida.Contains($"is paid {semana} coins."), salida);
                Assert.Equal(oro + semana, mochila.Oro);

                // The coins were all paid out above, so this week goes unpaid and he waits.
                z.Set("mt_pago_t", (long)ZNet.instance.GetTimeSeconds() - 12700L);
                salida = _mundo.Ejecutar("/wait 6");
                Assert.True(salida.Contains($"waits: you owe {semana} coins of wages."), salida);
                Assert.False(Companeros.De(k).Siguiendo);
            }
            finally
            {
                inv.RemoveItem("$item_coins", inv.CountItems("$item_coins"));
                if (monedas > 0) _mundo.Ejecutar("/give Coins " + monedas);
                Quitar(k);
            }
        }

        // CORE-62: the server parks a following companion whose leader is gone in limbo, and wakes him beside the leader who returns
        // (the stand-in has one player: the leader's going is his id on the companion changing).
        [Fact]
        public void ElCompaneroDeUnLiderAusenteDuermeEnElLimboYDespiertaASuLado()
        {
            Character k = Kalman();
            ZDO z = k.GetComponent<ZNetView>().GetZDO();
            try
            {
                _mundo.Ejecutar("/wait 3");
                // Three seconds are enough for a rest key to appear in the player's data.
                Assert.Contains(P.m_customData.Keys, c => c.StartsWith("mt_descanso_"));
                z.Set("mt_npc_lider", 12345L);   // his leader, another player, has left the server
                _mundo.Ejecutar("/wait 3");
                Assert.True(z.GetBool("mt_npc_descanso", false));
                // Within 100 m of the limbo point.
                Assert.True(Vector3.Distance(k.transform.position, Descanso.Limbo) < 100f, k.transform.position.ToString());

                z.Set("mt_npc_lider", P.GetPlayerID());   // and comes back
                _mundo.Ejecutar("/wait 3");
                Assert.False(z.GetBool("mt_npc_descanso", false));
                // Woken for the leader: the mark his body, loaded again by the leader's client, reads to stand beside him.
                Assert.True(z.GetBool("mt_npc_despierta", false));
            }
            finally { Quitar(k); }
        }

        // CORE-63: followers land beside the player after a teleport; the player takes no damage just after landing.
        [Fact]
        public void LosSeguidoresLleganTrasElViajeYElJugadorNoRecibeDanoAlLlegar()
        {
            Character k = Kalman();
            Vector3 antes = P.transform.position;
            Character g = null;
            try
            {
                // A 300 m jump, far enough to count as a teleport.
                _mundo.Ejecutar($"/goto {antes.x + 300f:0} {antes.z:0}");
                float vida = P.GetHealth();
                HitData golpe = new HitData();
                golpe.m_damage.m_blunt = 5f;
                golpe.m_point = P.GetCenterPoint();
                // A hit just after landing leaves health unchanged.
                P.Damage(golpe);
                Assert.Equal(vida, P.GetHealth());
                _mundo.Ejecutar("/wait 2");
                Assert.True(Distancia(k, P) < 6f, "distance " + Distancia(k, P));
            }
            finally
            {
                Quitar(g, k);
                _mundo.Ejecutar($"/goto {antes.x:0} {antes.z:0}");
            }
        }

        // CORE-64: a fallen companion leaves a body that keeps his name, lasts the set time and drops nothing.
        [Fact]
        public void ElCompaneroCaidoDejaUnCuerpoConSuNombre()
        {
            Character k = Kalman();
            Ragdoll cuerpo = null;
            try
            {
                HitData golpe = new HitData();
                // Ten times his maximum health, so no armour keeps him alive.
                golpe.m_damage.m_blunt = k.GetMaxHealth() * 10f;
                golpe.m_point = k.GetCenterPoint();
                k.Damage(golpe);
                _mundo.Ejecutar("/frames 2");
                // The body nearest the player is taken as his.
                cuerpo = Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).OrderBy(r => Vector3.Distance(r.transform.position, P.transform.position)).First();
                Assert.False(cuerpo.m_dropItems);
                Assert.Equal(PRIRONOR.Core.CoreConfig.DuracionCadaverNpc.Value, cuerpo.m_ttl);
                Assert.True(cuerpo.GetComponent<ZNetView>().GetZDO().GetBool("mt_cadaver", false));
                Assert.Contains("Aleksander Kalman", cuerpo.GetComponent<CadaverNpcHover>().GetHoverText());
            }
            finally { Quitar(cuerpo, k); }
        }

        // CORE-65: while the leader stands idle, the companion finds something to do.
        [Fact]
        public void ConElLiderQuietoElCompaneroSeEntretiene()
        {
            Character k = Kalman();
            OcioNpc ocio = k.GetComponent<OcioNpc>();
            try
            {
                bool ocupado = false;
                // Polled once a second for up to 30 seconds, stopping as soon as he is busy.
                for (int i = 0; i < 30 && !ocupado; i++)
                {
                    _mundo.Ejecutar("/wait 1");
                    ocupado = ocio.Activo;
                }
                Assert.True(ocupado);
            }
            finally { Quitar(k); }
        }

        // CORE-65: with the leader sitting on a bench, his companion sits on the free bench beside it; with the leader on a
        // Karve's deck, he boards and takes one of its seats.
        [Fact]
        public void ElCompaneroSeSientaEnElBancoLibreYSeSientaABordo()
        {
            Vector3 antes = P.transform.position;
            _mundo.Ejecutar($"/goto {antes.x + 40f:0} {antes.z:0}");
            Character k = Kalman();
            Chair a = null, b = null;
            Ship barco = null;
            try
            {
                a = _mundo.Poner<Chair>("/place piece_bench01");
                _mundo.Ejecutar($"/goto {antes.x + 42f:0} {antes.z:0}");
                b = _mundo.Poner<Chair>("/place piece_bench01");
                // Invariant formatting keeps "." as the decimal point in /goto.
                _mundo.Ejecutar(System.FormattableString.Invariant($"/goto {a.transform.position.x} {a.transform.position.z}"));
                Mundo.Mira(a.gameObject);
                _mundo.Ejecutar("/interact", "/wait 8");
                Assert.True(P.IsSitting());
                // Within 0.1 m of the free bench's attach point counts as seated there.
                Assert.True(Vector3.Distance(k.transform.position, b.m_attachPoint.position) < 0.1f, k.transform.position + " " + b.m_attachPoint.position);
                // Moving forward stands the player up.
                _mundo.Ejecutar("/hold W", "/frames 2", "/release W");
                Assert.False(P.IsAttached());

                _mundo.Ejecutar($"/goto {antes.x + 40f:0} {antes.z + 20f:0}");
                barco = _mundo.Poner<Ship>("/place Karve");
                _mundo.Ejecutar(System.FormattableString.Invariant($"/goto {barco.transform.position.x} {barco.transform.position.z}"), "/wait 2");
                Assert.Same(barco, P.GetStandingOnShip());
                Assert.Contains(barco.GetComponentsInChildren<Chair>(), s => Vector3.Distance(k.transform.position, s.m_attachPoint.position) < 0.1f);
            }
            finally
            {
                if (P.IsAttached()) _mundo.Ejecutar("/hold W", "/frames 2", "/release W");
                Quitar(a, b, barco, k);
                _mundo.Ejecutar($"/goto {antes.x:0} {antes.z:0}");
            }
        }

        // CORE-66: the creature prefab MT Potencias registers is made a human NPC: the player's body, a look, a backpack with gold and meads.
        [Fact]
        public void ElPrefabHumanizadoTieneCuerpoMochilaYOro()
        {
            // Checked on the registered prefab before any spawn.
            GameObject prefab = ZNetScene.instance.GetPrefab("MT_Kalman");
            Assert.NotNull(prefab.GetComponent<AparienciaNpc>());
            Assert.Equal(Oficio.Espadero, prefab.GetComponent<MochilaNpc>().Oficio);

            Character k = Kalman();
            try
            {
                _mundo.Ejecutar("/frames 2");
                MochilaNpc mochila = k.GetComponent<MochilaNpc>();
                // 200 gold and 2 meads, read two frames after he appears.
                Assert.Equal(200, mochila.Oro);
                Assert.Equal(2, mochila.Pociones);
            }
            finally { Quitar(k); }
        }

        // ---- The rules classes ----

        [Fact]
        public void CombateReaccionaSegunPerfilYElBloqueoRestaSuPoder()
        {
            PerfilCombate s = CombateRules.Perfil(CombateRules.RangoS, 0, EspecialidadCombate.Ninguna, 1f);
            // Guard needs a shield, or a weapon at close range; a dodge needs its wait over.
            Assert.Equal(ReaccionCombate.Guardia, CombateRules.Reaccionar(s, 0f, 0f, true, true, false, true));
            Assert.Equal(ReaccionCombate.Esquiva, CombateRules.Reaccionar(s, 0f, 0f, false, true, false, true));
            Assert.Equal(ReaccionCombate.Nada, CombateRules.Reaccionar(s, 0f, 0f, false, true, false, false));
            Assert.Equal(ReaccionCombate.Nada, CombateRules.Reaccionar(null, 0f, 0f, true, true, true, true));

            // A blow of 40 against a block of 10: 30 gets through, 30/40 = 0.75, and the guard
            // breaks.
            Assert.Equal(0.75f, CombateRules.DanoTrasBloqueo(40f, 10f, out bool rota), 3);
            Assert.True(rota);
            // A block of 50 stops all 40 and holds.
            Assert.Equal(0f, CombateRules.DanoTrasBloqueo(40f, 50f, out rota));
            Assert.False(rota);

            // Tōki: only ranks A and S, in a fight, below their threshold, once ready.
            Assert.True(CombateRules.EnciendeToki(s, 0.5f, true, 10f, 0f));
            Assert.False(CombateRules.EnciendeToki(s, 0.5f, false, 10f, 0f));
            // At 90 % health he is above the threshold.
            Assert.False(CombateRules.EnciendeToki(s, 0.9f, true, 10f, 0f));
            // Rank 2 is below A, so never.
            Assert.False(CombateRules.EnciendeToki(CombateRules.Perfil(2, 0, EspecialidadCombate.Ninguna, 1f), 0.1f, true, 10f, 0f));
        }

        [Fact]
        public void PocionSoloBajoElUmbralYSinLiderConTragosContados()
        {
            // The third number is the time since the last drink, the fourth the wait: 100 ≥ 50 may
            // drink, 40 may not.
            Assert.True(PocionRules.Beber(0.3f, PocionRules.Umbral, 100f, 50f));
            Assert.False(PocionRules.Beber(0.5f, PocionRules.Umbral, 100f, 50f));
            Assert.False(PocionRules.Beber(0f, PocionRules.Umbral, 100f, 50f));   // dead
            Assert.False(PocionRules.Beber(0.3f, PocionRules.Umbral, 40f, 50f));  // still waiting
            Assert.True(PocionRules.QuedanTragos(true, 99));
            // With no leader, the drinks run out at TragosSinLider.
            Assert.False(PocionRules.QuedanTragos(false, PocionRules.TragosSinLider));
            Assert.Equal("MeadHealthMinor", PocionRules.Hidromiel(0));
            // Tier 0 gives the minor mead, tier 6 the major.
            Assert.Equal("MeadHealthMajor", PocionRules.Hidromiel(6));
        }

        [Fact]
        public void FuerzaCreceConElMundoSinBajarDeUnoNiPasarDeOcho()
        {
            Assert.Equal(1f, FuerzaRules.Factor(0, 4, 0f));
            // No world progress and 100 on the last argument gives 1.25.
            Assert.Equal(1.25f, FuerzaRules.Factor(0, 0, 100f), 3);
            Assert.True(FuerzaRules.Factor(6, 4, 0f) > 1f);
            Assert.True(FuerzaRules.Factor(7, 0, 100f) <= FuerzaRules.FactorMaximo);
            // A 1 % change does not count as notable.
            Assert.False(FuerzaRules.CambioNotable(1f, 1.01f));
        }

        [Fact]
        public void ElCadaverDuraLoAjustadoEntreDiezSegundosYUnDia()
        {
            // Zero stays zero; 3 is raised to the minimum, a million cut to the maximum.
            Assert.Equal(0f, CadaverRules.DuracionSegundos(0f));
            Assert.Equal(CadaverRules.DuracionMinima, CadaverRules.DuracionSegundos(3f));
            Assert.Equal(CadaverRules.DuracionMaxima, CadaverRules.DuracionSegundos(1e6f));
            // Only some flag combinations count as a humanoid NPC: all true fails, all false
            // fails, only the fourth passes.
            Assert.False(CadaverRules.EsNpcHumanoide(true, true, true, true, true));
            Assert.False(CadaverRules.EsNpcHumanoide(false, false, false, false, false));
            Assert.True(CadaverRules.EsNpcHumanoide(false, false, false, true, false));
        }

        [Fact]
        public void ElViajeProtegeHastaUnSegundoTrasVerseYRecuperaAlLejano()
        {
            Assert.True(PRIRONOR.Core.ViajeRules.Protegido(true, false, -1f, 0f));
            // Protected until one second after being seen: seen at 10, still protected at 10.5,
            // not at 11.5.
            Assert.True(PRIRONOR.Core.ViajeRules.Protegido(false, true, 10f, 10.5f));
            Assert.False(PRIRONOR.Core.ViajeRules.Protegido(false, true, 10f, 11.5f));
            Assert.False(PRIRONOR.Core.ViajeRules.Protegido(false, false, -1f, 0f));
            Assert.True(PRIRONOR.Core.ViajeRules.RecuperarAusente(true, false, 30000f));
            Assert.False(PRIRONOR.Core.ViajeRules.RecuperarAusente(true, true, 30000f));
            // A NaN distance never brings an absent follower back.
            Assert.False(PRIRONOR.Core.ViajeRules.RecuperarAusente(true, false, float.NaN));
        }
    }
}
