/*
 * Drives three player-facing jobs through the shared Mundo fixture, which runs console and input
 * commands and returns what the game printed. Each test puts its steps inside Sesion. Sesion first
 * notes the bag, custom data, status effects, placed pieces and loose drops. After the job, its
 * finally block rolls all of that back and returns the player to where it started. The assertions
 * check both the printed text and the live game objects, so the tests depend on the exact wording
 * of the command output.
 */
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Magia;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Magia (012): an upgrade-only staff raised at the Galdr table (MAG-17), a potion base fermented
    /// in the vanilla Fermenter (MAG-19) and a Magia item bought from Haldor's store (MAG-25), as the player reaches them.</summary>
    [Collection("Mundo")]
    public class MagiaJobsDTests
    {
        /// <summary>
        /// Fixture shared by the "Mundo" xUnit collection, so tests in it run one after another
        /// against the same world, and each one must undo what it changes.
        /// </summary>
        private readonly Mundo _mundo;
        public MagiaJobsDTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        // The player's bag, saved data and status effects as they were, and the pieces placed here gone, after the job.
        private void Sesion(System.Action prueba)
        {
            // Presses Escape at most four times, until neither the menu, the journal window nor
            // the store is open. Input sent by the job would otherwise reach the open window, and
            // the cap keeps a window that won't close from looping forever.
            for (int i = 0; i < 4 && (Menu.IsVisible() || PRIRONOR.Core.Diario.DiarioVentana.Abierto || StoreGui.IsVisible()); i++)
                _mundo.Ejecutar("/key Escape");
            // The state is checked first because devcommands toggles cheats, so running it without
            // the check could switch them off.
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
            Inventory bolsa = P.GetInventory();
            // Unequipped items leave the bag for the length of the job. Counts such as Cuantos
            // then see only what the job adds, and the job has free slots; equipped gear stays on.
            var guardados = bolsa.GetAllItems().Where(i => !i.m_equipped).ToList();
            foreach (var it in guardados) bolsa.RemoveItem(it);
            // The equipped items that remain are remembered by reference. On cleanup, any item not
            // in this set counts as added by the job.
            var puestos = new HashSet<ItemDrop.ItemData>(bolsa.GetAllItems());
            var datos = new Dictionary<string, string>(P.m_customData);
            // Effects are compared by name hash, so an effect the player already had is kept even
            // if the job applied it again.
            var estados = new HashSet<int>(P.GetSEMan().GetStatusEffects().Select(se => se.NameHash()));
            // Pieces and drops already in the scene are noted so that cleanup destroys only the
            // ones the job created.
            var piezas = new HashSet<Piece>(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None));
            var sueltos = new HashSet<ItemDrop>(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
            Vector3 donde = P.transform.position;
            try { prueba(); }
            finally
            {
                // A job that fails in the middle of a purchase can leave the store open, so it is
                // closed before cleanup.
                if (StoreGui.IsVisible()) _mundo.Ejecutar("/key Escape");
                foreach (Piece pz in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
                    if (pz != null && !piezas.Contains(pz)) ZNetScene.instance.Destroy(pz.gameObject);
                // Only drops whose names end in "(Clone)", meaning ones instantiated at runtime,
                // are destroyed.
                foreach (ItemDrop d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (d != null && !sueltos.Contains(d) && d.name.EndsWith("(Clone)")) ZNetScene.instance.Destroy(d.gameObject);
                // Iterates over a copy because items are removed inside the loop. An equipped new
                // item is unequipped before removal.
                foreach (var it in bolsa.GetAllItems().ToList())
                    if (!puestos.Contains(it)) { if (it.m_equipped) P.UnequipItem(it, false); bolsa.RemoveItem(it); }
                // The set-aside items go back only after the job's items are gone, so the bag has
                // room for them.
                foreach (var it in guardados) bolsa.AddItem(it);
                foreach (var se in P.GetSEMan().GetStatusEffects().ToList())
                    if (!estados.Contains(se.NameHash())) P.GetSEMan().RemoveStatusEffect(se.NameHash(), true);
                // Custom data is replaced as a whole: keys the job added disappear and values it
                // changed are restored.
                P.m_customData.Clear();
                foreach (var kv in datos) P.m_customData[kv.Key] = kv.Value;
                // Invariant culture keeps a decimal point in the coordinates whatever the
                // machine's locale is.
                _mundo.Ejecutar("/goto " + donde.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " "
                                + donde.z.ToString(System.Globalization.CultureInfo.InvariantCulture), "/wait 4");   // Core shields a traveller 3 s
            }
        }

        /// <summary>
        /// Adds up m_stack over every bag item whose drop prefab has that name, and skips items
        /// with no drop prefab. For example, stacks of 40 and 20 Coins give 60.
        /// </summary>
        private static int Cuantos(string prefab) =>
            P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        [Fact]
        public void MAG17_ElBastonDeSoloMejoraSubeDeCalidadEnLaMesaGaldrYDaMasPoder()
        {
            Sesion(() =>
            {
                // The staff has no crafting recipe, so the craft must fail with exactly this
                // message, while /equip still puts an MT_BastonAgua in the hand.
                string salida = _mundo.Ejecutar("/place piece_magetable", "/craft MT_BastonAgua", "/equip MT_BastonAgua");
                Assert.Contains("Nothing crafted: MT_BastonAgua.", salida);     // only by upgrading
                ItemDrop.ItemData baston = P.GetCurrentWeapon();
                Assert.Equal("MT_BastonAgua", baston.m_dropPrefab.name);
                // Fire-school power bonus before the upgrade, the baseline for the +0.02 check
                // below.
                float poder = Focus.PowerBonus(P, Escuela.Fuego);

                // Gives exactly the materials the upgrade needs. The zero count afterwards proves
                // that all of them were consumed.
                salida = _mundo.Ejecutar("/give YggdrasilWood 4", "/give Eitr 6", "/give BlackCore 1", "/upgrade MT_BastonAgua");
                Assert.Contains("Upgraded MT_BastonAgua to quality 2.", salida);
                // Same reference: the upgrade raises the held item in place and does not swap it
                // for a new one.
                Assert.Same(baston, P.GetCurrentWeapon());
                Assert.Equal(2, baston.m_quality);
                // Durability is refilled to the maximum of the new quality.
                Assert.Equal(baston.GetMaxDurability(), baston.m_durability);
                Assert.Equal(0, Cuantos("Eitr") + Cuantos("BlackCore") + Cuantos("YggdrasilWood"));
                Assert.Equal(poder + 0.02f, Focus.PowerBonus(P, Escuela.Fuego), 3);
            });
        }

        [Fact]
        public void MAG19_LaBaseFermentaEnElBarrilYSaleLaPocion()
        {
            Sesion(() =>
            {
                _mundo.Ejecutar("/give MT_BasePocionVidaMenor");
                // Poner runs the placement and returns the component of the object it placed; Mira
                // aims the player at it so that /interact targets the barrel.
                Fermenter barril = _mundo.Poner<Fermenter>("/place fermenter");
                Mundo.Mira(barril.gameObject);
                string salida = _mundo.Ejecutar("/interact");
                Assert.Contains("Interacting with fermenter.", salida);
                // The fermenter takes the base out of the bag when loading.
                Assert.Equal(0, Cuantos("MT_BasePocionVidaMenor"));
                Assert.Equal(Fermenter.Status.Fermenting, barril.GetStatus());

                Mundo.Mira(barril.gameObject);
                _mundo.Ejecutar("/interact", "/time 0.3", "/time 0.8", "/time 0.3", "/time 0.8");    // 1.5 days or more later
                Assert.Equal(Fermenter.Status.Ready, barril.GetStatus());
                Vector3 b = barril.transform.position;
                Mundo.Mira(barril.gameObject);
                // After the wait, the player is moved onto the barrel's x/z. One base must come
                // out as four potions in the bag.
                _mundo.Ejecutar("/interact", "/wait 2", "/goto " + b.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " "
                                + b.z.ToString(System.Globalization.CultureInfo.InvariantCulture), "/frames 10");
                Assert.Equal(Fermenter.Status.Empty, barril.GetStatus());
                Assert.Equal(4, Cuantos("MT_PocionVidaMenor"));
                _mundo.Ejecutar("/time 0.5");
            });
        }

        [Fact]
        public void MAG25_ConLaEDeHaldorSeCompraLaVaritaConMonedas()
        {
            // Declared outside the inner try so that its finally can destroy the trader. Sesion's
            // cleanup removes only pieces and drops, not spawned characters.
            GameObject tienda = null;
            Sesion(() =>
            {
                try
                {
                    _mundo.Ejecutar("/give Coins 100");
                    tienda = _mundo.Poner<Trader>("/spawn Haldor 1").gameObject;
                    Mundo.Mira(tienda);
                    // /screen dumps the visible UI texts, which is how the store's item list is
                    // read.
                    string salida = _mundo.Ejecutar("/interact", "/screen");
                    Assert.True(StoreGui.IsVisible(), salida);
                    Assert.Contains("UI Text ItemElement/name: Apprentice wand", salida);

                    salida = _mundo.Ejecutar("/click Apprentice wand", "/click Buy", "/screen");
                    // Starting from 100 coins, the wand costs 40: 100 − 40 = 60.
                    Assert.Equal(60, Cuantos("Coins"));
                    Assert.Equal(1, Cuantos("MT_VaritaAprendiz"));
                    Assert.DoesNotContain("ItemElement/name: Apprentice wand", salida);       // one a day
                }
                finally
                {
                    if (StoreGui.IsVisible()) _mundo.Ejecutar("/key Escape");
                    if (tienda != null) ZNetScene.instance.Destroy(tienda);
                }
            });
        }
    }
}
