/*
 * Exercises the Mk armour, its cannon, shield, body visuals, eject and the power, wear and heat
 * rules through the Mundo fixture's commands. Most tests begin with Encender, which notes the
 * Earth rank and start position, fills eitr, sets the rank to 3 and equips the armour plus any
 * extra items. They end with Quitar, which strips the Mk gear and spawned creatures, restores the
 * rank, brings the player back and refills eitr and health. Quitar needs the rank Encender
 * returned and the position it stored. Tests that never power the armour call Libre alone and
 * clean up in their own finally blocks.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PRIRONOR.Magia;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Mk (003) with its (blank) models in place: the armour powers up, the cannon fires stone bullets,
    /// the armour's modifiers, body and eject; then the power, wear and heat rules.</summary>
    [Collection("Mundo")]
    public class MkJobsTests
    {
        private readonly Mundo _mundo;
        public MkJobsTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;
        /// <summary>
        /// Player position at the last Encender call; Quitar uses it to bring the player back after
        /// an eject.
        /// </summary>
        private Vector3 _desde;

        private void Libre()
        {
            // Presses Escape at most four times, until neither the menu nor the journal window is
            // open.
            for (int i = 0; i < 4 && (Menu.IsVisible() || PRIRONOR.Core.Diario.DiarioVentana.Abierto); i++) _mundo.Ejecutar("/key Escape");
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
        }

        // The armour on with Earth Saint rank and full eitr, given the frames to power up; what the game printed.
        private string Encender(out int rango, params string[] mas)
        {
            Libre();
            // Read before the rank is forced to 3, so that Quitar can restore it.
            rango = Escuelas.Rank(P, Escuela.Tierra);
            _desde = P.transform.position;
            // Full eitr so that the armour has power to spend as soon as it is on.
            P.AddEitr(P.GetMaxEitr());
            string salida = _mundo.Ejecutar("mt_school_rank earth 3", "/equip MT_ArmaduraMk1", "/frames 15");
            // Each extra item is equipped with its own command, and its output is appended to what
            // is returned.
            foreach (string m in mas) salida += _mundo.Ejecutar("/equip " + m);
            Libre();
            return salida;
        }

        // The Mk gear, the spawned creatures, the rank, eitr and health given back.
        private void Quitar(int rango)
        {
            // Every bag item whose prefab starts with "MT_" and contains "Mk" (armour, cannon,
            // shield, cuirass) is unequipped if worn, then removed.
            foreach (var it in P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("MT_") && i.m_dropPrefab.name.Contains("Mk")).ToList())
            {
                if (it.m_equipped) P.UnequipItem(it, false);
                P.GetInventory().RemoveItem(it);
            }
            // The knife that MK06 equips.
            foreach (var it in P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "KnifeBlackMetal").ToList())
            {
                if (it.m_equipped) P.UnequipItem(it, false);
                P.GetInventory().RemoveItem(it);
            }
            // Only spawned Skeletons and Greydwarf_Elites are destroyed; other creatures stay.
            foreach (var c in Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer() && (c.name.StartsWith("Skeleton") || c.name.StartsWith("Greydwarf_Elite"))).ToList())
                ZNetScene.instance.Destroy(c.gameObject);
            // Clears the eject key from custom data so that the next test starts without it.
            P.m_customData.Remove("MT_ExpulsionMk");
            _mundo.Ejecutar("mt_school_rank earth " + rango, "/wait 3");
            // An eject throws the player up and forward: once landed, back where it stood.
            if (Vector3.Distance(P.transform.position, _desde) > 0.5f)
                _mundo.Ejecutar("/wait 4", string.Format(CultureInfo.InvariantCulture, "/goto {0} {1}", _desde.x, _desde.z), "/frames 5");
            // Eitr and health are refilled last, after the rank and position are restored.
            P.AddEitr(P.GetMaxEitr());
            P.Heal(P.GetMaxHealth(), false);
            _mundo.Ejecutar("/frames 2");
        }

        /// <summary>
        /// Parses the first "quien: health A -&gt; B." line and returns A − B. For example,
        /// "Attacked Greydwarf_Elite: health 120.5 -&gt; 98.0." gives 22.5. If no such line exists
        /// the test fails, showing the full output.
        /// </summary>
        private static float Perdida(string salida, string quien)
        {
            Match m = Regex.Match(salida, quien + @": health ([\d.]+) -> ([\d.]+)\.");
            Assert.True(m.Success, salida);
            return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void MK01_UnaBajaConElCanonLoRepara()
        {
            Encender(out int rango, "MT_CanonMk1");
            var canon = ArmaduraMk1.Slot(P, "m_rightItem");
            float llena = canon.m_durability;
            Assert.Equal(canon.GetMaxDurability(), llena);   // given whole: hundreds of shots' wear, not 33
            _mundo.Ejecutar("/wait 3");
            Character esqueleto = _mundo.Poner<Character>("/spawn Skeleton 6");
            // A press and release of the left mouse button fires one shot.
            _mundo.Ejecutar("/hold Mouse0", "/release Mouse0", "/frames 10");
            // A destroyed Unity object compares equal to null, which covers the creature being
            // removed on death.
            Assert.True(esqueleto == null || esqueleto.IsDead());   // gone once dead
            // One shot wears 3 points; the kill gives some of it back.
            Assert.True(canon.m_durability > llena - 3f + 0.01f, "durability " + canon.m_durability);
            Assert.True(canon.m_durability < llena);
            Quitar(rango);
        }

        // MK-01: the cuirass is crafted at the forge from its 80 materials, given in stacks.
        [Fact]
        public void MK01_LaCorazaSeFabricaEnLaForjaConMaterialesApilados()
        {
            Libre();
            string[] materiales = { "BlackMetal", "Iron", "Crystal", "SurtlingCore" };
            Inventory inv = P.GetInventory();
            // Counts before the job, so the job's effect can be told apart from what the player
            // already had.
            int[] tenia = materiales.Select(m => inv.CountItems(m)).ToArray();
            var habia = new System.Collections.Generic.HashSet<CraftingStation>(Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None));
            try
            {
                string salida = _mundo.Ejecutar("/place forge", "/give BlackMetal 30", "/give Iron 30", "/give Crystal 10", "/give SurtlingCore 10",
                    "/craft MT_CorazaMk1");
                Assert.True(salida.Contains("Crafted 1 MT_CorazaMk1."), salida);
                // Equal counts after the craft prove that exactly the given 30+30+10+10 = 80
                // materials were consumed.
                Assert.Equal(tenia, materiales.Select(m => inv.CountItems(m)).ToArray());
            }
            finally
            {
                foreach (CraftingStation c in Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
                    if (c != null && !habia.Contains(c)) ZNetScene.instance.Destroy(c.gameObject);
                // Removes only the surplus over the earlier counts; if the craft failed, this
                // takes away the given materials.
                for (int i = 0; i < materiales.Length; i++) inv.RemoveItem(materiales[i], inv.CountItems(materiales[i]) - tenia[i]);
                inv.RemoveItem(ArmaduraMk1.Coraza, inv.CountItems(ArmaduraMk1.Coraza));
            }
        }

        [Fact]
        public void MK02_EncendidaGastaEitrSeDesgastaYAlRomperseExpulsa()
        {
            // Encender is called without extras, so only the armour is worn.
            string salida = Encender(out int rango);
            Assert.Contains("Mk-I magic armour activated", salida);
            Assert.True(ArmaduraMk1.Powered);
            float eitr = P.GetEitr();
            _mundo.Ejecutar("/wait 2");
            // A powered armour drains eitr over time.
            Assert.True(P.GetEitr() < eitr);

            var pecho = ArmaduraMk1.Slot(P, "m_chestItem");
            // Chest durability is set just above zero so the blow that follows breaks it.
            pecho.m_durability = 0.4f;
            salida = _mundo.Ejecutar("/spawn Greydwarf_Elite", "/hurt 5", "/frames 3");
            Assert.Contains("The Mk-I armour is broken: repair it at the forge", salida);
            Assert.Contains("Eject!", salida);
            Assert.False(ArmaduraMk1.Worn(P));
            Assert.False(ArmaduraMk1.Powered);
            // An eject leaves the MT_ImpulsoViento status effect on the player.
            Assert.True(P.GetSEMan().HaveStatusEffect("MT_ImpulsoViento".GetStableHashCode()));
            Quitar(rango);
        }

        [Fact]
        public void MK03_CadaCanonDisparaSuBalaDePiedra()
        {
            Encender(out int rango, "MT_CanonMk1");
            // Quality 3 makes this a three-barrel cannon.
            ArmaduraMk1.Slot(P, "m_rightItem").m_quality = 3;
            _mundo.Ejecutar("/wait 3");
            // Projectiles already in the scene are noted, so only bullets from this shot are
            // counted.
            var antes = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).ToList();
            _mundo.Ejecutar("/hold Mouse0", "/release Mouse0");
            // One shot of a three-barrel cannon: a fan of three stone bullets.
            var balas = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(b => b.name.StartsWith("MT_BalaPiedra") && !antes.Contains(b)).ToList();
            Assert.Equal(3, balas.Count);
            // Headings are rounded to thousandths, so three bullets with nearly equal directions
            // only count once each if they truly point apart.
            Assert.Equal(3, balas.Select(b => Mathf.Round(b.transform.forward.x * 1000f)).Distinct().Count());
            Quitar(rango);
        }

        [Fact]
        public void MK04_UMantenidaImpulsaElSalto()
        {
            Encender(out int rango);
            _mundo.Ejecutar("/key U", "/frames 2");
            // After one tap of U, ExpulsionMk's own state must match whether the MT_ExpulsionMk
            // effect is applied.
            Assert.Equal(ExpulsionMk.Activa(P), P.GetSEMan().HaveStatusEffect("MT_ExpulsionMk".GetStableHashCode()));
            _mundo.Ejecutar("/key U", "/frames 2");
            float y = P.transform.position.y;
            // Holding U for 20 frames ejects, and the player must end up more than one unit
            // higher.
            string salida = _mundo.Ejecutar("/hold U", "/frames 20", "/release U", "/frames 3");
            Assert.Contains("Eject!", salida);
            Assert.True(P.transform.position.y > y + 1f, "y " + P.transform.position.y + " from " + y);
            // Waits for the landing before Quitar returns the player.
            _mundo.Ejecutar("/wait 4");
            Quitar(rango);
        }

        [Fact]
        public void MK06_LaArmaduraPegaMasYAguantaElGolpeMortal()
        {
            Libre();
            int rango = Escuelas.Rank(P, Escuela.Tierra);
            // Baseline damage with the bare knife against an elite Greydwarf.
            _mundo.Ejecutar("/equip KnifeBlackMetal", "/spawn Greydwarf_Elite 2");
            float sinArmadura = Perdida(_mundo.Ejecutar("/attack"), "Attacked Greydwarf_Elite");
            _mundo.Ejecutar("/wait 2");

            // The rank Encender reports is discarded, because the one read before the bare attack
            // is the one to restore.
            Encender(out _, "KnifeBlackMetal");
            _mundo.Ejecutar("/wait 1");   // the game sums the health from food and gear once a second
            Assert.True(ArmaduraMk1.Powered);
            Assert.True(P.GetMaxHealth() > 100f);   // +30 per piece
            float conArmadura = Perdida(_mundo.Ejecutar("/attack"), "Attacked Greydwarf_Elite");
            // At least 30% more damage: a bare hit of 20 requires more than 26 with the armour on.
            Assert.True(conArmadura > sinArmadura * 1.3f, conArmadura + " vs " + sinArmadura);

            float pecho = ArmaduraMk1.Slot(P, "m_chestItem").m_durability, eitr = P.GetEitr();
            // A lethal blow is absorbed, at the cost of more than 40% of the eitr and some chest
            // durability.
            string salida = _mundo.Ejecutar("/hurt 500");
            Assert.Contains("The Mk armour withstands a deadly blow!", salida);
            Assert.False(P.IsDead());
            Assert.True(P.GetEitr() < eitr * 0.6f);
            Assert.True(ArmaduraMk1.Slot(P, "m_chestItem").m_durability < pecho);
            Quitar(rango);
        }

        [Fact]
        public void MK07_ElCuerpoDeLaArmaduraSeVeSobreElJugador()
        {
            Encender(out int rango);
            // Includes inactive renderers, so hidden armour parts still count.
            string[] piezas = P.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.name).ToArray();
            Assert.Contains("MT_Mk1_torso", piezas);
            Assert.Contains("MT_Mk1_casco", piezas);
            Assert.Contains("MT_Mk1_piernas", piezas);
            Assert.False(P.GetComponent<VisEquipment>().m_bodyModel.enabled);

            // Unequipping just the chest removes every MT_Mk1_ part and shows the player's own
            // body again.
            P.UnequipItem(ArmaduraMk1.Slot(P, "m_chestItem"), false);
            _mundo.Ejecutar("/frames 10");
            Assert.True(P.GetComponent<VisEquipment>().m_bodyModel.enabled);
            Assert.DoesNotContain(P.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => r.name.StartsWith("MT_Mk1_"));
            Quitar(rango);
        }

        [Fact]
        public void MK08_RecargarRehaceElCuerpo()
        {
            Encender(out int rango);
            // Keeps a reference so the test can check that reloading replaced this torso with a
            // new one.
            var torso = P.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "MT_Mk1_torso");
            _mundo.Ejecutar("mt_mk1_reload", "/frames 15");
            // Unity null: the old torso object has been destroyed.
            Assert.True(torso == null);
            Assert.Contains(P.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => r.name == "MT_Mk1_torso");
            Assert.True(VisualMk.De(P).Montada);
            Quitar(rango);
        }

        // Power: without eitr the armour shuts down and comes off.
        [Fact]
        public void ReglaSinEitrLaArmaduraSeApagaYSeQuita()
        {
            Encender(out int rango);
            // Spends all remaining eitr at once.
            P.UseEitr(P.GetEitr());
            string salida = _mundo.Ejecutar("/frames 3");
            Assert.Contains("The Mk-I armour runs out of eitr", salida);
            Assert.False(ArmaduraMk1.Worn(P));
            Quitar(rango);
        }

        // Wear: a burnt-out cannon doesn't fire, and costs no eitr.
        [Fact]
        public void ReglaElCanonQuemadoNoDispara()
        {
            Encender(out int rango, "MT_CanonMk1");
            // A cannon at zero durability counts as burnt out.
            ArmaduraMk1.Slot(P, "m_rightItem").m_durability = 0f;
            _mundo.Ejecutar("/wait 3");
            var antes = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).ToList();
            float eitr = P.GetEitr();
            string salida = _mundo.Ejecutar("/hold Mouse0", "/release Mouse0");
            Assert.Contains("The Mk-I cannon is burnt out: let it cool down", salida);
            Assert.DoesNotContain(Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None), b => !antes.Contains(b));
            // Eitr may drift slightly from the powered drain, but no shot cost is paid.
            Assert.True(P.GetEitr() > eitr - 1f);
            Quitar(rango);
        }

        // Heat: an overheated cannon cools down with time and then fires again.
        [Fact]
        public void ReglaElCanonRecalentadoSeEnfriaYVuelveADisparar()
        {
            Libre();
            // Heats until Calor returns false, meaning the cannon refused to fire.
            while (Mk1Canon.Calor(P)) { }
            Assert.True(Mk1Canon.Recalentado);
            _mundo.Ejecutar("/wait 0.5");
            Assert.True(Mk1Canon.Nivel() < 1f);
            Assert.True(Mk1Canon.Recalentado);   // still too hot until it is cold
            _mundo.Ejecutar("/wait 3");
            Assert.Equal(0f, Mk1Canon.Nivel());
            Assert.False(Mk1Canon.Recalentado);
            // Once cold, Calor lets the cannon fire again.
            Assert.True(Mk1Canon.Calor(P));
            _mundo.Ejecutar("/wait 3");
        }
            // ---- MK-07 on an armour stand and on another player; MK-05's shield and cannon in hand ----

        [Fact]
        public void MK07_LaArmaduraColgadaEnUnSoporteSeVeSobreElManiqui()
        {
            Libre();
            // The stand is destroyed in the finally block, since this test never calls Quitar.
            ArmorStand soporte = _mundo.Poner<ArmorStand>("/place ArmorStand");
            try
            {
                _mundo.Ejecutar("/give MT_ArmaduraMk1");
                Mundo.Mira(soporte.gameObject);
                string salida = _mundo.Ejecutar("/use MT_ArmaduraMk1", "/wait 1");
                Assert.Contains("Used MT_ArmaduraMk1.", salida);
                Assert.DoesNotContain(P.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "MT_ArmaduraMk1");
                // The stand records the armour in its ZDO under that slot key.
                Assert.Equal("MT_ArmaduraMk1", soporte.GetComponent<ZNetView>().GetZDO().GetString("1_item"));
                Transform modelo = soporte.m_visEquipment.transform.Find("MT_Mk1_soporte");
                Assert.NotNull(modelo);
                // Exact names and order of the stand model's parts.
                Assert.Equal(new[] { "casco", "torso", "piernas" }, modelo.GetComponentsInChildren<MeshRenderer>().Select(r => r.name).ToArray());
                Assert.False(soporte.m_visEquipment.m_bodyModel.enabled);
            }
            finally
            {
                ZNetScene.instance.Destroy(soporte.gameObject);
                _mundo.Ejecutar("/frames 2");
            }
        }

        [Fact]
        public void MK07_OtroJugadorConLaArmaduraLaLlevaEncima()
        {
            Libre();
            Player otro = _mundo.Poner<Player>("/spawn Player 4");
            try
            {
                // The armour is added and equipped through the Player API, because the commands
                // act on the local player.
                otro.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("MT_ArmaduraMk1"), 1);
                otro.EquipItem(otro.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "MT_ArmaduraMk1"), false);
                _mundo.Ejecutar("/wait 1");
                Assert.True(VisualMk.De(otro).Montada);
                Assert.Contains(otro.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => r.name == "MT_Mk1_torso");
                Assert.False(otro.GetComponent<VisEquipment>().m_bodyModel.enabled);
                // The Mk visuals appear only on the wearer, never on the local player.
                Assert.DoesNotContain(P.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => r.name.StartsWith("MT_Mk1_"));
            }
            finally
            {
                ZNetScene.instance.Destroy(otro.gameObject);
                _mundo.Ejecutar("/frames 2");
            }
        }

        [Fact]
        public void MK05_ConLaArmaduraElEscudoSeVeEnLaMano()
        {
            Encender(out int rango, "MT_EscudoMk1");
            // The shield command must not ask for the shield to be equipped, which would mean it
            // is missing from the hand.
            string salida = _mundo.Ejecutar("/wait 2", "mt_mk1_shield");
            Assert.DoesNotContain("equip the Mk-I shield to see it", salida);
            GameObject escudo = PRIRONOR.Core.Campos.InstanciaIzquierda(P.GetComponent<VisEquipment>());
            Assert.Contains(escudo.GetComponentsInChildren<MeshRenderer>(), r => r.name == ArmaduraMk1.NombreEscudoMano && r.enabled);
            Quitar(rango);
            // Quitar must remove the left-hand instance too.
            Assert.True(PRIRONOR.Core.Campos.InstanciaIzquierda(P.GetComponent<VisEquipment>()) == null);
        }

        [Fact]
        public void MK05_ConLaArmaduraElCanonSeVeEnElAntebrazo()
        {
            // The outputs of equipping and of the wait are joined, so a binding error printed at
            // either moment is caught.
            string salida = Encender(out int rango, "MT_CanonMk1") + _mundo.Ejecutar("/wait 2");
            Assert.DoesNotContain("no se pudo vincular canon", salida);
            Assert.NotNull(ArmaduraMk1Ctrl.CanonPiece);
            Assert.Equal("RightForeArm", ArmaduraMk1Ctrl.CanonPiece.parent.name);
            Assert.True(ArmaduraMk1Ctrl.CanonPiece.GetComponent<MeshRenderer>().enabled);
            Quitar(rango);
            // Quitar must clear the cannon piece reference.
            Assert.Null(ArmaduraMk1Ctrl.CanonPiece);
        }
    }
}
