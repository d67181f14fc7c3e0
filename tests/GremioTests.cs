/*
 * Drives the Guild features end to end through the shared game world's console, and asserts on the
 * text each command returns. Every test acts on the local player. Most tests run inside an Escena,
 * which moves the player to a spot of its own at z = −700 with a distinct x and makes them a Guild
 * member. When an Escena is disposed, it destroys what was spawned or built there and puts back
 * the player's data, bag, weapon, position and vitals. Tests place the Guild pieces they need, aim
 * at them with Mundo.Mira and then click through the screens, while Truco wraps the spawn commands
 * that need dev mode.
 */
using System.Linq;
using PRIRONOR.Gremio.Quests;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Gremio: the Guild's status and ranking reports from the console.</summary>
    [Collection("Mundo")]
    public class GremioTests
    {
        /// <summary>
        /// The world fixture that xUnit hands to every test in the "Mundo" collection; its Ejecutar
        /// runs console or scripted input lines and returns their output as one string.
        /// </summary>
        private readonly Mundo _mundo;
        public GremioTests(Mundo mundo) { _mundo = mundo; }

        /// <summary>
        /// Every test reads and changes this single local player, so each one must leave it as it
        /// found it.
        /// </summary>
        private static Player P => Player.m_localPlayer;

        [Fact]
        public void GRE01_EstadoMuestraRangoPuntosYContratos()
        {
            // The status report is checked against the live rank and points, so it passes at any
            // score, but it expects the player to hold no contract when the test starts.
            string salida = _mundo.Ejecutar("gremio_status");
            Assert.Contains("=== ESTADO DEL GREMIO ===", salida);
            // The expected line is built from the same two lookups the report is assumed to use,
            // e.g. "Rango: F | Puntos: 0" for a fresh player.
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
            // Outside the Guild, the player's own row must not carry the " *" marker.
            Assert.DoesNotContain(P.GetPlayerName() + " *", fuera);

            // Membership is read before joining, so the finally block only undoes a join this test
            // made.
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
                // Removing this key is how the test takes the player back out of the Guild. A
                // player who was already a member keeps it.
                if (!eraMiembro) P.m_customData.Remove("mt_gremio_miembro");
            }
        }

        // ---- The Guild's jobs as a player reaches them ----

        /// <summary>A spot of the world for one test: the player goes there as a Guild member, and everything comes back
        /// afterwards (position, the player's saved data, the bag, pieces and creatures left around, the board and mail windows).</summary>
        private sealed class Escena : System.IDisposable
        {
            /// <summary>
            /// The world fixture, used in Dispose to travel back.
            /// </summary>
            private readonly Mundo _m;
            /// <summary>
            /// Where the player stood before the test, restored last in Dispose.
            /// </summary>
            private readonly UnityEngine.Vector3 _pos;
            /// <summary>
            /// A copy, not a reference, of the saved data, so changes the test makes to
            /// P.m_customData do not reach it.
            /// </summary>
            private readonly System.Collections.Generic.Dictionary<string, string> _datos;
            /// <summary>
            /// Stack size per item object. Dispose uses it to tell old items from new ones and to
            /// reset the counts of the old.
            /// </summary>
            private readonly System.Collections.Generic.Dictionary<ItemDrop.ItemData, int> _bolsa = new System.Collections.Generic.Dictionary<ItemDrop.ItemData, int>();
            private readonly ItemDrop.ItemData _arma;
            /// <summary>
            /// Stored as fractions of their maxima, not as absolute values, because the maxima can
            /// change while the test runs.
            /// </summary>
            private readonly float _salud, _aguante, _mana;
            /// <summary>
            /// The landing point after the goto. Dispose clears creatures within 40 m and pieces
            /// within 20 m of it.
            /// </summary>
            public readonly UnityEngine.Vector3 Sitio;

            public Escena(Mundo m, float x, float z, bool miembro = true)
            {
                _m = m;
                // Every capture happens before the goto and before joining, so Dispose restores
                // the state from before the scene.
                _pos = P.transform.position;
                _datos = new System.Collections.Generic.Dictionary<string, string>(P.m_customData);
                foreach (ItemDrop.ItemData i in P.GetInventory().GetAllItems()) _bolsa[i] = i.m_stack;
                _arma = P.GetCurrentWeapon();
                // For example, 60 health of a 120 maximum is stored as 0.5 and later restored as
                // 75 if the maximum has become 150.
                _salud = P.GetHealth() / P.GetMaxHealth(); _aguante = P.GetStamina() / P.GetMaxStamina();
                // A player with no eitr maximum would divide by zero, so 0 is stored instead.
                _mana = P.GetMaxEitr() > 0f ? P.GetEitr() / P.GetMaxEitr() : 0f;
                // Invariant culture keeps a '.' decimal point; in a comma locale, −700.5 would
                // otherwise print as "-700,5" and break the command.
                _m.Ejecutar("/goto " + x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Sitio = P.transform.position;
                // Joining comes last so that _datos holds the membership state from before the
                // scene.
                if (miembro) Afiliacion.Ingresar(P);
            }

            public void Dispose()
            {
                // Open windows are closed first, so no screen from this test is still up when the
                // next one starts.
                if (VentanaTablon.Abierta) VentanaTablon.Cerrar();
                if (PRIRONOR.Gremio.Correo.VentanaCorreo.Abierta) PRIRONOR.Gremio.Correo.VentanaCorreo.Cerrar();
                if (PRIRONOR.Dialogos.Rueda.RuedaConversacion.Abierta) PRIRONOR.Dialogos.Rueda.RuedaConversacion.Cerrar();
                // The list is copied before the loop because destroying characters while walking
                // the live collection would change it.
                foreach (Character c in new System.Collections.Generic.List<Character>(Character.GetAllCharacters()))
                {
                    if (c == null || c is Player || UnityEngine.Vector3.Distance(c.transform.position, Sitio) > 40f) continue;
                    var comp = c.GetComponent<PRIRONOR.Core.Npc.CompaneroNpc>();
                    // A hired companion is dismissed before its object is destroyed.
                    if (comp != null && comp.LiderId != 0) comp.Despedir();
                    ZNetScene.instance.Destroy(c.gameObject);
                }
                var piezas = new System.Collections.Generic.List<Piece>();
                // Everything the test built within 20 m of Sitio is destroyed, including any piece
                // that was already standing there.
                Piece.GetAllPiecesInRadius(Sitio, 20f, piezas);
                foreach (Piece pz in piezas) ZNetScene.instance.Destroy(pz.gameObject);
                Inventory inv = P.GetInventory();
                // A snapshot again, because RemoveItem changes the inventory being walked.
                foreach (ItemDrop.ItemData i in new System.Collections.Generic.List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    // Items that existed before get their old stack size back, undoing what the
                    // test used or gave away; only items new since the scene are unequipped and
                    // removed.
                    if (_bolsa.TryGetValue(i, out int n)) { i.m_stack = n; continue; }
                    if (P.IsItemEquiped(i)) P.UnequipItem(i, false);
                    inv.RemoveItem(i);
                }
                // Old items that left the bag entirely, for example by being given away, are put
                // back.
                foreach (var kv in _bolsa) if (!inv.ContainsItem(kv.Key)) inv.AddItem(kv.Key);
                // The weapon from before the scene is equipped again, if it is still in the bag
                // and not already equipped.
                if (_arma != null && inv.ContainsItem(_arma) && !P.IsItemEquiped(_arma)) P.EquipItem(_arma, false);
                // The saved data is cleared and refilled rather than merged, so any key the test
                // added is also gone.
                P.m_customData.Clear();
                foreach (var kv in _datos) P.m_customData[kv.Key] = kv.Value;
                // Runs after the data restore, so it sees the player's original data.
                PRIRONOR.Core.Npc.Companeros.LiberarAusentes(P);
                // The two frames let the destroys and the data restore settle before the player
                // travels home.
                _m.Ejecutar("/frames 2", "/goto " + _pos.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " "
                    + _pos.z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // The body as full as it came: what the creatures of the test took or the saved data changed.
                P.SetHealth(_salud * P.GetMaxHealth());
                float aguante = _aguante * P.GetMaxStamina(), mana = _mana * P.GetMaxEitr();
                // Stamina and eitr have no setters here, so the gap is added or used up to reach
                // the stored fraction.
                if (P.GetStamina() < aguante) P.AddStamina(aguante - P.GetStamina()); else P.UseStamina(P.GetStamina() - aguante);
                if (P.GetEitr() < mana) P.AddEitr(mana - P.GetEitr()); else P.UseEitr(P.GetEitr() - mana);
            }
        }

        /// <summary>
        /// The player's coin count, read fresh at each use, so a before and after pair gives the
        /// amount paid or received.
        /// </summary>
        private static int Monedas => P.GetInventory().CountItems("Coins");

        // The dev commands on for a cheat command, as they were afterwards.
        private string Truco(string linea)
        {
            // The same command is run twice, once before and once after, so it has to flip dev
            // mode each time; both runs are skipped if dev mode was already on.
            bool antes = Terminal.m_cheat;
            if (!antes) _mundo.Ejecutar("devcommands");
            try { return _mundo.Ejecutar(linea); }
            finally { if (!antes) _mundo.Ejecutar("devcommands"); }
        }

        // GRE-01
        [Fact]
        public void Gre01_LasPiezasDelGremioSeConstruyenYElEstandarteSoloJuntoAUnCirculo()
        {
            using (new Escena(_mundo, -700f, -700f))
            {
                // Ten Guild pieces, each of which must be placeable on open ground with no extra
                // condition.
                foreach (string pieza in new[] { "MT_TablonGremio", "MT_BuzonGremio", "MT_TiendaArmasGremio", "MT_PuestoMercadoGremio",
                    "MT_Gremio_cofre", "MT_Gremio_armero", "MT_Gremio_litera", "MT_Gremio_brasero", "MT_Gremio_barril", "MT_Gremio_carpa" })
                {
                    string salida = _mundo.Ejecutar("/place " + pieza);
                    Assert.Contains("Placed " + pieza + " at", salida);
                }
                // This test places no circle, so the banner's 10 m rule must refuse it with both
                // messages.
                string estandarte = _mundo.Ejecutar("/place MT_EstandarteGuardia");
                Assert.Contains("The Guild Banner must stand within 10 m of a circle you activated or sold.", estandarte);
                Assert.Contains("Cannot place MT_EstandarteGuardia here.", estandarte);
            }
        }

        // GRE-02
        [Fact]
        public void Gre02_UnContratoDelTablonSeAceptaSeCazaYSeCobra()
        {
            using (var e = new Escena(_mundo, -660f, -700f))
            {
                // A game day here is 1800 seconds of world time, so for example 5400 s gives day
                // 3. The proof decision depends on this day number, and so can change from one day
                // to the next.
                long dia = (long)(ZNet.instance.GetTimeSeconds() / 1800d);
                bool pruebas = ContratosRules.PidePruebas("q_boar_5", dia, 60);
                // The base reward is 30 gold and 20 points; the rules then adjust it when proofs
                // are required. The expected label and payouts are computed the same way.
                int oro = ContratosRules.Oro(30, pruebas), puntos = ContratosRules.Puntos(20, pruebas);
                int puntosAntes = GuildQuestManager.GetPlayerPoints(P), monedasAntes = Monedas;

                Piece tablon = _mundo.Poner<Piece>("/place MT_TablonGremio");
                Mundo.Mira(tablon.gameObject);
                // Opens the board, selects the boar contract and dumps the screen labels.
                string salida = _mundo.Ejecutar("/interact", "/click Boar cull", "/screen");
                Assert.Contains("Label: Guild Notice Board", salida);
                Assert.Contains("Label: Rank F · " + oro + " gold · " + puntos + " points", salida);
                salida = _mundo.Ejecutar("/click Accept", "/key Escape");
                Assert.Contains("Contract accepted: Boar cull.", salida);

                _mundo.Ejecutar("/equip SwordIron");
                string caza = "";
                for (int i = 0; i < 5; i++) caza += _mundo.Ejecutar("/spawn Boar 1", "/attack", "/wait 2");
                salida = _mundo.Ejecutar("gremio_status");
                // With proofs, the contract stays open until they are handed in at the board.
                // Without proofs, it closes by itself and the reward arrives as a letter.
                if (pruebas)
                {
                    Assert.True(salida.Contains("Contrato: Boar cull (5/5, pruebas 3/3)"), caza + salida);
                    Mundo.Mira(tablon.gameObject);
                    salida = _mundo.Ejecutar("/interact", "/click Boar cull", "/click Hand in proofs");
                    Assert.Contains("Reward claimed: " + oro + " gold and " + puntos + " points.", salida);
                    // Coins are only checked on the proof path; on the mail path the gold stays in
                    // the letter until it is collected.
                    Assert.Equal(monedasAntes + oro, Monedas);
                }
                else
                {
                    Assert.Contains("Sin contratos", salida);
                    Assert.Contains(PRIRONOR.Gremio.Correo.Buzon.Cartas(P), c => c.Tipo == PRIRONOR.Gremio.Correo.CorreoRules.Tipo.ContratoCumplido && c.Oro == oro);
                }
                // Points arrive on either path.
                Assert.Equal(puntosAntes + puntos, GuildQuestManager.GetPlayerPoints(P));
                Assert.Contains("Sin contratos", _mundo.Ejecutar("gremio_status"));
            }
        }

        // GRE-02: a contract abandoned on the board costs points.
        [Fact]
        public void Gre02_AbandonarUnContratoCuestaPuntos()
        {
            using (new Escena(_mundo, -620f, -700f))
            {
                // Starting at a known 100 points makes the fine visible as a drop below 100.
                P.m_customData[GuildQuestManager.KeyPoints] = "100";
                Mundo.Mira(_mundo.Poner<Piece>("/place MT_TablonGremio").gameObject);
                // Selects, accepts, selects the same contract again and asks to abandon it. The
                // confirmation is still open afterwards.
                _mundo.Ejecutar("/interact", "/click Neck hunt", "/click Accept", "/click Neck hunt", "/click Abandon");
                string salida = _mundo.Ejecutar("/screen");
                // The confirmation text warns about Guild points before anything is lost.
                Assert.Contains("Guild points.", salida);
                salida = _mundo.Ejecutar("/click Yes, abandon");
                Assert.Contains("Contract abandoned: Neck hunt. Fine: ", salida);
                Assert.True(GuildQuestManager.GetPlayerPoints(P) < 100);
                Assert.Contains("Sin contratos", _mundo.Ejecutar("gremio_status"));
            }
        }

        // GRE-02: gremio_claim pays a finished contract without proofs that the mail could not take.
        [Fact]
        public void Gre02_GremioClaimCobraElContratoSinPruebasAcabado()
        {
            using (new Escena(_mundo, -580f, -700f))
            {
                int monedas = Monedas, puntos = GuildQuestManager.GetPlayerPoints(P);
                // Contracts are stored as ';'-separated entries of an id and numeric fields, the
                // first of which is the kill count. Here the entry is written directly at 5 of 5
                // kills.
                P.m_customData["mt_guild_contracts"] = "q_boar_5:5:0:0";
                string salida = _mundo.Ejecutar("gremio_claim");
                // 30 gold and 20 points, which are the base amounts of the boar contract.
                Assert.Contains("Reward claimed: 30 gold and 20 points.", salida);
                Assert.Equal(monedas + 30, Monedas);
                Assert.Equal(puntos + 20, GuildQuestManager.GetPlayerPoints(P));
                // After the echo of the command is removed, a second claim prints nothing, so the
                // contract paid only once.
                Assert.Equal("", _mundo.Ejecutar("gremio_claim").Replace("> gremio_claim", "").Trim());
            }
        }

        // GRE-03
        [Fact]
        public void Gre03_UnAnuncioDeTrabajoSePublicaConElPagoPorAdelantadoYSeRetira()
        {
            using (new Escena(_mundo, -540f, -700f))
            {
                // Fifty coins is enough to cover the 20-coin price of the notice.
                _mundo.Ejecutar("/give Coins 50");
                Mundo.Mira(_mundo.Poner<Piece>("/place MT_TablonGremio").gameObject);
                int monedas = Monedas;
                // Walks the posting screens: job board, new notice, hiring, and woodcutting as the
                // job.
                _mundo.Ejecutar("/interact", "/click Job board", "/click New notice", "/click Hiring", "/click Woodcutting");
                string salida = _mundo.Ejecutar("/click Post", "/screen");
                Assert.Contains("Label: Notice posted.", salida);
                // Posting takes 20 coins from the bag straight away.
                Assert.Equal(monedas - 20, Monedas);
                // Captures the rest of the label that starts "Job offer <player name>", up to the
                // end of its line. With no match, Groups[1] is empty, which the next assert
                // catches.
                string papel = System.Text.RegularExpressions.Regex.Match(salida, "Label: (Job offer " + P.GetPlayerName() + "[^\\r\\n]*)").Groups[1].Value;
                Assert.NotEqual("", papel);
                salida = _mundo.Ejecutar("/click " + papel, "/screen");
                Assert.Contains("Label: Hiring: Woodcutting", salida);
                Assert.Contains("Label: Open (paid in advance)", salida);
                salida = _mundo.Ejecutar("/click Withdraw", "/screen");
                Assert.Contains("Label: Notice withdrawn.", salida);
                // The deposit comes back through the board's balance a few seconds later.
                salida = _mundo.Ejecutar("/wait 8");
                Assert.Contains("You receive 20 gold from the job board.", salida);
                // After the refund, the coin count is back where it was before posting.
                Assert.Equal(monedas, Monedas);
            }
        }

        // GRE-05
        [Fact]
        public void Gre05_UnaExpedicionSePagaYVuelveConCarta()
        {
            using (new Escena(_mundo, -460f, -700f))
            {
                // Eikthyr's altar, where the world's generation left it; the Guild asks the world for its places again.
                UnityEngine.Vector3 altar = ZoneSystem.instance.GetLocationList().First(l => l.m_location.m_prefabName == "Eikthyrnir").m_position;
                _mundo.Ejecutar("/wait 6");     // the world answers one question every 5 s
                // The private static fields are reached by reflection. A static field needs no
                // instance, hence the null target.
                System.Type destinos = typeof(Afiliacion).Assembly.GetType("PRIRONOR.Gremio.Expediciones.DestinosExploracion");
                var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
                destinos.GetField("_listo", flags).SetValue(null, false);
                destinos.GetField("_reintentar", flags).SetValue(null, 0f);

                _mundo.Ejecutar("/give Coins 999");
                Mundo.Mira(_mundo.Poner<Piece>("/place MT_TablonGremio").gameObject);
                int monedas = Monedas;
                // The three frames give the expedition list time to fill before the screen is
                // read.
                string salida = _mundo.Ejecutar("/interact", "/click Expeditions", "/frames 3", "/screen");
                Assert.Contains("Label: Boss lair · danger 1", salida);
                // Reads the number on the label that follows "Cost". The optional \r covers both
                // line ending styles, and int.Parse throws if the label is absent.
                int coste = int.Parse(System.Text.RegularExpressions.Regex.Match(salida, "Label: Cost\\r?\\nLabel: ([0-9]+)").Groups[1].Value);
                salida = _mundo.Ejecutar("/click Send", "/screen");
                Assert.True(salida.Contains("Label: On the way: "), salida);
                Assert.Contains("Label: Waiting for the company to come back.", salida);
                // The whole cost is charged at sending.
                Assert.Equal(monedas - coste, Monedas);
                _mundo.Ejecutar("/key Escape");

                // The days of the journey are over (its arrival set to now); the company comes back and the Guild writes.
                // The roll made at sending is set here, so that both ends are checked: a success finds the altar, a failure
                // gives back the veterans' share of the cost.
                string clave = "mt_expedicion." + ZNet.instance.GetWorldUID();
                // The running expedition is stored under a key that includes the world's id, so
                // each world has its own.
                var vuelo = PRIRONOR.Gremio.Expediciones.ExpedicionesRules.Leer(P.m_customData[clave]);
                // Setting the arrival to now makes the journey due at the next check.
                vuelo.Llega = ZNet.instance.GetTimeSeconds();
                foreach (var r in new[] { PRIRONOR.Gremio.Expediciones.ExpedicionesRules.Resultado.Exito, PRIRONOR.Gremio.Expediciones.ExpedicionesRules.Resultado.Fracaso })
                {
                    vuelo.Resultado = r;
                    P.m_customData[clave] = PRIRONOR.Gremio.Expediciones.ExpedicionesRules.Escribir(vuelo);
                    // Six seconds covers the five-second cycle, and the key is gone once the
                    // return has been handled.
                    _mundo.Ejecutar("/wait 6");
                    Assert.False(P.m_customData.ContainsKey(clave));
                }
                var cartas = PRIRONOR.Gremio.Correo.Buzon.Cartas(P);
                // The success was written first and the failure second, and the asserts expect the
                // failure at index 0 and the success at index 1.
                Assert.Equal(PRIRONOR.Gremio.Correo.CorreoRules.Tipo.ExpedicionExito, cartas[1].Tipo);
                // "R" writes the altar's z as a round-trip string, so the places saved for this
                // world must include the exact coordinate.
                Assert.Contains(altar.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture), P.m_customData["mt_exp_lugares." + ZNet.instance.GetWorldUID()]);
                Assert.Equal(PRIRONOR.Gremio.Correo.CorreoRules.Tipo.ExpedicionFracaso, cartas[0].Tipo);
                // The failure letter's gold must equal the refund the rules compute from the cost
                // and the company.
                Assert.Equal(PRIRONOR.Gremio.Expediciones.ExpedicionesRules.Devolucion(coste, vuelo.Compania), cartas[0].Oro);
            }
        }

        // GRE-06
        [Fact]
        public void Gre06_ElTablonDaLasNoticiasDelMundo()
        {
            using (new Escena(_mundo, -420f, -700f))
            {
                Mundo.Mira(_mundo.Poner<Piece>("/place MT_TablonGremio").gameObject);
                string salida = _mundo.Ejecutar("/interact", "/click News", "/screen");
                Assert.Contains("Label: Guild news", salida);
                Assert.Contains("Label: What has happened in the world lately.", salida);
                Assert.Contains("Label: Day ", salida);
                Assert.DoesNotContain("gremio_", salida);
            }
        }

        // GRE-07: Shift+E on the board opens the ranking; the kills column shows the kills.
        [Fact]
        public void Gre07_ShiftEAbreLaClasificacionConTuFila()
        {
            using (new Escena(_mundo, -380f, -700f))
            {
                // A score of 99000 is expected to put the player at the top of the table.
                P.m_customData[GuildQuestManager.KeyPoints] = "99000";
                P.m_customData[GuildQuestManager.KeyKills] = "7";
                Mundo.Mira(_mundo.Poner<Piece>("/place MT_TablonGremio").gameObject);
                // Holding Shift while interacting opens the ranking instead of the board.
                string salida = _mundo.Ejecutar("/hold LeftShift", "/interact", "/release LeftShift", "/screen");
                Assert.Contains("Label: Guild Ranking", salida);
                Assert.Contains("Label: Kills", salida);
                // The \r characters are removed so the exact run of labels matches: place 1, name,
                // rank, 99000 points and 7 kills.
                Assert.Contains("Label: 1\nLabel: " + P.GetPlayerName() + "\nLabel: " + EnlaceGremioCore.Rango(P) + "\nLabel: 99000\nLabel: 7\n", salida.Replace("\r", ""));
            }
        }

        // GRE-08: a contract without proofs closes by mail; the letter's gold is collected at the mailbox.
        [Fact]
        public void Gre08_ElBuzonTraeLaCartaDelContratoYSuOroSeCobra()
        {
            using (new Escena(_mundo, -340f, -700f))
            {
                // The boar contract is set at 4 of 5 kills with no proofs, so the single kill
                // below completes it.
                P.m_customData["mt_guild_contracts"] = "q_boar_5:4:0:0";
                _mundo.Ejecutar("/equip SwordIron");
                string salida = _mundo.Ejecutar("/spawn Boar 1", "/attack");
                // The kill message announces 30 gold by mail and 20 points, and a separate notice
                // reports the new mail.
                Assert.Contains("Contract done: Boar cull. The Guild mails you 30 gold; +20 points.", salida);
                Assert.Contains("You have new Guild mail.", salida);

                int monedas = Monedas;
                Mundo.Mira(_mundo.Poner<Piece>("/place MT_BuzonGremio").gameObject);
                salida = _mundo.Ejecutar("/interact", "/screen");
                Assert.Contains("Label: Guild Mail", salida);
                // Opens the letter, whose button names the amount it pays.
                salida = _mundo.Ejecutar("/click Contract done: Boar cull", "/screen");
                Assert.Contains("Label: Collect 30 gold", salida);
                salida = _mundo.Ejecutar("/click Collect 30 gold", "/screen");
                Assert.Contains("Label: You collect 30 gold.", salida);
                // Collecting moves exactly the letter's 30 gold into the bag.
                Assert.Equal(monedas + 30, Monedas);
            }
        }

        // The rule GRE-02 rests on (Contratos.cs:110): a kill that closes one contract by mail still counts for the others on that prey.
        [Fact]
        public void Gre02_UnaBajaQueCierraUnContratoPorCartaCuentaParaLosDemas()
        {
            using (new Escena(_mundo, -300f, -700f))
            {
                // Mist patrol at 1 of 2 and seeker at 0 of 6. One Seeker kill brings mist patrol
                // to 2 of 2, which is mailed and removed, and seeker to 1 of 6, which stays.
                P.m_customData["mt_guild_contracts"] = "q_mist_patrol_2:1:0:0;q_seeker_6:0:0:0";
                GuildQuestManager.OnMonsterKilled(P, "Seeker", P.transform.position);
                // Only the seeker entry remains, with its kill count at 1.
                Assert.Equal("q_seeker_6:1:0:0", P.m_customData["mt_guild_contracts"]);
                Assert.Contains(PRIRONOR.Gremio.Correo.Buzon.Cartas(P), c => c.Tipo == PRIRONOR.Gremio.Correo.CorreoRules.Tipo.ContratoCumplido && c.A == "q_mist_patrol_2");
            }
        }

        // GRE-02: a prey shot from 40 m away leaves its proof where it fell, and picking it up there counts.
        [Fact]
        public void Gre02_LaPruebaDeUnaPresaCazadaDeLejosCuentaDondeCayo()
        {
            using (new Escena(_mundo, -820f, -700f))
            {
                // The entry starts at 0 kills with a 1 in its second field, and the status line
                // then reports proofs as 1 of 3.
                P.m_customData["mt_guild_contracts"] = "q_boar_5:0:1:0";
                _mundo.Ejecutar("/give ArrowWood 10", "/equip Bow", "/wait 1.5");
                // The boar is spawned 40 m away, so the arrow kill happens far from the player.
                Character jabali = _mundo.Poner<Character>("/spawn Boar 40");
                string salida = _mundo.Ejecutar("/attack");
                // Waits up to ten seconds while the boar lives. A destroyed Unity object compares
                // equal to null, which also ends the loop.
                for (int i = 0; i < 10 && jabali != null && !jabali.IsDead(); i++) salida += _mundo.Ejecutar("/wait 1");
                Assert.Contains("Boar cull: 1/5", salida);
                // Finds the meat dropped nearest to the player and goes to where it lies; picking
                // it up there must count as a proof.
                UnityEngine.Vector3 carne = Mundo.Cercano<ItemDrop>("RawMeat").transform.position;
                // Invariant formatting keeps '.' decimal points in the coordinates.
                salida += _mundo.Ejecutar(System.FormattableString.Invariant($"/goto {carne.x} {carne.z}"), "/wait 2");
                Assert.Contains("Added RawMeat", salida);
                Assert.Contains("Contrato: Boar cull (1/5, pruebas 1/3)", _mundo.Ejecutar("gremio_status"));
            }
        }

        // An adventurer of today's pool (free for hire today), in front of the player.
        private PRIRONOR.Gremio.Guardias.AventureroGremio AventureroLibre()
        {
            // Spawns up to 20 adventurers, keeping the first one free for hire today and throwing
            // if none is.
            for (int i = 0; i < 20; i++)
            {
                Truco("gremio_spawn_aventurero");
                _mundo.Ejecutar("/frames 3");
                var a = Mundo.Cercano<PRIRONOR.Gremio.Guardias.AventureroGremio>("MT_Aventurero");
                if (PRIRONOR.Gremio.Guardias.ContratacionAventurero.DisponibleHoy(a)) return a;
                // A busy adventurer is destroyed, and one frame passes so it no longer counts as
                // the nearest on the next try.
                ZNetScene.instance.Destroy(a.gameObject);
                _mundo.Ejecutar("/frames 1");
            }
            throw new System.InvalidOperationException("no adventurer free today");
        }

        // GRE-09
        [Fact]
        public void Gre09_EnElBuzonSeContrataAUnAventureroDeAqui()
        {
            using (new Escena(_mundo, -260f, -700f))
            {
                _mundo.Ejecutar("/give Coins 999");
                Piece buzon = _mundo.Poner<Piece>("/place MT_BuzonGremio");
                var a = AventureroLibre();
                // Shifts the adventurer by 8 m and −6 m, which puts it √(64+36) = 10 m from its
                // spawn point.
                a.transform.position += new UnityEngine.Vector3(8f, 0f, -6f);
                // The price is read from the adventurer itself, so the sign button and the coin
                // loss can be checked against it.
                int precio = a.Contrato(), monedas = Monedas;
                Mundo.Mira(buzon.gameObject);
                string salida = _mundo.Ejecutar("/interact", "/click Order adventurers", "/click Here now", "/screen");
                Assert.Contains("Label: Sign (" + precio + " gold)", salida);
                salida = _mundo.Ejecutar("/click Sign (" + precio + " gold)", "/frames 3");
                Assert.Equal(monedas - precio, Monedas);
                // A hired adventurer's leader id is the player's id.
                Assert.Equal(P.GetPlayerID(), a.Companero.LiderId);
                Assert.Contains("Party: 1/4", _mundo.Ejecutar("party"));
                salida = _mundo.Ejecutar("/click By mail", "/screen");
                // Either message is accepted, because the day's quota may be used up or not.
                Assert.True(salida.Contains("adventurer(s) can still be sent today.") || salida.Contains("No adventurer can be sent today."), salida);

                // By mail, on a day the Guild sends someone: the rank rows lie below the list's fold until the wheel scrolls it.
                for (int i = 0; i < 20 && PRIRONOR.Gremio.Correo.PedidoAventurero.CupoHoy(P) == 0; i++) _mundo.Ejecutar("/time 0.1");
                Assert.DoesNotContain("Label: + Add", _mundo.Ejecutar("/screen"));
                // The pointer is placed over the list before scrolling, so the wheel moves that
                // list; after scrolling, the rank rows are in view.
                salida = _mundo.Ejecutar("/mouse 1. Choose rank and role.", "/wheel -5", "/screen");
                Assert.Contains("Label: + Add", salida);
                monedas = Monedas;
                salida = _mundo.Ejecutar("/click + Add", "/click Order", "/screen");
                // One adventurer of rank F is on its way, and some coins were charged.
                Assert.Contains("1 adventurer(s) on their way: F.", salida);
                Assert.True(Monedas < monedas);
                salida = _mundo.Ejecutar("/time 0.1", "/wait 5");
                Assert.Contains("Your ordered adventurers have arrived.", salida);
                // The arrival brings the party to 2 of 4, with the adventurer hired on the spot as
                // the first member.
                Assert.Contains("Party: 2/4", _mundo.Ejecutar("party"));
            }
        }

        // GRE-10
        [Fact]
        public void Gre10_AlAventureroSeLeContrataSeLeOrdenaYSeLeDespide()
        {
            using (new Escena(_mundo, -220f, -700f))
            {
                _mundo.Ejecutar("/give Coins 999");
                var a = AventureroLibre();
                Mundo.Mira(a.gameObject);
                string salida = _mundo.Ejecutar("/interact", "/screen");
                Assert.Contains("Label: Hire", salida);
                salida = _mundo.Ejecutar("/click Hire");
                Assert.Contains("The adventurer joins you.", salida);
                Assert.Contains("Party: 1/4", _mundo.Ejecutar("party"));

                Mundo.Mira(a.gameObject);
                // Each command needs a fresh interaction, because clicking an order closes the
                // wheel.
                salida = _mundo.Ejecutar("/interact", "/screen", "/click Orders", "/screen");
                Assert.Contains("Label: Rest", salida);
                Assert.Contains("I'll rest here a while.", _mundo.Ejecutar("/click Rest"));
                Assert.True(a.Descansando);
                Mundo.Mira(a.gameObject);
                salida = _mundo.Ejecutar("/interact", "/screen", "/click More", "/screen");
                Assert.True(salida.Contains("Label: Dismiss"), salida);
                salida = _mundo.Ejecutar("/click Dismiss");
                Assert.Contains("Farewell, then. Call the Guild if you need me.", salida);
                // After dismissal, the leader id is 0 again.
                Assert.Equal(0L, a.Companero.LiderId);

                Mundo.Mira(a.gameObject);
                salida = _mundo.Ejecutar("/interact", "/screen", "/click More", "/screen", "/click Challenge");
                Assert.Contains("So be it. Draw your weapon!", salida);
                // A challenged adventurer turns hostile and joins the forest monsters' faction.
                Assert.True(a.Hostil);
                Assert.Equal(Character.Faction.ForestMonsters, a.Character.m_faction);
            }
        }

        // GRE-11: a Guild guard talks (and takes you into the Guild) and shouts when a foe comes.
        [Fact]
        public void Gre11_ElGuardiaDelGremioHablaAfiliaYGritaEnCombate()
        {
            using (new Escena(_mundo, -180f, -700f, false))
            {
                bool eraMiembro = Afiliacion.Miembro(P);
                // Starts the test outside the Guild, since only a non-member is offered "Join the
                // Guild".
                P.m_customData.Remove("mt_gremio_miembro");
                Assert.Contains("=== GUARDIAS DEL GREMIO ===", _mundo.Ejecutar("gremio_guardias"));
                Assert.Contains("Guardia 'arquero' invocado.", Truco("gremio_spawn_guardia arquero"));
                _mundo.Ejecutar("/frames 3");
                Mundo.Mira(Mundo.Cercano<Character>("MT_Guardia_Arquero").gameObject);
                string salida = _mundo.Ejecutar("/interact", "/screen");
                Assert.Contains("Label: Guild Archer", salida);
                Assert.Contains("Label: Join the Guild", salida);
                salida = _mundo.Ejecutar("/click Join the Guild");
                Assert.Contains("Welcome to the Adventurers' Guild! You start at rank F.", salida);
                Assert.True(Afiliacion.Miembro(P));

                // A skeleton 12 m away is close enough for the guard to shout within three
                // seconds.
                salida = _mundo.Ejecutar("/spawn Skeleton 12", "/wait 3");
                Assert.Contains("To arms! Defend the Guild!", salida);
                // Puts back the membership the player had before the test.
                if (eraMiembro) Afiliacion.Ingresar(P);
            }
        }

        // GRE-11: a gift to a guard, used on him from the hotbar (Alt + the slot's key) as a player gives.
        [Fact]
        public void Gre11_AlGuardiaSeLeDaUnRegaloDesdeLaBarra()
        {
            using (new Escena(_mundo, -140f, -700f))
            {
                Truco("gremio_spawn_guardia");
                Character guardia = Mundo.Cercano<Character>("MT_Guardia_Infanteria");
                guardia.m_walkSpeed = guardia.m_speed = guardia.m_runSpeed = 0f;   // he stands: his idle walks could take him out of reach
                _mundo.Ejecutar("/give CookedMeat 3");
                // Matched by the shared name token, not by the prefab name.
                ItemDrop.ItemData carne = P.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_cookedmeat");
                int n = carne.m_stack;   // the stack goes whole
                // Finds the hotbar column holding the meat among the first eight slots of row 0.
                // First throws if the meat landed anywhere else.
                int casilla = Enumerable.Range(0, 8).First(x => P.GetInventory().GetItemAt(x, 0) == carne);
                int antes = P.GetInventory().CountItems("$item_cookedmeat");
                UnityEngine.Vector3 g = guardia.transform.position;
                // Stands 1 m west of the guard so he is within reach.
                _mundo.Ejecutar("/goto " + (g.x - 1f).ToString(System.Globalization.CultureInfo.InvariantCulture) + " "
                    + g.z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Mundo.Mira(guardia.gameObject);
                // Slot index 0 maps to the key Alpha1, so the slot plus one names the key.
                string salida = _mundo.Ejecutar("/hold LeftAlt", "/key Alpha" + (casilla + 1), "/release LeftAlt", "/screen");
                Assert.Contains("Label: Give " + n + " × CookedMeat to Guild Guard?", salida);
                Assert.Contains("Guild Guard takes the CookedMeat x" + n + ".", _mundo.Ejecutar("/click Give"));
                // The whole stack goes, so the count drops by n.
                Assert.Equal(antes - n, P.GetInventory().CountItems("$item_cookedmeat"));
            }
        }

        // GRE-04: an outlaw too strong for a fresh player falls to a fed player in good armour with a greatsword.
        [Fact]
        public void Gre04_UnForajidoBuscadoSeAceptaSeRastreaYPagaAlCaer()
        {
            // The active foods are saved before the scene, because Escena does not restore them;
            // the finally block below puts them back.
            var comidas = P.GetFoods().ToList();
            using (new Escena(_mundo, -500f, -700f))
            {
                try
                {
                    // Food, Carapace armour and a Krom greatsword are given and equipped. The
                    // 60-second wait then lets the food take effect before the fight.
                    _mundo.Ejecutar("/give CookedMeat", "/give CookedDeerMeat", "/give Honey", "/use CookedMeat", "/use CookedDeerMeat", "/use Honey",
                        "/equip ArmorCarapaceChest", "/equip ArmorCarapaceLegs", "/equip HelmetCarapace", "/equip THSwordKrom", "/wait 60");
                    // Starts the fight at full health.
                    P.Heal(P.GetMaxHealth(), false);
                    int monedas = Monedas, puntos = GuildQuestManager.GetPlayerPoints(P);
                    Assert.Contains("Bounty accepted: Garreth the Butcher, last seen in the Black Forest. Reward: 140 gold.", _mundo.Ejecutar("gremio_bounty garreth"));
                    Assert.Contains("Garreth the Butcher has been sighted nearby!", _mundo.Ejecutar("gremio_hunt garreth"));
                    string salida = "";
                    // Attacks at most 20 times, stopping early once the outlaw dies or the player
                    // does.
                    for (int i = 0; i < 20 && !salida.Contains("Attacked MT_Bounty_Garreth: it died.") && !P.IsDead(); i++)
                        salida += _mundo.Ejecutar("/attack", "/wait 1.5");
                    Assert.Contains("Outlaw Garreth the Butcher defeated! Reward: 140 gold and 90 points.", salida);
                    // The coin check is "at least" 140 more, not exactly 140.
                    Assert.True(Monedas >= monedas + 140);
                    Assert.Equal(puntos + 90, GuildQuestManager.GetPlayerPoints(P));
                }
                finally
                {
                    // Any outlaw still standing, for example after a failed fight, is destroyed.
                    // ToList takes a snapshot first, so the destroys do not change the sequence
                    // being walked.
                    foreach (Character c in Character.GetAllCharacters().Where(c => c.name.StartsWith("MT_Bounty_Garreth")).ToList())
                        ZNetScene.instance.Destroy(c.gameObject);
                    P.GetFoods().Clear();
                    // Replaces the foods in the same list with the ones saved before the test.
                    P.GetFoods().AddRange(comidas);
                }
            }
        }
    }
}
