/*
 * Checks two merchant jobs as they play out in the shared world. In one, a hired companion buys
 * potions from a nearby merchant's counter; in the other, trophy sales push the world price index
 * low enough to make news. Both reach the haggling window as a player does, holding LeftShift
 * while interacting with a spawned Haldor and clicking through it by label. Afterwards they read
 * the merchant's, companion's and market's state directly. Coins and the items used are emptied
 * before and after, and the finally blocks close windows and destroy what was spawned.
 */
using System.Linq;
using PRIRONOR.Comercio;
using PRIRONOR.Comercio.Mercado;
using PRIRONOR.Core.Registro;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Comercio jobs reached through the pieces of the other parts now in the build.</summary>
    [Collection("Mundo")]
    public class ComercioJobsTests
    {
        private readonly Mundo _mundo;
        public ComercioJobsTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        private static int Cuenta(string prefab) => P.GetInventory().CountItems(prefab);

        /// <summary>
        /// Removes as many as Cuenta reports, leaving none of that prefab.
        /// </summary>
        private static void Vaciar(string prefab) => P.GetInventory().RemoveItem(prefab, Cuenta(prefab));

        // COM-03: a hired companion short of potions, standing by a haggling merchant, buys them from its counter at the
        // merchant's price: coins leave his backpack, the potion goes in, the merchant's stock and gold move.
        [Fact]
        public void ElCompaneroCompraPocionesAlMercaderCercano()
        {
            Vaciar("Coins");
            Vaciar("MeadHealthMinor");
            foreach (Ragdoll r in Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None))
                if (Vector3.Distance(r.transform.position, P.transform.position) < 6f) ZNetScene.instance.Destroy(r.gameObject);
            Character k = _mundo.Poner<Character>("/spawn MT_Kalman 2");
            PRIRONOR.Core.Npc.MochilaNpc mochila = k.GetComponent<PRIRONOR.Core.Npc.MochilaNpc>();
            Trader t = null;
            try
            {
                // Sets mt_kalman_vencido on the companion's ZDO before the first /interact; the
                // reply must then show him following.
                k.GetComponent<ZNetView>().GetZDO().Set("mt_kalman_vencido", true);
                Mundo.Mira(k.gameObject);
                Assert.Contains("Aleksander Kalman follows you.", _mundo.Ejecutar("/interact"));

                // The player sells two potions to Haldor: they stand on his counter.
                _mundo.Ejecutar("/give MeadHealthMinor 2");
                // Haldor is spawned 0.5 m in front so the view lands on him rather than on
                // anything else nearby.
                t = _mundo.Poner<Trader>("/spawn Haldor 0.5");
                ComercianteNpc com = t.GetComponent<ComercianteNpc>();
                // The journal page can cover the window after a spawn, so Escape closes it when
                // its label is on screen.
                if (_mundo.Ejecutar("/frames 2", "/screen").Contains("Label: [J] or Esc closes the journal")) _mundo.Ejecutar("/key Escape");
                Mundo.Mira(t.gameObject);
                // Each potion is sold by clicking it and then the second Sell button, with two
                // frames between sales. For sale then lists the counter, which must show the two
                // sold.
                string pantalla = _mundo.Ejecutar("/hold LeftShift", "/interact", "/release LeftShift",
                    "/click Sell", "/click MeadHealthMinor", "/click Sell#2", "/frames 2",
                    "/click MeadHealthMinor", "/click Sell#2", "/frames 2", "/click For sale", "/screen");
                Assert.Contains("Label: 2 left", pantalla);
                // The merchant's price without the player's discounts is the companion's.
                int precio = com.PrecioNpc("MeadHealthMinor");
                // Reads the digits on the line after the Price per unit label, allowing either
                // line ending.
                int unidad = int.Parse(System.Text.RegularExpressions.Regex.Match(pantalla, "Label: Price per unit\\r?\\nLabel: ([0-9]+)").Groups[1].Value);
                // The companion pays PrecioNpc, the price before the player's discounts, so the
                // two only have to agree when the player has no discount.
                if (com.Descuento(P) == 0f) Assert.Equal(precio, unidad);
                // One unit costs the player what the list says too (the world index counted once).
                Assert.Contains("Label: Total\nLabel: " + unidad + "\n", pantalla.Replace("\r", ""));
                _mundo.Ejecutar("/key Escape");

                // Snapshot before the wait. The companion carries 2 potions, so one purchase
                // within 21 s brings him to 3, moves precio from his gold to the merchant's, and
                // leaves 1 of the 2 on the counter.
                int oro = mochila.Oro, pociones = mochila.Pociones, oroTienda = com.Oro;
                Assert.Equal(2, pociones);
                _mundo.Ejecutar("/wait 21");
                Assert.Equal(oro - precio, mochila.Oro);
                Assert.Equal(3, mochila.Pociones);
                Assert.Equal(oroTienda + precio, com.Oro);
                Assert.Equal(1, com.Existencias.First(e => e.Id == "MeadHealthMinor").Cantidad);
                // N opens the group window, whose backpack line must show the new gold and 3
                // potions; Close shuts it again.
                pantalla = _mundo.Ejecutar("/key N", "/frames 2", "/screen", "/click Close", "/frames 2");
                Assert.Contains($"Label: Backpack: {oro - precio} coins · 3 potions", pantalla);
            }
            finally
            {
                if (VentanaComercio.Abierta) VentanaComercio.Cerrar();
                if (PRIRONOR.Core.Npc.VentanaGrupo.Abierta) _mundo.Ejecutar("/click Close");
                // The companion is dismissed before being destroyed. After two frames,
                // LiberarAusentes runs for the player so no hire stays tied to the removed
                // companion.
                PRIRONOR.Core.Npc.Companeros.De(k)?.Despedir();
                ZNetScene.instance.Destroy(k.gameObject);
                if (t != null) ZNetScene.instance.Destroy(t.gameObject);
                _mundo.Ejecutar("/frames 2");
                PRIRONOR.Core.Npc.Companeros.LiberarAusentes(P);
                Vaciar("Coins");
                Vaciar("MeadHealthMinor");
            }
        }

        // COM-04: trophies sold to Haldor push their world index under the cheap mark, and that makes the news.
        [Fact]
        public void VenderTrofeosHastaAbaratarlosDaUnaNoticia()
        {
            Vaciar("Coins");
            Vaciar("TrophyHatchling");
            _mundo.Ejecutar("/give TrophyHatchling 2");
            Trader t = _mundo.Poner<Trader>("/spawn Haldor 0.5");
            try
            {
                // The trophy index must start at 0.8 or above so that two sales are what takes it
                // below 0.8, the cheap mark behind the news of type barato.
                Assert.True(MercadoMundo.Indice("TrophyHatchling") >= 0.8f);
                if (_mundo.Ejecutar("/frames 2", "/screen").Contains("Label: [J] or Esc closes the journal")) _mundo.Ejecutar("/key Escape");
                Mundo.Mira(t.gameObject);
                string pantalla = _mundo.Ejecutar("/hold LeftShift", "/interact", "/release LeftShift",
                    "/click Sell", "/click TrophyHatchling", "/click Sell#2", "/frames 2",
                    "/click TrophyHatchling", "/click Sell#2", "/frames 2", "/screen");
                // Only the second sale's message is on screen, hence x1; the bag must then hold no
                // trophies.
                Assert.Contains("Label: Sold TrophyHatchling x1", pantalla);
                Assert.Equal(0, Cuenta("TrophyHatchling"));
                Assert.True(MercadoMundo.Indice("TrophyHatchling") < 0.8f);
                Assert.Contains(Noticias.Lista(), n => n.Tipo == "barato" && n.A == "TrophyHatchling");
            }
            finally
            {
                if (VentanaComercio.Abierta) VentanaComercio.Cerrar();
                ZNetScene.instance.Destroy(t.gameObject);
                _mundo.Ejecutar("/frames 2");
                Vaciar("Coins");
                Vaciar("TrophyHatchling");
            }
        }
    }
}
