/*
 * Drives the Mk-I armour through the shared `Mundo` world with console lines and checks what the
 * player meets. The checks cover forging from its pieces, the Earth rank it needs, the cannon's
 * eitr cost and heat, the eject key, the shield and cannon that need the armour, lost dodging with
 * faster running, and the `mt_mk1_*` tuning commands. `Poner` records the Earth rank, raises it to
 * 3 and puts the armour on, returning the old rank. `Quitar` must get that value back: it strips
 * every Mk item, clears the eject setting, restores the rank and refills eitr. Every test shares
 * one world, so each one undoes what it changed.
 */
using System.Linq;
using PRIRONOR.Magia;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Mk (003): the Mk armour, its shield and cannon, eject and the mt_mk1_* commands, as the player reaches them.</summary>
    [Collection("Mundo")]
    public class MkTests
    {
        /// <summary>
        /// The fixture shared by the whole "Mundo" collection: every test here acts on the same
        /// running world, so anything a test leaves behind is what the next one finds.
        /// </summary>
        private readonly Mundo _mundo;
        public MkTests(Mundo mundo) { _mundo = mundo; }

        /// <summary>
        /// Read afresh on each use, so it is always the current local player.
        /// </summary>
        private static Player P => Player.m_localPlayer;

        // Windows that take the input (the journal opens once after spawn) closed, cheats on.
        private void Libre()
        {
            // At most four Escape presses, stopping as soon as neither the menu nor the journal is
            // open; the cap ends the loop if a window never closes.
            for (int i = 0; i < 4 && (Menu.IsVisible() || PRIRONOR.Core.Diario.DiarioVentana.Abierto); i++) _mundo.Ejecutar("/key Escape");
            // `devcommands` toggles cheats, so it is sent only when they are off; sending it while
            // they are on would switch them off.
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
        }

        // The armour on with Earth Saint rank; the rank and the Mk gear are given back by Quitar.
        private int Poner(params string[] mas)
        {
            // Windows are closed first so the equip lines are not taken by an open window.
            Libre();
            // The rank is read before it is overwritten, so the caller can hand it to `Quitar` and
            // restore it.
            int rango = Escuelas.Rank(P, Escuela.Tierra);
            // Rank 3 is the level MK02 shows keeps the armour worn, where rank 0 makes it fall
            // off.
            _mundo.Ejecutar("mt_school_rank earth 3", "/equip MT_ArmaduraMk1");
            foreach (string m in mas) _mundo.Ejecutar("/equip " + m);
            // Called again so the test's own input that follows reaches the game.
            Libre();
            return rango;
        }

        /// <summary>
        /// Undoes `Poner`; `rango` is the value `Poner` returned, or the current rank when the test
        /// never changed it.
        /// </summary>
        private void Quitar(int rango)
        {
            // Matches drop prefabs that start with "MT_" and contain "Mk", which takes in the
            // armour and every piece MK01 gives. `ToList` copies the matches first, because items
            // are removed from the same inventory inside the loop.
            foreach (var it in P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("MT_") && i.m_dropPrefab.name.Contains("Mk")).ToList())
            {
                // Unequipped before removal so that no equipment slot still holds a removed item.
                if (it.m_equipped) P.UnequipItem(it, false);
                P.GetInventory().RemoveItem(it);
            }
            // Drops the eject setting MK04 toggles, so later tests start from its default.
            P.m_customData.Remove("MT_ExpulsionMk");
            // The rank goes back first, then five frames pass so the game can react to it before
            // eitr is refilled.
            _mundo.Ejecutar("mt_school_rank earth " + rango, "/frames 5");
            Lleno();
        }

        // The eitr the Mk spent given back, so that others find it full.
        private void Lleno()
        {
            // Adding the full maximum refills eitr whatever was spent.
            P.AddEitr(P.GetMaxEitr());
            _mundo.Ejecutar("/frames 2");
        }

        /// <summary>
        /// Gives all five Mk pieces, then checks that the armour's recipe lists the helmet,
        /// breastplate and greaves, that the Mk-II prefab exists, and the armour's English name.
        /// </summary>
        [Fact]
        public void MK01_LasPiezasSeDanYLaArmaduraSeForjaConEllas()
        {
            Libre();
            string salida = _mundo.Ejecutar("/give MT_CascoMk1", "/give MT_CorazaMk1", "/give MT_GrebasMk1", "/give MT_EscudoMk1", "/give MT_CanonMk1");
            Assert.Contains("Gave 1 MT_CascoMk1.", salida);
            Assert.Contains("Gave 1 MT_CanonMk1.", salida);
            // `FirstOrDefault` yields null when no recipe makes the armour, and the next assert
            // then fails.
            Recipe receta = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == "MT_ArmaduraMk1");
            Assert.NotNull(receta);
            string[] piezas = receta.m_resources.Select(r => r.m_resItem.name).ToArray();
            Assert.Contains("MT_CascoMk1", piezas);
            Assert.Contains("MT_CorazaMk1", piezas);
            Assert.Contains("MT_GrebasMk1", piezas);
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("MT_ArmaduraMk2"));
            Assert.Equal("Mk-I Magic Armour", PRIRONOR.Core.I18n.Tr.Get("magia_armadura_mk1"));
            Quitar(Escuelas.Rank(P, Escuela.Tierra));
        }

        /// <summary>
        /// At Earth rank 0 the armour is refused with a message; at rank 3 the same equip line
        /// keeps it on.
        /// </summary>
        [Fact]
        public void MK02_SinRangoDeTierraLaArmaduraSeSuelta()
        {
            Libre();
            int rango = Escuelas.Rank(P, Escuela.Tierra);
            // Five frames give the game time to act on the rank before `Worn` is read.
            string salida = _mundo.Ejecutar("mt_school_rank earth 0", "/equip MT_ArmaduraMk1", "/frames 5");
            Assert.Contains("You need Earth Saint rank to move the Mk-I armour", salida);
            Assert.False(ArmaduraMk1.Worn(P));

            _mundo.Ejecutar("mt_school_rank earth 3", "/equip MT_ArmaduraMk1", "/frames 5");
            Assert.True(ArmaduraMk1.Worn(P));
            Quitar(rango);
        }

        /// <summary>
        /// Holding the fire button for twenty frames with the cannon equipped must lower eitr and
        /// raise heat.
        /// </summary>
        [Fact]
        public void MK03_ElCanonMantenidoGastaEitrYSeCalienta()
        {
            int rango = Poner("MT_CanonMk1");
            Assert.True(ArmaduraMk1.HoldsCanon(P));
            // Eitr starts full so a drop can be measured against it.
            P.AddEitr(P.GetMaxEitr());
            // Both values are taken before firing, so the asserts compare after against before.
            float eitr = P.GetEitr(), calor = Mk1Canon.Nivel();
            _mundo.Ejecutar("/hold Mouse0", "/frames 20", "/release Mouse0");
            Assert.True(P.GetEitr() < eitr);
            Assert.True(Mk1Canon.Nivel() > calor);
            Quitar(rango);
        }

        /// <summary>
        /// A tap on U flips the eject setting, and holding U for a second ejects: the armour comes
        /// off and a wind-push status effect is applied.
        /// </summary>
        [Fact]
        public void MK04_UCambiaLaExpulsionYMantenidaExpulsa()
        {
            int rango = Poner();
            bool antes = ExpulsionMk.Activa(P);
            string salida = _mundo.Ejecutar("/key U", "/frames 2");
            // The expected message follows the state before the tap. For example, if eject was on,
            // the tap must print "Mk eject: OFF".
            Assert.Contains(antes ? "Mk eject: OFF" : "Mk eject: ON", salida);
            Assert.Equal(!antes, ExpulsionMk.Activa(P));

            // Windows are closed again so the held key reaches the game.
            Libre();
            salida = _mundo.Ejecutar("/hold U", "/wait 1", "/release U");
            Assert.Contains("Eject!", salida);
            Assert.False(ArmaduraMk1.Worn(P));
            // Status effects are looked up by the stable hash of their name.
            Assert.True(P.GetSEMan().HaveStatusEffect("MT_ImpulsoViento".GetStableHashCode()));
            Quitar(rango);
        }

        /// <summary>
        /// Without the armour the shield is refused as too heavy; with it both shield and cannon
        /// equip. An attack then fails to start, and taking the armour off empties both hands.
        /// </summary>
        [Fact]
        public void MK05_EscudoYCanonSoloConLaArmadura()
        {
            Libre();
            string salida = _mundo.Ejecutar("/equip MT_EscudoMk1");
            Assert.Contains("Too heavy: you need the Mk-I armour to wield it", salida);
            Assert.Contains("Could not equip MT_EscudoMk1.", salida);

            int rango = Poner();
            salida = _mundo.Ejecutar("/equip MT_EscudoMk1", "/equip MT_CanonMk1");
            Assert.Contains("Equipped MT_EscudoMk1.", salida);
            Assert.Contains("Equipped MT_CanonMk1.", salida);
            // The elite is spawned so the attack has a target; it is destroyed before `Quitar`.
            Character g = _mundo.Poner<Character>("/spawn Greydwarf_Elite");
            Assert.Contains("The attack did not start", _mundo.Ejecutar("/attack"));

            // Slots are read by field name. Unequipping the chest item, the armour, must leave
            // both hand slots empty.
            P.UnequipItem(ArmaduraMk1.Slot(P, "m_chestItem"), false);
            Assert.Null(ArmaduraMk1.Slot(P, "m_rightItem"));
            Assert.Null(ArmaduraMk1.Slot(P, "m_leftItem"));
            ZNetScene.instance.Destroy(g.gameObject);
            Quitar(rango);
        }

        /// <summary>
        /// With the armour on, a dodge never starts, the armour reports itself powered, and the run
        /// factor reads 1.3.
        /// </summary>
        [Fact]
        public void MK06_ConLaArmaduraNoSeEsquivaYEncendidaCorreMas()
        {
            int rango = Poner();
            _mundo.Ejecutar("/frames 10");
            // The run factor is read after ten frames and before the dodge attempt.
            float paso = P.GetRunSpeedFactor();
            P.Dodge(Vector3.forward);
            _mundo.Ejecutar("/frames 2");
            Assert.False(P.InDodge());
            Assert.True(ArmaduraMk1.Powered);   // montada con las mallas de Models/: se enciende y corre más
            Assert.Equal(1.3f, paso, 3);
            Quitar(rango);
        }

        /// <summary>
        /// Saves the four config values, sets them through the commands, checks the echoed text,
        /// and writes the saved values back straight into the config entries. The shield model is
        /// checked only through its echo.
        /// </summary>
        [Fact]
        public void MK09_AjustaLasPiezas()
        {
            int modelo = MTMagiaPlugin.Mk1EscudoModelo.Value;
            float casco = MTMagiaPlugin.Mk1CascoEscala.Value, canon = MTMagiaPlugin.Mk1CanonEscala.Value, escudo = MTMagiaPlugin.Mk1EscudoManoEscala.Value;
            string salida = _mundo.Ejecutar("mt_mk1_shield_model 1", "mt_mk1_helmet 1.1", "mt_mk1_cannon 1.5", "mt_mk1_shield 1.3");
            Assert.Contains("Mk-I shield model: 1", salida);
            Assert.Contains("Mk-I helmet: ×1.1", salida);
            Assert.Contains("Mk-I cannon: size 1.5", salida);
            Assert.Contains("Mk-I shield: size 1.3", salida);
            Assert.Equal(1.1f, MTMagiaPlugin.Mk1CascoEscala.Value, 3);
            Assert.Equal(1.5f, MTMagiaPlugin.Mk1CanonEscala.Value, 3);
            Assert.Equal(1.3f, MTMagiaPlugin.Mk1EscudoManoEscala.Value, 3);
            MTMagiaPlugin.Mk1EscudoModelo.Value = modelo; MTMagiaPlugin.Mk1CascoEscala.Value = casco;
            MTMagiaPlugin.Mk1CanonEscala.Value = canon; MTMagiaPlugin.Mk1EscudoManoEscala.Value = escudo;
        }

        /// <summary>
        /// Same pattern for the feel settings. Arms and fall are checked on the config values;
        /// camera and step are checked only through the echo.
        /// </summary>
        [Fact]
        public void MK10_AjustaLaSensacion()
        {
            float brazos = MTMagiaPlugin.Mk1BrazosGrados.Value, camara = MTMagiaPlugin.Mk1Camara.Value;
            float paso = MTMagiaPlugin.Mk1TemblorPaso.Value, caida = MTMagiaPlugin.Mk1TemblorCaida.Value;
            string salida = _mundo.Ejecutar("mt_mk1_arms 10", "mt_mk1_camera 1.3", "mt_mk1_shake 0.5 0.3");
            Assert.Contains("Mk-I arms: 10°", salida);
            Assert.Contains("Mk-I camera: ×1.3", salida);
            Assert.Contains("Mk-I shake: step 0.5, fall 0.3", salida);
            Assert.Equal(10f, MTMagiaPlugin.Mk1BrazosGrados.Value, 3);
            Assert.Equal(0.3f, MTMagiaPlugin.Mk1TemblorCaida.Value, 3);
            MTMagiaPlugin.Mk1BrazosGrados.Value = brazos; MTMagiaPlugin.Mk1Camara.Value = camara;
            MTMagiaPlugin.Mk1TemblorPaso.Value = paso; MTMagiaPlugin.Mk1TemblorCaida.Value = caida;
        }

        // Rules: the mana cost falls with the Earth rank; the cannon overheats after its shots and then refuses to fire.
        [Fact]
        public void ReglaCosteBajaConElRangoDeTierra()
        {
            // `FactorMana` is read at rank 0 and asserted only after rank 6 is set, so both values
            // come from one run. At rank 0 it is 1 and at rank 6 it is 0.5: half the mana cost.
            Libre();
            int rango = Escuelas.Rank(P, Escuela.Tierra);
            _mundo.Ejecutar("mt_school_rank earth 0");
            float sinRango = ArmaduraMk1.FactorMana(P);
            _mundo.Ejecutar("mt_school_rank earth 6");
            Assert.Equal(1f, sinRango, 3);
            Assert.Equal(0.5f, ArmaduraMk1.FactorMana(P), 3);
            _mundo.Ejecutar("mt_school_rank earth " + rango);
            Lleno();
        }

        /// <summary>
        /// Calls `Calor` until it returns false, counting the calls; the 1000 cap ends the loop if
        /// the cannon never overheats.
        /// </summary>
        [Fact]
        public void ReglaElCanonSeRecalientaYNoDispara()
        {
            Libre();
            int disparos = 0;
            while (Mk1Canon.Calor(P) && disparos < 1000) disparos++;
            Assert.True(Mk1Canon.Recalentado);
            Assert.False(Mk1Canon.Calor(P));
            Assert.True(disparos >= 1);
            // The overheat flag stays set once the loop ends; thirty seconds pass here before
            // other tests fire the cannon.
            _mundo.Ejecutar("/wait 30");
            Lleno();
        }
    }
}
