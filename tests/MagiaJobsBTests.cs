/*
 * Drives the running game through the shared Mundo world. Each test sends console and scripted
 * input commands with _mundo.Ejecutar, then checks two things: the text those commands return, and
 * the local player's state (inventory, health, eitr, status effects and custom data). All tests
 * act on the one local player. Most begin with Libre, which closes windows that take input and
 * turns cheats on, and Apartar, which empties the bag of unequipped items. Whatever a test changes
 * is put back in a finally block, with the set-aside items returned last through Devolver, so a
 * failed assertion does not leave the world changed for the next test in the collection.
 */
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Magia;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Magia (012), jobs MAG-18 to MAG-35: drops, consumables, clothes, magic status effects, combat and world
    /// rules, Haldor's stock, the journal pages and the console commands, as the player reaches them.</summary>
    [Collection("Mundo")]
    public class MagiaJobsBTests
    {
        /// <summary>
        /// xUnit hands this in for the Mundo collection, so every test in the collection shares one
        /// world and none of them run in parallel.
        /// </summary>
        private readonly Mundo _mundo;
        public MagiaJobsBTests(Mundo mundo) { _mundo = mundo; }

        /// <summary>
        /// Read on each use rather than stored, so it always gives the current local player.
        /// </summary>
        private static Player P => Player.m_localPlayer;

        // Windows that take the input (the journal opens once after spawn) closed, cheats on.
        private void Libre()
        {
            // Presses Escape at most four times, and only while the menu, the journal or the shop
            // is still open. The cap ends the loop if a window does not close.
            for (int i = 0; i < 4 && (Menu.IsVisible() || PRIRONOR.Core.Diario.DiarioVentana.Abierto || StoreGui.IsVisible()); i++)
                _mundo.Ejecutar("/key Escape");
            // Sent only when cheats are off.
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
        }

        // Takes out of the inventory (unequipping first) every item with one of these prefab names.
        private static void Quitar(params string[] prefabs)
        {
            // ToList takes a snapshot before anything is removed, so the inventory does not change
            // while the query still reads it. Items without a drop prefab have no name to match
            // and are skipped.
            foreach (var it in P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && prefabs.Contains(i.m_dropPrefab.name)).ToList())
            {
                // Unequipped first, so the player is not left holding an item that is no longer in
                // the inventory.
                if (it.m_equipped) P.UnequipItem(it, false);
                P.GetInventory().RemoveItem(it);
            }
        }

        // The bag's unequipped items set aside (other tests may leave it full), to be given back by Devolver.
        private static List<ItemDrop.ItemData> Apartar()
        {
            // Equipped items stay on the player. The list holds the same ItemData objects that
            // Devolver later adds back.
            var fuera = P.GetInventory().GetAllItems().Where(i => !i.m_equipped).ToList();
            foreach (var it in fuera) P.GetInventory().RemoveItem(it);
            return fuera;
        }

        private static void Devolver(List<ItemDrop.ItemData> fuera)
        {
            // Adds the set-aside items back. Called after the test's own items are removed, so the
            // bag has room for them.
            foreach (var it in fuera) P.GetInventory().AddItem(it);
        }

        /// <summary>
        /// Sums stack sizes, not entries: stacks of 3 and 1 give 4.
        /// </summary>
        private static int Cuantos(string prefab) =>
            P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        // In the inventory or lying in the world (loot scatters and may land beyond auto-pickup).
        private static int Hay(string prefab) => Cuantos(prefab) + Sueltos(prefab).Sum(d => d.m_itemData.m_stack);

        /// <summary>
        /// Counts only spawned clones. The name "Stone(Clone)" becomes "Stone" once the suffix is
        /// removed and the rest trimmed, and it must equal the prefab name exactly, so
        /// "StoneX(Clone)" is not counted as Stone.
        /// </summary>
        private static List<ItemDrop> Sueltos(string prefab) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d != null && d.name.EndsWith("(Clone)") && d.name.Replace("(Clone)", "").Trim() == prefab).ToList();

        // Out of the inventory and off the ground.
        private static void Recoger(params string[] prefabs)
        {
            // Removes the items from the inventory first, then destroys each loose drop of each
            // prefab through ZNetScene, as the spawned drops are networked objects.
            Quitar(prefabs);
            foreach (string pr in prefabs)
                foreach (ItemDrop d in Sueltos(pr)) ZNetScene.instance.Destroy(d.gameObject);
        }

        private static void Borrar(Character c)
        {
            // Accepts null, so finally blocks can call it even when the spawn step never ran.
            if (c != null) ZNetScene.instance.Destroy(c.gameObject);
        }

        // The potion waits (30 s per kind) over, so other tests can drink.
        private void EsperasFuera() => _mundo.Ejecutar("/wait 31");

        /// <summary>
        /// Kills a wraith with one blow and expects exactly one more rare scroll, counted across
        /// the bag and the ground.
        /// </summary>
        [Fact]
        public void MAG18_UnEspectroMuertoSueltaElPergaminoRaro()
        {
            Libre();
            // The multiplier is a shared config value. It is saved here and restored in finally,
            // so later tests roll at the normal rate.
            float antes = MTMagiaPlugin.PergaminoProbMult.Value;
            MTMagiaPlugin.PergaminoProbMult.Value = 10f;   // 10 % × 10: the roll always gives it
            var apartados = Apartar();
            // Counted after the bag is set aside, so this baseline holds only scrolls already
            // lying on the ground.
            int habia = Hay(Bastones.Pergamino);
            try
            {
                // A wraith has no loot of its own: its empty loot table still rolls Magia's.
                string salida = _mundo.Ejecutar("/equip MaceNeedle", "/spawn Wraith 1.5", "/attack", "/frames 30");
                // The output is passed as the failure message, so a failure shows what the
                // commands printed.
                Assert.True(salida.Contains("Attacked Wraith: it died."), salida);
                Assert.Equal(habia + 1, Hay(Bastones.Pergamino));
            }
            finally
            {
                MTMagiaPlugin.PergaminoProbMult.Value = antes;
                // Clears the mace and the listed Magia drops, whether they were picked up or are
                // still lying nearby.
                Recoger("MaceNeedle", Bastones.Pergamino, Bastones.Adepto, Bastones.Agua, Bastones.Grimorio, "MT_OjoVistaLejana");
                Devolver(apartados);
            }
        }

        /// <summary>
        /// Checks three things: a potion heals, a second of the same kind is refused within 30 s,
        /// and a different kind is still allowed.
        /// </summary>
        [Fact]
        public void MAG19_LasPocionesCuranYEsperanTreintaSegundosPorClase()
        {
            Libre();
            Character esqueleto = null;
            var apartados = Apartar();
            try
            {
                _mundo.Ejecutar("/give MT_PocionVidaMenor 2", "/give MT_PergaminoEstamina");
                // The skeleton is removed straight after /hurt, before health is read.
                esqueleto = _mundo.Poner<Character>("/spawn Skeleton");
                _mundo.Ejecutar("/hurt 10");
                Borrar(esqueleto);
                float herido = P.GetHealth();
                // Health must be below its maximum, or the heal could not be measured.
                Assert.True(herido < P.GetMaxHealth());

                string salida = _mundo.Ejecutar("/use MT_PocionVidaMenor");
                Assert.Contains("You drink: Minor health potion", salida);
                Assert.True(P.GetHealth() > herido);
                // Two potions were given and one drunk, so one remains.
                Assert.Equal(1, Cuantos("MT_PocionVidaMenor"));

                // Same kind within 30 s: it waits and the potion stays.
                salida = _mundo.Ejecutar("/use MT_PocionVidaMenor");
                Assert.Contains("Wait 30 s before another of this kind", salida);
                Assert.Equal(1, Cuantos("MT_PocionVidaMenor"));

                // Another kind (the stamina scroll) is not held back.
                salida = _mundo.Ejecutar("/use MT_PergaminoEstamina");
                Assert.Contains("The stamina scroll refreshes you.", salida);
                // One scroll was given and used, so none are left.
                Assert.Equal(0, Cuantos("MT_PergaminoEstamina"));
            }
            finally
            {
                Borrar(esqueleto);
                Quitar("MT_PocionVidaMenor", "MT_PergaminoEstamina");
                // Restores full health before the waits run out and the bag is returned.
                P.SetHealth(P.GetMaxHealth());
                EsperasFuera();
                Devolver(apartados);
            }
        }

        /// <summary>
        /// Checks the cauldron recipe for the potion base. Then checks that the healing scroll is
        /// refused until Heal is known, and that it costs eitr once learned.
        /// </summary>
        [Fact]
        public void MAG19_LaBaseSeCueceYElPergaminoPideSuHechizoYMana()
        {
            Libre();
            // A copy of the whole custom data, restored in finally, because the test removes the
            // learned-spell key and then learns a spell.
            var datos = new Dictionary<string, string>(P.m_customData);
            // Records the stations already standing, so finally destroys only the ones this test
            // placed.
            var habia = new HashSet<CraftingStation>(Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None));
            var apartados = Apartar();
            try
            {
                string salida = _mundo.Ejecutar("/place piece_cauldron", "/give Raspberry 10", "/give Blueberries 5", "/give Dandelion 5", "/give Honey 3",
                    "/craft MT_BasePocionVidaMenor");
                Assert.True(salida.Contains("Crafted 1 MT_BasePocionVidaMenor."), salida);
                // Apartar emptied the bag beforehand, so zero left means the craft used all 10
                // raspberries given.
                Assert.Equal(0, Cuantos("Raspberry"));

                // Forgets every learned spell, so the scroll recipe must be refused.
                P.m_customData.Remove("PRIRONOR.Magia.Aprendidos");
                salida = _mundo.Ejecutar("/place piece_workbench", "/give MT_PapelPergamino", "/give MT_TintaMagica", "/craft MT_PergaminoCuracion");
                Assert.Contains("To write this scroll you must know Heal.", salida);
                Assert.Contains("Nothing crafted: MT_PergaminoCuracion.", salida);
                // The refused craft leaves the paper in the bag.
                Assert.Equal(1, Cuantos("MT_PapelPergamino"));

                // Fills eitr so that the cost of crafting can be measured from a full bar.
                P.AddEitr(P.GetMaxEitr());
                float eitr = P.GetEitr();
                salida = _mundo.Ejecutar("mt_learn curar", "/craft MT_PergaminoCuracion");
                Assert.Contains("Crafted 1 MT_PergaminoCuracion.", salida);
                // More than 5 eitr must be spent; from 60, for example, the value must end below
                // 55.
                Assert.True(P.GetEitr() < eitr - 5f, "eitr " + eitr + " -> " + P.GetEitr());
                Assert.Equal(0, Cuantos("MT_PapelPergamino"));
            }
            finally
            {
                // Compares each station with the snapshot: the cauldron and workbench placed above
                // are destroyed, and older stations stay.
                foreach (CraftingStation c in Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
                    if (c != null && !habia.Contains(c)) ZNetScene.instance.Destroy(c.gameObject);
                Quitar("MT_BasePocionVidaMenor", "MT_PergaminoCuracion", "MT_PapelPergamino", "MT_TintaMagica", "Raspberry", "Blueberries", "Dandelion", "Honey");
                // Cleared first and then refilled, so keys added during the test, such as learned
                // spells, are removed as well.
                P.m_customData.Clear();
                foreach (var kv in datos) P.m_customData[kv.Key] = kv.Value;
                P.AddEitr(P.GetMaxEitr());
                _mundo.Ejecutar("/frames 5");
                Devolver(apartados);
            }
        }

        /// <summary>
        /// Checks that mt_clothes sets the size and the offset, and that it clamps a size out of
        /// range.
        /// </summary>
        [Fact]
        public void MAG20_MtClothesFijaTallaYSeparacion()
        {
            // Both config values are saved so finally can restore them even when an assertion
            // fails.
            float talla = MTMagiaPlugin.RopaTalla.Value, separacion = MTMagiaPlugin.RopaSeparacion.Value;
            try
            {
                string salida = _mundo.Ejecutar("mt_clothes 1.1 2");
                Assert.Contains("Clothes: size 1.1, 2 cm out", salida);
                // Compared to three decimal places, since the values are floats.
                Assert.Equal(1.1f, MTMagiaPlugin.RopaTalla.Value, 3);
                Assert.Equal(2f, MTMagiaPlugin.RopaSeparacion.Value, 3);
                // Out of range: clamped.
                _mundo.Ejecutar("mt_clothes 5");
                // Asking for 5 must leave the size at 1.3, the upper bound this test expects.
                Assert.Equal(1.3f, MTMagiaPlugin.RopaTalla.Value, 3);
            }
            finally
            {
                MTMagiaPlugin.RopaTalla.Value = talla;
                MTMagiaPlugin.RopaSeparacion.Value = separacion;
            }
        }

        /// <summary>
        /// Checks that the mage outfit is drawn as a skinned mesh on the player, and that the mesh
        /// is gone once the outfit is taken off.
        /// </summary>
        [Fact]
        public void MAG20_LaRopaDeMagoSePintaSobreElCuerpo()
        {
            Libre();
            var apartados = Apartar();
            try
            {
                // Twenty frames let the outfit's meshes be built before the output and the
                // renderers are checked.
                string salida = _mundo.Ejecutar("mt_test mage", "/frames 20");
                Assert.Contains("mt_test: wearing MT_MagoTunica", salida);
                Assert.Contains("«mago:torso» sobre el cuerpo de Valheim", salida);
                // The true argument makes the search include inactive children.
                Assert.NotNull(P.transform.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.name == "MT_Mk1_mago:torso"));
                // A new fit redraws them.
                float talla = MTMagiaPlugin.RopaTalla.Value, separacion = MTMagiaPlugin.RopaSeparacion.Value;
                salida = _mundo.Ejecutar("mt_clothes 1.1 1", "/frames 20");
                // Restored straight away, before the assertion, so a failure does not leave the
                // new fit in the config.
                MTMagiaPlugin.RopaTalla.Value = talla;
                MTMagiaPlugin.RopaSeparacion.Value = separacion;
                Assert.Contains("«mago:torso» sobre el cuerpo de Valheim", salida);
            }
            finally
            {
                Quitar(Ropa.Mago.Pecho, Ropa.Mago.Piernas, Ropa.Mago.Capa);
                _mundo.Ejecutar("/frames 20");
                Devolver(apartados);
            }
            // Runs after finally, so it checks that taking off the three pieces also removed every
            // mesh whose name starts with MT_Mk1_mago.
            Assert.DoesNotContain(P.transform.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => r.name.StartsWith("MT_Mk1_mago"));
        }

        /// <summary>
        /// Hits an elite greydwarf once without fire oil and once with it, then compares the health
        /// lost each time.
        /// </summary>
        [Fact]
        public void MAG21_ElAceiteDeFuegoSumaFuegoAlGolpe()
        {
            Libre();
            Character enemigo = null;
            var apartados = Apartar();
            try
            {
                _mundo.Ejecutar("/equip MaceBronze");
                // Poner returns the spawned creature's Character, whose health is read directly.
                enemigo = _mundo.Poner<Character>("/spawn Greydwarf_Elite");
                float v0 = enemigo.GetHealth();
                _mundo.Ejecutar("/attack", "/wait 3");
                float sinAceite = v0 - enemigo.GetHealth();

                string salida = _mundo.Ejecutar("/give MT_AceiteFuego", "/use MT_AceiteFuego");
                Assert.Contains("You drink: Fire oil", salida);
                // Drinking adds a status effect named after the item, looked up here by its stable
                // hash.
                Assert.True(P.GetSEMan().HaveStatusEffect("MT_AceiteFuego".GetStableHashCode()));
                float v1 = enemigo.GetHealth();
                _mundo.Ejecutar("/attack");
                float conAceite = v1 - enemigo.GetHealth();
                // The oiled hit must be more than 20 % stronger: if the first hit did 10 damage,
                // the second must do more than 12.
                Assert.True(conAceite > sinAceite * 1.2f, "with oil " + conAceite + ", without " + sinAceite);
            }
            finally
            {
                Borrar(enemigo);
                // Removed by hash so the fire bonus does not carry into later tests.
                P.GetSEMan().RemoveStatusEffect("MT_AceiteFuego".GetStableHashCode(), false);
                Quitar("MaceBronze", "MT_AceiteFuego");
                EsperasFuera();
                Devolver(apartados);
            }
        }

        /// <summary>
        /// Tries three magic defences one at a time: each is added, the player is hit, and the
        /// effect is removed.
        /// </summary>
        [Fact]
        public void MAG23_LasDefensasMagicasCambianElGolpeRecibido()
        {
            Libre();
            Character esqueleto = null;
            // Fetched once and used both in the body and in finally.
            SEMan se = P.GetSEMan();
            try
            {
                esqueleto = _mundo.Poner<Character>("/spawn Skeleton");
                P.SetHealth(P.GetMaxHealth());

                // Holy barrier (barrera_sagrada): half the damage.
                Fx.AddSE(P, MagicEffects.ReduccionDano, 0f);
                // Health is read after the effect is on, so the 10 damage from /hurt should cost
                // exactly 5.
                float antes = P.GetHealth();
                _mundo.Ejecutar("/hurt 10");
                // Compared to one decimal place.
                Assert.Equal(antes - 5f, P.GetHealth(), 1);
                se.RemoveStatusEffect(MagicEffects.ReduccionDano.GetStableHashCode(), false);

                // Magic shield (escudo_menor): absorbs its value first.
                Fx.AddSE(P, MagicEffects.Escudo, 6f);
                antes = P.GetHealth();
                _mundo.Ejecutar("/hurt 10");
                // With a 6-point shield, 10 damage costs 10 − 6 = 4 health.
                Assert.Equal(antes - 4f, P.GetHealth(), 1);
                se.RemoveStatusEffect(MagicEffects.Escudo.GetStableHashCode(), false);

                // Rebirth (renacer): a deadly hit leaves 1 health, then heals half.
                Fx.AddSE(P, MagicEffects.Renacer, 0f);
                // 500 is far above maximum health, so the hit would kill. Ten frames allow the
                // rebirth and its heal.
                string salida = _mundo.Ejecutar("/hurt 500", "/frames 10");
                Assert.Contains("You are reborn!", salida);
                Assert.False(P.IsDead());
                // Checked against 40 % of maximum rather than exactly half, as a margin.
                Assert.True(P.GetHealth() > P.GetMaxHealth() * 0.4f);
                // The rebirth uses up the effect.
                Assert.False(se.HaveStatusEffect(MagicEffects.Renacer.GetStableHashCode()));
            }
            finally
            {
                Borrar(esqueleto);
                // All three are removed again in case an assertion stopped the test before it
                // removed them itself.
                foreach (string s in new[] { MagicEffects.ReduccionDano, MagicEffects.Escudo, MagicEffects.Renacer })
                    se.RemoveStatusEffect(s.GetStableHashCode(), false);
                P.SetHealth(P.GetMaxHealth());
            }
        }

        [Fact]
        public void MAG24_MuertoConFuegoSueltaCarneAsadaYLoRotoLejosNoDejaBotin()
        {
            Libre();
            var apartados = Apartar();
            try
            {
                // Fire oil is used, then a boar is killed with the mace. With fire on the hit, the
                // meat it drops must be cooked.
                string salida = _mundo.Ejecutar("/equip MaceBronze", "/give MT_AceiteFuego", "/use MT_AceiteFuego", "/spawn Boar 1.5", "/attack", "/frames 30");
                Assert.Contains("Attacked Boar: it died.", salida);
                Assert.True(Hay("CookedMeat") > 0);
                // No raw meat in the bag or on the ground: cooked meat replaces it rather than
                // dropping beside it.
                Assert.Equal(0, Hay("RawMeat"));

                // Magic broke something 50 m away: what falls there is cleared; nearby it stays.
                Vector3 lejos = P.transform.position + P.transform.forward * 50f;
                // Marks the point 50 m ahead as where magic broke something, so drops that land
                // near it are cleared.
                SinBotinLejano.Marcar(P, lejos);
                // The wood is expected to land near the marked point and the stone close to the
                // player.
                Assert.Contains("Spawned Wood", _mundo.Ejecutar("/spawn Wood 50", "/spawn Stone 4", "/frames 5"));
                // No wood may lie within 6 m of the marked point.
                Assert.DoesNotContain(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d != null && d.name.StartsWith("Wood") && Vector3.Distance(d.transform.position, lejos) < 6f);
                // Exactly one stone: the nearby spawn was kept.
                Assert.Equal(1, Hay("Stone"));
            }
            finally
            {
                P.GetSEMan().RemoveStatusEffect("MT_AceiteFuego".GetStableHashCode(), false);
                // Leather scraps are collected as well, since the boar may drop them.
                Recoger("MaceBronze", "MT_AceiteFuego", "CookedMeat", "RawMeat", "LeatherScraps", "Stone");
                EsperasFuera();
                Devolver(apartados);
            }
        }

        [Fact]
        public void MAG25_HaldorVendeLoDeMagiaDeHoy()
        {
            Libre();
            GameObject tienda = null;
            try
            {
                // The Trader's GameObject is kept so that finally can destroy the whole trader.
                tienda = _mundo.Poner<Trader>("/spawn Haldor 1").gameObject;
                // Turns the view toward the trader so that /interact reaches it.
                Mundo.Mira(tienda);
                string salida = _mundo.Ejecutar("/interact", "/screen");
                Assert.True(StoreGui.IsVisible(), salida);
                Assert.Contains("UI Text ItemElement/name: Apprentice wand", salida);     // every day
                Assert.Contains("UI Text ItemElement/price: 40", salida);
                // Today's list is the same each time the shop opens (per world and day).
                string lista = string.Join("\n", salida.Split('\n').Where(l => l.Contains("ItemElement")));
                // Closes the shop before opening it a second time.
                _mundo.Ejecutar("/key Escape");
                Mundo.Mira(tienda);
                string otraVez = _mundo.Ejecutar("/interact", "/screen");
                // Both openings must show the same lines in the same order.
                Assert.Equal(lista, string.Join("\n", otraVez.Split('\n').Where(l => l.Contains("ItemElement"))));
            }
            finally
            {
                // Escape again, in case the test failed while the shop was open.
                _mundo.Ejecutar("/key Escape");
                if (tienda != null) ZNetScene.instance.Destroy(tienda);
            }
        }

        [Fact]
        public void MAG27_OrstedRecitaSusHechizosPorElLibroYSuCargaSeVe()
        {
            Libre();
            var lanzados = new List<string>();
            var cargas = new List<int>();
            // Records only casts by Orsted. Each one stores the spell token and the charge id held
            // on the caster's ZDO at that moment.
            System.Action<Character, string> oir = (quien, token) =>
            {
                if (quien == null || !quien.name.StartsWith("MT_Orsted")) return;
                lanzados.Add(token);
                // MAG-26: the charge is on the caster's ZDO, where every client's CargaVisible reads it.
                cargas.Add(quien.GetComponent<ZNetView>().GetZDO().GetInt("mt_carga_id"));
            };
            // Subscribed before the spawn so the first cast is not missed, and removed in finally
            // so the handler does not outlive the test.
            PRIRONOR.Core.Npc.EventosNpc.AlLanzar += oir;
            Character orsted = null;
            try
            {
                orsted = _mundo.Poner<Character>("/spawn MT_Orsted 12");
                Assert.NotNull(orsted.GetComponent<MagoNpc>());     // a mage by trade: the spell brain is on
                // Up to eight one-second waits, stopping as soon as a cast is heard.
                for (int i = 0; i < 8 && lanzados.Count == 0; i++) _mundo.Ejecutar("/wait 1");
                Assert.NotEmpty(lanzados);
                Assert.StartsWith("$magia_spell_", lanzados[0]);
                // The spell id is the token with the "$magia_spell_" prefix taken off.
                string id = lanzados[0].Substring("$magia_spell_".Length);
                // The charge is checked only for spells that have a visible charge; for those, the
                // ZDO value must equal the id's stable hash.
                if (CargaCompartida.TieneVista(id)) Assert.Equal(id.GetStableHashCode(), cargas[0]);
            }
            finally
            {
                PRIRONOR.Core.Npc.EventosNpc.AlLanzar -= oir;
                Borrar(orsted);
                _mundo.Ejecutar("/frames 5");
                P.SetHealth(P.GetMaxHealth());
                // Closes any window left open and checks cheats again.
                Libre();
            }
        }

        [Fact]
        public void MAG28_LaPaginaDeBotinDiceQuienSueltaCadaCosa()
        {
            Libre();
            try
            {
                // J opens the journal, the click opens the Loot page, and /screen dumps the
                // visible text.
                string salida = _mundo.Ejecutar("/key J", "/click Loot", "/screen");
                Assert.Contains("Staves, scrolls and grimoires that creatures drop, and who drops them.", salida);
                Assert.Contains("Label: Apprentice staff", salida);
                Assert.Contains("Dropped by: Greydwarf_Shaman 4 % · Greydwarf_Elite 2 %", salida);
                // PageDown turns to a later page of the loot list.
                salida = _mundo.Ejecutar("/key PageDown", "/screen");
                Assert.Contains("Label: Aqua Heartia", salida);
                Assert.Contains("Dropped by: Dragon 10 %", salida);
                salida = _mundo.Ejecutar("/click Magic", "/screen");
                // The Magic page gives the count of spells against a total of 92.
                Assert.Contains("of the 92 spells.", salida);
            }
            finally
            {
                // Closes the journal even if an assertion failed.
                Libre();
            }
        }

        [Fact]
        public void MAG29_MtMagicMuestraElRangoSubido()
        {
            Libre();
            // The rank change is undone by restoring this copy in finally.
            var datos = new Dictionary<string, string>(P.m_customData);
            try
            {
                string salida = _mundo.Ejecutar("mt_school_rank water 2", "mt_magic");
                Assert.Contains("Water = " + Escuelas.RankNames[2], salida);
                // A regex: one or more spaces after "Water", the rank name, more spaces, then
                // "(0/" at the start of the progress.
                Assert.Matches("Water +" + Escuelas.RankNames[2] + " +\\(0/", salida);
                // The stored rank, read back directly, must equal the rank that was set.
                Assert.Equal(2, Escuelas.Rank(P, Escuela.Agua));
            }
            finally
            {
                P.m_customData.Clear();
                foreach (var kv in datos) P.m_customData[kv.Key] = kv.Value;
            }
        }

        [Fact]
        public void MAG30_MtSpellOcultaYMuestraUnHechizo()
        {
            Libre();
            // Either key may be missing. A null value then means finally removes the key rather
            // than setting it.
            P.m_customData.TryGetValue("PRIRONOR.Magia.Aprendidos", out string aprendidos);
            P.m_customData.TryGetValue("MT.Magia.Ocultos", out string ocultos);
            try
            {
                _mundo.Ejecutar("mt_learn curar", "/wait 1");
                string salida = _mundo.Ejecutar("mt_spell curar off", "/wait 1", "mt_spell");
                // The grimoire hides nothing any more (Grimorio.IsHidden/Toggle): the spell stays listed and known.
                Assert.Contains("1 spell(s) hidden.", salida);
                Assert.Contains("[x] curar", salida);
                // Caster.Known must still list the spell after it is hidden.
                Assert.Contains(Caster.Known(P), s => s.Id == "curar");
            }
            finally
            {
                if (aprendidos == null) P.m_customData.Remove("PRIRONOR.Magia.Aprendidos"); else P.m_customData["PRIRONOR.Magia.Aprendidos"] = aprendidos;
                if (ocultos == null) P.m_customData.Remove("MT.Magia.Ocultos"); else P.m_customData["MT.Magia.Ocultos"] = ocultos;
                _mundo.Ejecutar("/wait 1");
            }
        }

        [Fact]
        public void MAG31_MtGrabCambiaElTamanoYElAgarreDelBaston()
        {
            Libre();
            var apartados = Apartar();
            try
            {
                _mundo.Ejecutar("/equip MT_BastonAprendiz");
                // Returns the transform of the held model and the name of its prefab.
                Transform modelo = Agarre.HeldModel(P, out string prefab);
                Assert.Equal("MT_BastonAprendiz", prefab);
                Assert.NotNull(modelo);
                // The saved scale, rotation and offset are put back in the inner finally, because
                // mt_grab saves its changes.
                float escala = Agarre.Scale(prefab);
                Vector3 giro = Agarre.Rotation(prefab), sitio = Agarre.Offset(prefab);
                try
                {
                    string salida = _mundo.Ejecutar("mt_grab scale 1.2");
                    Assert.Contains("MT_BastonAprendiz: scale 1.2 (saved)", salida);
                    // Only the x of the scale is checked, against 1.2.
                    Assert.Equal(1.2f, modelo.localScale.x, 3);
                    // The first three numbers are the rotation, the last three the position.
                    salida = _mundo.Ejecutar("mt_grab 90 0 45 0 0.1 0");
                    Assert.Contains("MT_BastonAprendiz: rotation 90 0 45 · position 0 0.1 0 (saved)", salida);
                    // The y of the position must be the 0.1 just set.
                    Assert.Equal(0.1f, modelo.localPosition.y, 3);
                }
                finally
                {
                    Agarre.SetScale(prefab, escala);
                    Agarre.Set(prefab, giro, sitio);
                }
            }
            finally
            {
                Quitar("MT_BastonAprendiz");
                Devolver(apartados);
            }
        }

        [Fact]
        public void MAG31_ElAliasDeMtGrabDejaPasarScale()
        {
            // mt_grab reads "scale"; the alias translates Spanish words but leaves this one as it is.
            var destino = new Registro();
            // Registro is the target, so the arguments that pass through the alias can be read
            // back.
            new PRIRONOR.Core.Commands.AliasCommand("mt_grab", "", destino).Run(new[] { "scale", "0.7" });
            Assert.Equal(new[] { "scale", "0.7" }, destino.Recibido);
            // "master" comes through as "maestro", which shows the alias still translates other
            // words.
            new PRIRONOR.Core.Commands.AliasCommand("mt_learn", "", destino).Run(new[] { "master" });
            Assert.Equal(new[] { "maestro" }, destino.Recibido);
        }

        /// <summary>
        /// A console command that only keeps the arguments of its last call.
        /// </summary>
        private sealed class Registro : Jotunn.Entities.ConsoleCommand
        {
            /// <summary>
            /// Replaced on every Run, so each assertion sees only the latest call.
            /// </summary>
            public string[] Recibido;
            public override string Name => "registro";
            public override string Help => "";
            public override void Run(string[] args) { Recibido = args; }
        }

        [Fact]
        public void MAG34_MtDumpBodyEscribeElCuerpo()
        {
            // Run before the try, so the file it writes is deleted in finally.
            string salida = _mundo.Ejecutar("mt_dump_body");
            string ruta = System.IO.Path.Combine(MTMagiaPlugin.ModelDir, "cuerpo_hombre.txt");
            try
            {
                // The output must report 0 vertices and 2 bones.
                Assert.Contains("mt_dump_body: 0 vertices, 2 bones", salida);
                string[] lineas = System.IO.File.ReadAllLines(ruta);
                // The first line must start with "CUERPO hombre", and the third with the bone
                // record "B Head Hips".
                Assert.StartsWith("CUERPO hombre", lineas[0]);
                Assert.StartsWith("B Head Hips", lineas[2]);
            }
            finally
            {
                // Deleted even if the assertions fail.
                System.IO.File.Delete(ruta);
            }
        }

        [Fact]
        public void MAG32_MtGiveDaPorNombreIngles()
        {
            Libre();
            var apartados = Apartar();
            try
            {
                // Sixty frames pass before counting; Hay counts both the bag and the ground.
                string salida = _mundo.Ejecutar("mt_give magic_scroll 2", "mt_give apprentice_wand", "/frames 60");
                Assert.Contains("Given 2 × magic_scroll (MT_PergaminoMagiaRara)", salida);
                Assert.Equal(2, Hay("MT_PergaminoMagiaRara"));
                Assert.Equal(1, Hay("MT_VaritaAprendiz"));
                // An unknown name is answered with the list of items.
                Assert.Contains("Items: outfit, coat", _mundo.Ejecutar("mt_give nothing_like_this"));
            }
            finally
            {
                Recoger("MT_PergaminoMagiaRara", "MT_VaritaAprendiz");
                Devolver(apartados);
            }
        }

        [Fact]
        public void MAG33_MtTestManaLlenaElMana()
        {
            Libre();
            // Spends 5 eitr so that the refill can be seen.
            P.UseEitr(5f);
            Assert.Contains("mt_test: mana full", _mundo.Ejecutar("mt_test mana"));
            // Eitr must be full again, to one decimal place.
            Assert.Equal(P.GetMaxEitr(), P.GetEitr(), 1);
            Assert.Contains("mt_test: automatic ejection ON", _mundo.Ejecutar("mt_test eject"));
            // The eject switch is stored as "1" in custom data and removed on the next line.
            Assert.Equal("1", P.m_customData["MT_ExpulsionMk"]);
            P.m_customData.Remove("MT_ExpulsionMk");
        }

        [Fact]
        public void MAG35_MtJefesNombraLosJefes()
        {
            string salida = _mundo.Ejecutar("mt_jefes");
            // A regex: a number in brackets, then a list in which Bonemass comes before gd_king.
            Assert.Matches("mt_jefes \\(\\d+\\): .*Bonemass.*gd_king", salida);
            Assert.Contains("nombres escritos en BepInEx/LogOutput.log", salida);
        }
    }
}
