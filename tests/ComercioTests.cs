/*
 * Exercises the trade feature end to end and through its rule classes. World facts spawn Haldor, a
 * Dverger or a bank piece, then open windows by interacting, with LeftShift held for the haggling
 * window. They drive those windows with console clicks and key presses and read labels back from
 * /screen with small regex helpers, checking both the screen and the objects' state. Items are set
 * aside and returned, coins emptied and windows closed in finally blocks. The last five facts call
 * the price, haggling, market and bank rules directly with fixed numbers.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using PRIRONOR.Comercio;
using PRIRONOR.Comercio.Mercado;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.Npc;
using PRIRONOR.Dialogos.Rueda;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Comercio: merchants, haggling, the world market and the guild bank, as the player reaches them.</summary>
    [Collection("Mundo")]
    public class ComercioTests
    {
        private readonly Mundo _mundo;
        public ComercioTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        private static int Cuenta(string prefab) => P.GetInventory().CountItems(prefab);

        private void Vaciar(string prefab)
        {
            P.GetInventory().RemoveItem(prefab, Cuenta(prefab));
        }

        // Only that item to sell: what other tests left in the bag waits aside, and comes back after.
        private static List<ItemDrop.ItemData> Apartar(string nombre)
        {
            // Removes every item whose shared name differs from nombre, so the Sell list holds
            // only the item under test. nombre is the $item_ name, not the prefab name.
            var aparte = P.GetInventory().GetAllItems().Where(i => i.m_shared.m_name != nombre).ToList();
            foreach (var i in aparte) P.GetInventory().RemoveItem(i);
            return aparte;
        }

        private static void Devolver(List<ItemDrop.ItemData> aparte)
        {
            // Adds the set-aside items back; the callers do this in finally so they return even
            // when an assertion fails.
            foreach (var i in aparte) P.GetInventory().AddItem(i);
        }

        // Haldor one step in front of the player (nearer than anything other tests left).
        private Trader Haldor()
        {
            // Haldor is spawned half a metre ahead, and two frames pass before he is used.
            Trader t = _mundo.Poner<Trader>("/spawn Haldor 0.5");
            _mundo.Ejecutar("/frames 2");
            return t;
        }

        private void AbrirConShift(Trader t)
        {
            // The journal's path page opens once after spawn and covers the window: closed first.
            if (_mundo.Ejecutar("/screen").Contains("Label: [J] or Esc closes the journal")) _mundo.Ejecutar("/key Escape");
            Mundo.Mira(t.gameObject);
            _mundo.Ejecutar("/hold LeftShift", "/interact", "/release LeftShift");
        }

        private void Quitar(GameObject go)
        {
            // Closes whichever of the three windows is open, so the next test's interact does not
            // land in a leftover window.
            if (VentanaComercio.Abierta) VentanaComercio.Cerrar();
            if (VentanaBanco.Abierta) VentanaBanco.Cerrar();
            if (RuedaConversacion.Abierta) RuedaConversacion.Cerrar();
            if (go != null) ZNetScene.instance.Destroy(go);
            _mundo.Ejecutar("/frames 2");
        }

        // The number drawn right after a label on screen.
        private static int Tras(string pantalla, string etiqueta)
        {
            // Matches the label line, then the digits and commas on the next Label line. Commas
            // are stripped before parsing, so 1,200 reads as 1200. A missing label fails with the
            // whole screen in the message.
            Match m = Regex.Match(pantalla, "Label: " + Regex.Escape(etiqueta) + "\\r?\\nLabel: ([0-9,]+)");
            Assert.True(m.Success, etiqueta + " not on screen:\n" + pantalla);
            return int.Parse(m.Groups[1].Value.Replace(",", ""));
        }

        // Clicks the price field and types a new value.
        private string Teclear(string actual, int valor)
        {
            // Clicks the field by its current text, presses Backspace once per character to empty
            // it, then types each digit on the keypad: 45 becomes Keypad4, Keypad5.
            var lineas = new System.Collections.Generic.List<string> { "/click " + actual };
            for (int i = 0; i < actual.Length; i++) lineas.Add("/key Backspace");
            foreach (char c in valor.ToString()) lineas.Add("/key Keypad" + c);
            lineas.Add("/screen");
            return _mundo.Ejecutar(lineas.ToArray());
        }

        /// <summary>
        /// Digits of the first TextField; an empty field or no field gives an empty string.
        /// </summary>
        private static string Campo(string pantalla) => Regex.Match(pantalla, "TextField: ([0-9]*)").Groups[1].Value;

        // COM-01
        [Fact]
        public void ShiftEnUnMercaderDelJuegoAbreElMercaderQueRegatea()
        {
            Trader t = Haldor();
            try
            {
                Assert.NotNull(t.GetComponent<ComercianteNpc>());
                Assert.Contains("Trade (haggle)", t.GetHoverText());

                // A plain interact opens the game's own store, not the haggling window; only the
                // Shift path opens VentanaComercio.
                Mundo.Mira(t.gameObject);
                _mundo.Ejecutar("/interact");
                Assert.False(VentanaComercio.Abierta);
                Assert.True(StoreGui.IsVisible());
                _mundo.Ejecutar("/key Escape");

                AbrirConShift(t);
                string pantalla = _mundo.Ejecutar("/screen");
                Assert.True(VentanaComercio.Abierta);
                Assert.Contains("Label: Traveling trader", pantalla);
                Assert.Contains("Label: Merchant's gold", pantalla);
            }
            finally { Quitar(t.gameObject); }
        }

        // COM-02: selling to the merchant, haggled (reject, counter, accept), coins move and Regateo trains.
        [Fact]
        public void VentaRegateadaRechazaContraofertaYAceptaYEntrenaRegateo()
        {
            Vaciar("Coins");
            Vaciar("DragonEgg");
            _mundo.Ejecutar("/give DragonEgg 1");
            // Set aside after the egg is given, so the egg stays in the bag while everything else
            // waits.
            var aparte = Apartar("$item_dragonegg");
            Trader t = Haldor();
            try
            {
                AbrirConShift(t);
                string pantalla = _mundo.Ejecutar("/click Sell", "/screen");
                // The offer shown must equal PrecioVenta for the egg in the bag.
                int oferta = Tras(pantalla, "Merchant's offer per unit");
                ComercianteNpc com = t.GetComponent<ComercianteNpc>();
                Assert.Equal(com.PrecioVenta(P, P.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "DragonEgg")), oferta);
                int oroMercader = com.Oro;

                // Three times the offer: refused, nothing moves.
                pantalla = Teclear(Campo(pantalla), oferta * 3);
                pantalla = _mundo.Ejecutar("/click Sell#2", "/screen");
                Assert.Contains("Label: The merchant refuses that price.", pantalla);
                Assert.Equal(1, Cuenta("DragonEgg"));

                // A little over what it tolerates: a counter offer, put in the field.
                float tolerancia = RegateoRules.ToleranciaMaxima(MTComercioPlugin.NivelHabilidad(P),
                    ComercioRules.BonoReputacion(ComercianteNpc.Reputacion(P, com.Perfil)) / 0.1f,
                    PRIRONOR.Core.Especialidades.Gremio.Rango(P), MercadoVivoRules.AjusteToleranciaLiquidez(com.Oro, com.Perfil.OroMaximo));
                // Asks 1.5 times the tolerance above the offer, beyond acceptance. With an offer
                // of 100 and a tolerance of 0.2 it asks 130, and the counter offer must fall
                // strictly between 100 and 130.
                int alto = (int)Math.Floor(oferta * (1f + tolerancia * 1.5f));
                Teclear(Campo(pantalla), alto);
                pantalla = _mundo.Ejecutar("/click Sell#2", "/screen");
                Assert.Contains("Label: Too much. The merchant offers ", pantalla);
                Assert.Equal(1, Cuenta("DragonEgg"));
                // The counter offer is written into the field, so clicking Sell#2 again accepts it
                // as it stands.
                int contra = int.Parse(Campo(pantalla));
                Assert.True(contra > oferta && contra < alto);

                // The counter offer taken: sold at it, coins move both ways, Regateo trains.
                float antes = P.GetSkillFactor(MTComercioPlugin.RegateoSkill);
                pantalla = _mundo.Ejecutar("/click Sell#2", "/screen");
                Assert.Contains($"Label: Deal! The merchant pays {contra} gold.", pantalla);
                Assert.Equal(0, Cuenta("DragonEgg"));
                // Coins were emptied first, so the bag holds exactly the agreed price.
                Assert.Equal(contra, Cuenta("Coins"));
                Assert.Equal(oroMercader - contra, com.Oro);
                Assert.True(P.GetSkillFactor(MTComercioPlugin.RegateoSkill) > antes);
            }
            finally { Quitar(t.gameObject); Vaciar("Coins"); Devolver(aparte); }
        }

        // COM-03: a merchant's stock (the profile another part gives it) is bought at the rules' price.
        [Fact]
        public void ComprarAlMercaderCobraElPrecioDeLasReglas()
        {
            Vaciar("Coins");
            Vaciar("Bronze");
            _mundo.Ejecutar("/give Coins 300");
            Trader t = Haldor();
            // Gives Haldor a test profile with 500 maximum gold whose only offer is Bronze, so For
            // sale lists Bronze.
            ComercianteNpc com = ComercianteNpc.Agregar(t.gameObject, new PerfilComercio
            {
                Id = "prueba_herrero", NombreKey = "com_traveling_trader", OroMaximo = 500,
                Ofertas = { new OfertaComercio("Bronze", 5, "", true) }
            });
            try
            {
                AbrirConShift(t);
                string pantalla = _mundo.Ejecutar("/click For sale", "/screen");
                // Reads the stock from the N left label.
                int quedan = int.Parse(Regex.Match(pantalla, "Label: ([0-9]+) left").Groups[1].Value);
                Assert.True(quedan > 0);
                int precio = com.PrecioTotal(P, "Bronze", 1);
                Assert.Equal(precio, Tras(pantalla, "Total"));

                pantalla = _mundo.Ejecutar("/click Buy", "/screen");
                Assert.Contains($"for {precio} gold.", pantalla);
                Assert.Equal(1, Cuenta("Bronze"));
                Assert.Equal(300 - precio, Cuenta("Coins"));
                // Existencia is read by value: when the last Bronze is bought, FirstOrDefault
                // gives the default with a null Id, counted as 0 left.
                Existencia resto = com.Existencias.FirstOrDefault(e => e.Id == "Bronze");
                Assert.Equal(quedan - 1, resto.Id == null ? 0 : resto.Cantidad);
            }
            finally { Quitar(t.gameObject); Vaciar("Coins"); Vaciar("Bronze"); }
        }

        // COM-04: what is sold lowers the item's world price index (registry operation "mercado").
        [Fact]
        public void VenderMueveElIndiceDelMercadoMundial()
        {
            Vaciar("Coins");
            Vaciar("Silver");
            _mundo.Ejecutar("/give Silver 1");
            var aparte = Apartar("$item_silver");
            Trader t = Haldor();
            try
            {
                float antes = MercadoMundo.Indice("Silver");
                AbrirConShift(t);
                // Sell#2 is clicked with the field left at the merchant's offer, so the sale goes
                // through without haggling.
                string pantalla = _mundo.Ejecutar("/click Sell", "/click Sell#2", "/frames 2", "/screen");
                Assert.Contains("Label: Sold ", pantalla);
                Assert.True(MercadoMundo.Indice("Silver") < antes);
                // The index is also written to the world registry under mercado, as an entry
                // starting with Silver=.
                Assert.Contains("Silver=", PRIRONOR.Core.Registro.RegistroMundo.Leer("mercado"));
            }
            finally
            {
                Quitar(t.gameObject);
                Vaciar("Coins");
                Devolver(aparte);
            }
        }

        // COM-05
        [Fact]
        public void ElBancoGuardaYDevuelveMonedas()
        {
            Vaciar("Coins");
            _mundo.Ejecutar("/give Coins 50");
            // Earlier tests may have left a balance, so every later check is relative to this one.
            int saldo = CuentaBanco.Instancia.Saldo(P);
            GameObject banco = _mundo.Poner<PiezaBanco>("/place MT_Banco").gameObject;
            try
            {
                _mundo.Ejecutar("/frames 2");
                Mundo.Mira(banco);
                string pantalla = _mundo.Ejecutar("/interact", "/screen");
                Assert.True(VentanaBanco.Abierta);
                Assert.Contains("Label: Guild bank", pantalla);

                // Deposit with the field untouched takes all 50 coins; after withdrawing 20 the
                // balance stands 30 above the start.
                pantalla = _mundo.Ejecutar("/click Deposit", "/screen");
                Assert.Contains("Label: Deposited 50 gold.", pantalla);
                Assert.Equal(0, Cuenta("Coins"));
                Assert.Equal(saldo + 50, CuentaBanco.Instancia.Saldo(P));

                Teclear(Campo(pantalla), 20);
                pantalla = _mundo.Ejecutar("/click Withdraw", "/screen");
                Assert.Contains("Label: Withdrew 20 gold.", pantalla);
                Assert.Equal(20, Cuenta("Coins"));
                Assert.Equal(saldo + 30, CuentaBanco.Instancia.Saldo(P));
            }
            finally { Quitar(banco); Vaciar("Coins"); }
        }

        // COM-06
        [Fact]
        public void LaRuedaDeConversacionOfreceComerciarEnUnaTiendaQueLoTiene()
        {
            Character npc = _mundo.Poner<Character>("/spawn Dverger 0.5");
            // The Dverger is put on the players' faction and given a companion component and the
            // traveling merchant's shop. It must accept following the player before the wheel is
            // tried.
            npc.m_faction = Character.Faction.Players;
            CompaneroNpc comp = npc.gameObject.AddComponent<CompaneroNpc>();
            ComercianteNpc tienda = ComercianteNpc.Agregar(npc.gameObject, MercaderValheim.Ambulante);
            _mundo.Ejecutar("/frames 2");
            Assert.True(comp.Seguir(P, out _));
            try
            {
                Mundo.Mira(npc.gameObject);
                string pantalla = _mundo.Ejecutar("/interact", "/screen");
                Assert.True(RuedaConversacion.Abierta);
                // With EnRueda off the wheel offers no Trade; turning it on adds Trade, and
                // clicking it opens the haggling window.
                Assert.DoesNotContain("Label: Trade", pantalla);
                RuedaConversacion.Cerrar();

                tienda.EnRueda = true;
                Mundo.Mira(npc.gameObject);
                pantalla = _mundo.Ejecutar("/interact", "/screen");
                Assert.Contains("Label: Trade", pantalla);
                _mundo.Ejecutar("/click Trade");
                Assert.True(VentanaComercio.Abierta);
            }
            finally
            {
                comp.Despedir();
                Quitar(npc.gameObject);
            }
        }

        // The biome rules read the game's biome flags: each biome gets the goods it is known for.
        [Fact]
        public void ElBiomaDelJuegoEligeSuReglaDePrecio()
        {
            // Each biome's known material sells at 0.85, and Barley over Ocean gets 1. Index 0 and
            // 1 pick from a biome's local materials, and a Mountain WolfPelt buys at 0.90.
            Assert.Equal(0.85f, MercadoVivoRules.FactorBiomaVenta((int)Heightmap.Biome.Meadows, Categoria.Material, "DeerHide"));
            Assert.Equal(0.85f, MercadoVivoRules.FactorBiomaVenta((int)Heightmap.Biome.BlackForest, Categoria.Material, "CopperOre"));
            Assert.Equal(0.85f, MercadoVivoRules.FactorBiomaVenta((int)Heightmap.Biome.Swamp, Categoria.Material, "Guck"));
            Assert.Equal(0.85f, MercadoVivoRules.FactorBiomaVenta((int)Heightmap.Biome.Mountain, Categoria.Material, "WolfPelt"));
            Assert.Equal(0.85f, MercadoVivoRules.FactorBiomaVenta((int)Heightmap.Biome.Plains, Categoria.Material, "Barley"));
            Assert.Equal(1f, MercadoVivoRules.FactorBiomaVenta((int)Heightmap.Biome.Ocean, Categoria.Material, "Barley"));
            Assert.Contains(MercadoVivoRules.ObtenerMaterialLocalBioma((int)Heightmap.Biome.Plains, 0), new[] { "Needle", "Flax" });
            Assert.Contains(MercadoVivoRules.ObtenerMaterialLocalBioma((int)Heightmap.Biome.Mountain, 1), new[] { "WolfPelt", "FreezeGland" });
            Assert.Equal(0.90f, MercadoVivoRules.FactorBiomaCompra((int)Heightmap.Biome.Mountain, Categoria.Material, "WolfPelt"));
        }

        [Fact]
        public void RegateoContraofertaEntreLaToleranciaYSuMargen()
        {
            // With zero skill, reputation and rank, an ask of 1.4 tolerances over 100 draws a
            // counter at 0.85 of the tolerance. With a tolerance of 0.2 that is an ask of 128 and
            // a counter of 117, which is then accepted. Any ask on a base of 0 is refused.
            float tol = RegateoRules.ToleranciaMaxima(0f, 0f, 0);
            EvaluacionRegateo ev = RegateoRules.Evaluar(100, 100 + (int)(100 * tol * 1.4f), 0f, 0f, 0);
            Assert.Equal(ResultadoRegateo.Contraoferta, ev.Resultado);
            Assert.Equal(100 + (int)Math.Round(100 * tol * 0.85f), ev.PrecioAcordado);
            Assert.Equal(ResultadoRegateo.Aceptado, RegateoRules.Evaluar(100, ev.PrecioAcordado, 0f, 0f, 0).Resultado);
            Assert.Equal(ResultadoRegateo.Rechazado, RegateoRules.Evaluar(0, 5, 0f, 0f, 0).Resultado);
        }

        [Fact]
        public void VentaNuncaRindeLoQueCuestaYSeSatura()
        {
            // On a base of 50, the sale price stays below the purchase price. Selling at
            // Saturacion(5) pays 0, and DemandaDelDia with no categories gives -1.
            int venta = ComercioRules.PrecioVenta(50f, 0, 5, 1f, true, 0.5f, 1f);
            Assert.True(venta < ComercioRules.PrecioCompra(50f, 0, 5, 0f));
            Assert.Equal(0, ComercioRules.PrecioVenta(50f, ComercioRules.Saturacion(5), 5, 1f, false, 0f, 1f));
            Assert.Equal(-1, ComercioRules.DemandaDelDia(3, 7, new Categoria[0]));
        }

        [Fact]
        public void ElIndiceCaeConLasVentasConSueloYVuelveConLosDias()
        {
            // Ten sales lower the index from 1, any count drives it down to the Minimo floor, and
            // five days of Reponer raise it without reaching 1 again.
            float i = MercadoRules.Mover(1f, 10, 10f, 0.5f);
            Assert.True(i < 1f);
            Assert.Equal(MercadoRules.Minimo, MercadoRules.Mover(1f, 999, 1f, 1f));
            Assert.True(MercadoRules.Reponer(i, 5f) > i && MercadoRules.Reponer(i, 5f) < 1f);
        }

        [Fact]
        public void ElBancoNoDaMasDelSaldoYCobraSuComision()
        {
            // Asking for 60 against 50, or for -5, gives 0. Retirable(30, 100) gives 30, the
            // commission on 50 is 1, MesesCumplidos(10, 70) is 2, and non-numeric text reads as 0.
            Assert.Equal(0, BancoRules.CantidadValida("60", 50));
            Assert.Equal(0, BancoRules.CantidadValida("-5", 50));
            Assert.Equal(30, BancoRules.Retirable(30, 100));
            Assert.Equal(1, BancoRules.Comision(50, 1));
            Assert.Equal(2, BancoRules.MesesCumplidos(10, 70));
            Assert.Equal(0, BancoRules.Leer("abc"));
        }
    }
}
