/*
 * Drives the art-groups window and the skills wheel with simulated keys and mouse moves in a
 * running game session, checking both the on-screen text and the stored slot contents. Each test
 * calls ConEspada to snapshot the player's custom data and put a sword in hand with the sword
 * style ranked. Its finally block passes that snapshot to Restaurar, which releases held inputs,
 * closes open windows, clears charged arts, removes the sword and writes the snapshot back. Slot
 * contents are read back into an eight-entry RuedaOpcion buffer from the active group, so the slot
 * announced as "slot 3" is read at index 2.
 */
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Core.Barra;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Rueda;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Core's wheel and packs editor driven by the mouse, with MT Espada's real sword techniques.</summary>
    [Collection("Mundo")]
    public class CoreVentanasBTests
    {
        /// <summary>
        /// Shared fixture from the "Mundo" collection; every key, mouse move and console command
        /// goes through its Ejecutar, whose returned text is what the assertions search.
        /// </summary>
        private readonly Mundo _mundo;

        public CoreVentanasBTests(Mundo mundo) { _mundo = mundo; }

        /// <summary>
        /// Reads Player.m_localPlayer on each access instead of keeping a copy.
        /// </summary>
        private static Player P => Player.m_localPlayer;

        // A sword in hand and the Sword God style at Saint: its first techniques are known. Returns what to put back.
        private Dictionary<string, string> ConEspada()
        {
            // The copy is taken before the rank or any slot changes, so Restaurar can bring back
            // exactly this set of keys.
            var antes = new Dictionary<string, string>(P.m_customData);
            // devcommands is issued only when cheats are off, and always before the style-rank
            // command runs.
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
            _mundo.Ejecutar("mt_style_rank sword 3", "/equip SwordIron", "/wait 1");
            return antes;
        }

        private void Restaurar(Dictionary<string, string> antes)
        {
            // Inputs are released first, so a test that failed while holding Mouse0 or Q does not
            // leave them pressed for the next test.
            _mundo.Ejecutar("/release Mouse0", "/release Q", "/mouse 960 540");
            // At most three Escape presses, stopping as soon as neither the packs window nor the
            // wheel is open.
            for (int i = 0; i < 3 && (VentanaPacks.Abierta || RuedaHabilidades.Abierta); i++) _mundo.Ejecutar("/key Escape");
            _mundo.Ejecutar("mt_style_rank sword 0");
            // Drops any art charged through the wheel, such as the Iai charged in the wheel test.
            Preparadas.Vaciar(P);
            // The ToList copy lets items be removed while looping; only items whose drop prefab is
            // named SwordIron match, and items with no prefab are skipped.
            foreach (ItemDrop.ItemData it in P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "SwordIron").ToList())
            {
                P.UnequipItem(it, false);
                P.GetInventory().RemoveItem(it);
            }
            // Clearing before copying back also removes keys the test added that were not in the
            // snapshot.
            P.m_customData.Clear();
            foreach (var kv in antes) P.m_customData[kv.Key] = kv.Value;
        }

        // CORE-31: an art known dragged from the list into a slot of the group.
        [Fact]
        public void PacksArrastraUnArteConocidoAUnaCasilla()
        {
            var antes = ConEspada();
            try
            {
                BarraProveedor kit = BarraArtes.Para(P);
                Assert.Equal("tecnicas", kit.Id);
                // Two frames let the packs window draw before the screen is read.
                string pantalla = _mundo.Ejecutar("/key P", "/frames 2", "/screen");
                Assert.Contains("Label: Iai", pantalla);
                _mundo.Ejecutar("/mouse Iai", "/hold Mouse0", "/mouse +#3");
                // The assignment message comes back in the output of the release, which ends the
                // drag.
                string salida = _mundo.Ejecutar("/release Mouse0");
                Assert.Contains("Iai assigned to slot 3.", salida);
                var casillas = new RuedaOpcion[8];
                PacksArtes.Llenar(P, kit, PacksArtes.Activo(P, kit), casillas);
                // "slot 3" in the message is index 2 here, because the buffer is zero-based.
                Assert.Equal("Iai", (casillas[2]?.Dato as Habilidad)?.Nombre);
                Assert.Contains("Placing into Group 1, slot 4", _mundo.Ejecutar("/screen"));
                _mundo.Ejecutar("/key Escape");
                Assert.False(VentanaPacks.Abierta);
            }
            finally { Restaurar(antes); }
        }

        // CORE-30: the wheel's pointer follows the mouse; releasing Q uses the marked art, a number key puts it on the bar.
        [Fact]
        public void RuedaEligeConElRatonUsaAlSoltarYAsignaConNumero()
        {
            var antes = ConEspada();
            try
            {
                BarraProveedor kit = BarraArtes.Para(P);
                // Places Iai in slot 3 the same way as the drag test, then closes the window so
                // that Q can open the wheel.
                _mundo.Ejecutar("/key P", "/frames 2", "/mouse Iai", "/hold Mouse0", "/mouse +#3", "/release Mouse0", "/key Escape");
                // Slot 3 of the wheel's page is to the right of its centre.
                _mundo.Ejecutar("/mouse 960 540", "/hold Q", "/frames 2");
                Assert.True(RuedaHabilidades.Abierta);
                // With the pointer at the centre, Iai's cost and cooldown label is not drawn yet.
                Assert.DoesNotContain("18 stamina · 9 s", _mundo.Ejecutar("/screen"));
                // Moving 100 pixels right of the centre marks the slot holding Iai, and its label
                // appears.
                string pantalla = _mundo.Ejecutar("/mouse 1060 540", "/frames 2", "/screen");
                Assert.Contains("Label: 18 stamina · 9 s", pantalla);
                Assert.Contains("Iai charged: your next attack releases it.", _mundo.Ejecutar("/release Q"));
                Assert.False(RuedaHabilidades.Abierta);
                Assert.Contains(Preparadas.Lista(P), h => h.Nombre == "Iai");

                // With the wheel held open and Iai still marked, pressing the 2 key below assigns
                // it to bar slot 2, read back at index 1.
                _mundo.Ejecutar("/hold Q", "/mouse 1160 540", "/frames 2");
                Assert.Contains("Iai assigned to slot 2.", _mundo.Ejecutar("/key Alpha2"));
                var casillas = new RuedaOpcion[8];
                PacksArtes.Llenar(P, kit, PacksArtes.Activo(P, kit), casillas);
                Assert.Equal("Iai", (casillas[1]?.Dato as Habilidad)?.Nombre);
                _mundo.Ejecutar("/release Q");
                Assert.False(RuedaHabilidades.Abierta);
            }
            finally { Restaurar(antes); }
        }
    }
}
