/*
 * Strikes building pieces and checks how much health they lose. A blueprint placed with its shield
 * keeps a wall at full health under a sword swing and shows the guardstone shield effect beside
 * the player. A Fireball at the player's own wall does nothing at a `ProjectilesHitOwnBuildings`
 * of 0 and some damage at 0.5. Each test snapshots pieces, inventory, custom data or the setting
 * first, and its `finally` destroys or restores them, since the world is shared.
 */
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Core.Planos;
using PRIRONOR.Magia;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>Hits on building pieces: the Guild shield keeps its pieces whole (CORE-46), a magic projectile does the
    /// share its owner setting gives (MAG-24).</summary>
    [Collection("Mundo")]
    public class ObrasGolpesTests
    {
        /// <summary>
        /// The shared world fixture, as in the other test classes of the collection.
        /// </summary>
        private readonly Mundo _mundo;
        public ObrasGolpesTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        // What the test gave the player goes (unequipped first).
        private static void QuitarNuevos(HashSet<ItemDrop.ItemData> antes)
        {
            // Items are matched by reference against the snapshot, so only new entries go; extra
            // units added to a stack that was already there stay. `ToList` copies the list first
            // because the loop removes from it.
            foreach (ItemDrop.ItemData it in P.GetInventory().GetAllItems().Where(i => !antes.Contains(i)).ToList())
            {
                if (it.m_equipped) P.UnequipItem(it, false);
                P.GetInventory().RemoveItem(it);
            }
        }

        // CORE-46: a blueprint built with its shield; a sword swing at one of its walls leaves it whole and flashes the shield.
        [Fact]
        public void Core46_ElEscudoDelPlanoGuardaLaVidaDeSusPiezas()
        {
            // Cheats are turned on only when off, since the command toggles them.
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
            _mundo.Ejecutar("/goto 640 -640");
            P.transform.rotation = Quaternion.identity;   // facing north: the blueprint stands 5 m ahead
            // The pieces already in the world, so the `finally` destroys only what the blueprint
            // built.
            var antes = new HashSet<Piece>(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None));
            var bolsa = new HashSet<ItemDrop.ItemData>(P.GetInventory().GetAllItems());
            // Stays null if the test fails before the shield is found; the `finally` then skips
            // destroying it.
            EscudoGremio escudo = null;
            try
            {
                // The blueprint must report six pieces built and a shield raised.
                Assert.Contains("Built 6 pieces, shielded.", _mundo.Ejecutar("mt_plano_colocar aldea_casa_granjero"));
                escudo = EscudoGremio.MasCercano(P.transform.position);
                // Moves four metres north, toward the blueprint, then swings the sword at a wall;
                // health must read 100 both before and after.
                string salida = _mundo.Ejecutar("/goto 640 -636", "/equip SwordIron", "/attack woodwall");
                Assert.Contains("Attacked woodwall: health 100 -> 100.", salida);
                // The shield's flash is found by transform name prefix within three metres of the
                // player.
                Assert.Contains(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None),
                    t => t.name.StartsWith("fx_guardstone_shield") && Vector3.Distance(t.position, P.transform.position) < 3f);
            }
            finally
            {
                foreach (Piece pz in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(pz => !antes.Contains(pz)))
                    ZNetScene.instance.Destroy(pz.gameObject);
                if (escudo != null) ZNetScene.instance.Destroy(escudo.gameObject);
                QuitarNuevos(bolsa);
                // One frame lets the destroyed objects go before the next test.
                _mundo.Ejecutar("/frames 1");
            }
        }

        // MAG-24: a Fireball at the player's own wall does the part that ProjectilesHitOwnBuildings sets: none at 0, some at 0.5.
        [Fact]
        public void Mag24_LaBolaDeFuegoALaParedPropiaHaceLaParteDeProyectilesObrasPropias()
        {
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
            // Custom data is copied because the `finally` clears it and writes this copy back,
            // undoing whatever the spell lines stored.
            var datos = new Dictionary<string, string>(P.m_customData);
            var bolsa = new HashSet<ItemDrop.ItemData>(P.GetInventory().GetAllItems());
            // The `finally` writes this value back straight into the entry that `mt_cfg set
            // ProjectilesHitOwnBuildings` changes.
            float parte = MTMagiaPlugin.ProyectilesObrasPropias.Value;
            _mundo.Ejecutar("/goto 660 -660");
            P.transform.rotation = Quaternion.identity;
            // Returns the placed wall nearest the spot the command reports.
            WearNTear pared = _mundo.Poner<WearNTear>("/place woodwall");
            try
            {
                // The spell list is cleared before the Fireball is learned, the wand is equipped,
                // and the player steps three metres south with the view tilted.
                _mundo.Ejecutar("mt_learn forget", "mt_learn bola_fuego", "/equip MT_VaritaAprendiz", "/goto 660 -663", "/look 17");
                // Both shots hit the same wall and the health read is cumulative. The first shot
                // at 0 must leave it at 100, so any loss after the second comes from the 0.5 share
                // alone.
                float Disparo(string valor)
                {
                    // A thousand eitr so the cast is never refused for lack of mana.
                    P.AddEitr(1000f);
                    // Thirty frames and three seconds give the projectile time to reach the wall.
                    _mundo.Ejecutar("mt_cfg set ProjectilesHitOwnBuildings " + valor, "/attack woodwall", "/frames 30", "/wait 3");
                    return pared.GetHealth();
                }
                Assert.Equal(100f, Disparo("0"));
                float tras = Disparo("0.5");
                // At 0.5 the wall must lose some health but not all of it.
                Assert.InRange(tras, 1f, 99f);
            }
            finally
            {
                MTMagiaPlugin.ProyectilesObrasPropias.Value = parte;
                QuitarNuevos(bolsa);
                P.m_customData.Clear();
                foreach (var kv in datos) P.m_customData[kv.Key] = kv.Value;
                if (pared != null) ZNetScene.instance.Destroy(pared.gameObject);
                _mundo.Ejecutar("/look 0", "/frames 1");
            }
        }
    }
}
