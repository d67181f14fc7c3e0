/*
 * Tests the four eye items against the shared world. They check recipes and stations, the single
 * utility slot with the forehead trinket beside it, and durability that wears while worn or used
 * and stops the eye at zero. They also check Far Sight's zoom, eitr cost and slow-down, the bow
 * zoom, the Foresight ghost, the Identification panel, the third eye's marks and head gem, the
 * `mt_eye` command, the limits of `Desgaste.Gastar`, and `Ralentizado`'s wear per creature.
 * `Limpiar` runs in every `finally`, taking the eyes off, refilling health and eitr, and removing
 * the named creatures.
 */
using System.Globalization;
using System.Linq;
using PRIRONOR.Ojos;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>
    /// Tests in one xUnit collection do not run in parallel, so these never overlap the other
    /// classes using the same world.
    /// </summary>
    [Collection("Mundo")]
    public class OjosTests
    {
        private readonly Mundo _mundo;
        public OjosTests(Mundo mundo) { _mundo = mundo; }

        /// <summary>
        /// The eye prefab names; `Limpiar` removes any inventory item whose drop prefab is one of
        /// them.
        /// </summary>
        private static readonly string[] LosOjos = { "MT_OjoIdentificacion", "MT_OjoVistaLejana", "MT_OjoPrevision", "MT_OjoFrente" };

        // Goes there, waits out the travel protection and closes any window that opened meanwhile (the journal opens by itself).
        private void IrA(float x, float z)
        {
            // Facing north: what spawns ahead faces away (a creature facing the player chases him at once).
            Player.m_localPlayer.transform.rotation = Quaternion.identity;
            // Invariant culture keeps a "." decimal point whatever the machine's locale, so 2000.5
            // is never sent as "2000,5".
            _mundo.Ejecutar("/goto " + x.ToString(CultureInfo.InvariantCulture) + " " + z.ToString(CultureInfo.InvariantCulture), "/wait 3.5");
            // `CapturaRaton.Activa` is taken as the sign that a window holds the mouse; one Escape
            // closes it.
            if (PRIRONOR.Core.CapturaRaton.Activa) _mundo.Ejecutar("/key Escape");
        }

        /// <summary>
        /// First inventory item of that prefab, or null when there is none; the bow test's
        /// `finally` relies on the null.
        /// </summary>
        private static ItemDrop.ItemData Item(string prefab) =>
            Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

        // What the eye's status effect shows: its durability left, in percent.
        private static string Resto(ItemDrop.ItemData ojo) => Mathf.CeilToInt(100f * ojo.m_durability / ojo.GetMaxDurability()) + "%";

        /// <summary>
        /// Matched by name prefix; null when the player has no such effect, which OJO01 uses to see
        /// an effect gone.
        /// </summary>
        private static StatusEffect Efecto(string nombre) =>
            Player.m_localPlayer.GetSEMan().GetStatusEffects().FirstOrDefault(s => s.name.StartsWith(nombre));

        // Takes every eye off, full health and mana again, and removes the creatures of those prefabs.
        private void Limpiar(params string[] criaturas)
        {
            Player p = Player.m_localPlayer;
            // `ToList` copies the inventory first, because items are removed inside the loop.
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().ToList())
                if (item.m_dropPrefab != null && LosOjos.Contains(item.m_dropPrefab.name))
                {
                    // Unequipped before removal so no slot keeps a removed eye.
                    p.UnequipItem(item, false);
                    p.GetInventory().RemoveItem(item);
                }
            // Players are skipped, so only creatures of the listed prefabs are destroyed; with no
            // names given, none are.
            foreach (Character c in Character.GetAllCharacters().ToList())
                if (c != null && !(c is Player) && criaturas.Contains(Utils.GetPrefabName(c.gameObject)))
                    ZNetScene.instance.Destroy(c.gameObject);
            // Health and eitr are refilled so the next test does not start short.
            p.SetHealth(p.GetMaxHealth());
            p.AddEitr(p.GetMaxEitr());
            // Two frames let the removals and refills settle before any window is checked.
            _mundo.Ejecutar("/frames 2");
            // Windows that opened meanwhile (a new journal entry opens it) are closed for the next test.
            if (PRIRONOR.Core.CapturaRaton.Activa) _mundo.Ejecutar("/key Escape");
        }

        /// <summary>
        /// Every eye must have exactly one recipe, because `Single` fails on none or several.
        /// Identification is made at the workbench and the others at the forge, and the forehead
        /// eye is a trinket.
        /// </summary>
        [Fact]
        public void OJO01_LosOjosSeFabricanYPuestosMuestranSuEfectoConDurabilidad()
        {
            foreach (string ojo in LosOjos)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(ojo);
                Assert.NotNull(prefab);
                // Recipes are matched by prefab object, not by name.
                Recipe receta = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.gameObject == prefab);
                Assert.Equal(ojo == "MT_OjoIdentificacion" ? "$piece_workbench" : "$piece_forge", receta.m_craftingStation.m_name);
            }
            Assert.Equal(ItemDrop.ItemData.ItemType.Trinket, ObjectDB.instance.GetItemPrefab("MT_OjoFrente").GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType);
            try
            {
                string salida = _mundo.Ejecutar("/equip MT_OjoIdentificacion");
                Assert.Contains("Equipped MT_OjoIdentificacion.", salida);
                // The icon text shows the remaining durability rounded up. For example, 50 of 200
                // gives "25%", and 0.1 % shows as "1%".
                Assert.Equal(Resto(Item("MT_OjoIdentificacion")), Efecto("MT_SE_MT_OjoIdentificacion").GetIconText());

                // One utility slot: the next eye takes its place; the trinket goes on the forehead beside it.
                _mundo.Ejecutar("/equip MT_OjoPrevision", "/equip MT_OjoFrente", "/frames 3");
                // Equipping Foresight in the one utility slot must remove Identification's effect.
                Assert.Null(Efecto("MT_SE_MT_OjoIdentificacion"));
                Assert.Equal(Resto(Item("MT_OjoPrevision")), Efecto("MT_SE_MT_OjoPrevision").GetIconText());
                // Foresight shows its own named effect alongside the eye's durability effect.
                Assert.NotNull(Efecto(Prevision.SEName));
                Assert.True(Ojos.FrenteEquipado);
                // Only the utility-slot eye is listed; the forehead trinket is not.
                Assert.Equal(new[] { "MT_OjoPrevision" }, Ojos.Puestos);
            }
            finally { Limpiar(); }
        }

        /// <summary>
        /// With the loot multiplier at 5 the Elder must drop exactly one Identification eye; at 0
        /// it drops none, leaving the eye to crafting only.
        /// </summary>
        [Fact]
        public void OJO02_LosJefesSueltanOjosSegunLaTablaPorElBotin()
        {
            IrA(-2000f, -2000f);
            // The Elder's death sets its world key and MT Core's record of it: both put back.
            var datos = new System.Collections.Generic.Dictionary<string, string>(Player.m_localPlayer.m_customData);
            // The key's state before the test; the `finally` removes it only when it was not
            // already set.
            bool clave = ZoneSystem.instance.GetGlobalKey("defeated_gdking");
            try
            {
                // The Elder: 30 % × 5 always drops the Identification eye.
                _mundo.Ejecutar("mt_cfg set Loot.Multiplier 5");
                Character jefe = _mundo.Poner<Character>("/spawn gd_king 2");
                // The spot is taken before the kill and reused for the second Elder's count.
                Vector3 donde = jefe.transform.position;
                jefe.SetHealth(1f);
                // The count before the kill, so only the new drop is measured.
                int antes = Cuantos("MT_OjoIdentificacion", donde);
                Assert.Contains("it died", _mundo.Ejecutar("/equip Club", "/attack"));
                Assert.Equal(antes + 1, Cuantos("MT_OjoIdentificacion", donde));

                // Loot 0: craft only.
                _mundo.Ejecutar("mt_cfg set Loot.Multiplier 0");
                // The club stays equipped from the first kill.
                jefe = _mundo.Poner<Character>("/spawn gd_king 2");
                jefe.SetHealth(1f);
                antes = Cuantos("MT_OjoIdentificacion", donde);
                Assert.Contains("it died", _mundo.Ejecutar("/wait 1", "/attack"));
                Assert.Equal(antes, Cuantos("MT_OjoIdentificacion", donde));
            }
            finally
            {
                _mundo.Ejecutar("mt_cfg reset Loot.Multiplier");
                // Custom data is cleared and refilled from the copy so the Elder's death record
                // does not stay behind.
                if (!clave) ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
                Player.m_localPlayer.m_customData.Clear();
                foreach (var kv in datos) Player.m_localPlayer.m_customData[kv.Key] = kv.Value;
                Limpiar("gd_king");
            }
        }

        /// <summary>
        /// Counts drop objects within six metres plus inventory entries, not stack sizes; one eye
        /// lying on the ground and one in the bag make 2.
        /// </summary>
        private static int Cuantos(string prefab, Vector3 donde) =>
            ItemDrop.GetInstances().Count(i => i != null && Utils.GetPrefabName(i.gameObject) == prefab && Vector3.Distance(i.transform.position, donde) < 6f)
            + Player.m_localPlayer.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

        /// <summary>
        /// Wearing Far Sight costs 0.004 durability per second, so ten seconds take 0.04. Using it
        /// when nearly spent drops durability to zero, prints the worn-out message, stops the eye
        /// and shows "0%" until durability is restored.
        /// </summary>
        [Fact]
        public void OJO03_ElOjoSeGastaLlevandoloYGastadoDejaDeFuncionarHastaRepararlo()
        {
            try
            {
                _mundo.Ejecutar("/equip MT_OjoVistaLejana");
                ItemDrop.ItemData ojo = Item("MT_OjoVistaLejana");
                float antes = ojo.m_durability;
                _mundo.Ejecutar("/wait 10");
                // Compared to two decimals, allowing for frame timing.
                Assert.Equal(antes - 10f * 0.004f, ojo.m_durability, 2);
                Assert.True(Desgaste.Funciona("MT_OjoVistaLejana"));

                // Output from both halves is joined so the worn-out message is found whichever
                // half printed it.
                string salida = _mundo.Ejecutar("/hold V", "/frames 2");
                // Set just above zero so the next frames of use must reach zero; the exact 0 check
                // shows durability stops there rather than going negative.
                ojo.m_durability = 0.001f;
                salida += _mundo.Ejecutar("/frames 5", "/release V");
                Assert.Equal(0f, ojo.m_durability);
                Assert.Contains("Far Sight Eye is worn out: repair it at its station.", salida);
                Assert.False(Desgaste.Funciona("MT_OjoVistaLejana"));
                Assert.Equal("0%", Efecto("MT_SE_MT_OjoVistaLejana").GetIconText());

                // Restoring full durability stands in for repair and must make the eye work again.
                ojo.m_durability = ojo.GetMaxDurability();
                Assert.True(Desgaste.Funciona("MT_OjoVistaLejana"));
            }
            finally { Limpiar(); }
        }

        /// <summary>
        /// Holding V with Far Sight on narrows the field of view to a quarter, spends eitr and sets
        /// the run factor to 0.75. Attacks do not start while looking, and a hit ends the look.
        /// </summary>
        [Fact]
        public void OJO04_VistaLejanaAmpliaGastaEitrFrenaYNoDejaAtacar()
        {
            Camera cam = Camera.main;
            // The field of view before the test, used for both the zoomed and the restored checks.
            float base_ = cam.fieldOfView;
            Player p = Player.m_localPlayer;
            try
            {
                _mundo.Ejecutar("/equip MT_OjoVistaLejana");
                float eitr = p.GetEitr();
                _mundo.Ejecutar("/hold V", "/frames 30");
                Assert.True(VistaLejana.Mirando);
                // A quarter of the base view: with a base of 60, the zoomed view must read 15.
                Assert.Equal(base_ / 4f, cam.fieldOfView, 2);
                Assert.True(p.GetEitr() < eitr);
                Assert.Equal(0.75f, p.GetRunSpeedFactor(), 3);
                Assert.Contains("The attack did not start", _mundo.Ejecutar("/spawn Fenring 3", "/equip Club", "/attack"));

                // A hit cancels the look until the key is let go.
                _mundo.Ejecutar("/hurt 1");
                // The hit alone ends the look while V is still held.
                Assert.False(VistaLejana.Mirando);
                _mundo.Ejecutar("/release V", "/frames 30");
                Assert.Equal(base_, cam.fieldOfView, 2);
            }
            finally
            {
                // Released again in the `finally`, so a failed assert never leaves V held for
                // later tests.
                _mundo.Ejecutar("/release V");
                Limpiar("Fenring");
            }
        }

        /// <summary>
        /// With the eye on, drawing a bow for ninety frames zooms by the `ZoomArco` setting;
        /// letting go fires one arrow and restores the view.
        /// </summary>
        [Fact]
        public void OJO04_ConElOjoPuestoTensarElArcoAmpliaYSoltarloDispara()
        {
            Camera cam = Camera.main;
            float base_ = cam.fieldOfView;
            Player p = Player.m_localPlayer;
            try
            {
                _mundo.Ejecutar("/equip MT_OjoVistaLejana", "/give ArrowWood 5", "/equip Bow", "/hold Mouse0", "/frames 90");
                // Arrows counted while drawn, so the release must leave exactly one fewer.
                int flechas = Item("ArrowWood").m_stack;
                Assert.True(VistaLejana.ConArco);
                Assert.Equal(base_ / MTOjosPlugin.ZoomArco.Value, cam.fieldOfView, 2);

                // Let go: the arrow flies and the view comes back.
                _mundo.Ejecutar("/release Mouse0", "/frames 30");
                Assert.Equal(flechas - 1, Item("ArrowWood").m_stack);
                Assert.False(VistaLejana.ConArco);
                Assert.Equal(base_, cam.fieldOfView, 2);
            }
            finally
            {
                // The fire button is released, flying arrows are destroyed, and the bow and any
                // arrows left are taken away.
                _mundo.Ejecutar("/release Mouse0");
                foreach (Projectile flecha in Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
                    ZNetScene.instance.Destroy(flecha.gameObject);
                foreach (string dado in new[] { "Bow", "ArrowWood" })
                    if (Item(dado) is ItemDrop.ItemData item)
                    {
                        p.UnequipItem(item, false);
                        p.GetInventory().RemoveItem(item);
                    }
                Limpiar();
            }
        }

        /// <summary>
        /// A draugr elite four metres off attacks; Foresight must create its ghost and lose
        /// durability.
        /// </summary>
        [Fact]
        public void OJO05_PrevisionMuestraElFantasmaDelAtaqueQueViene()
        {
            // A spot of its own, away from the other tests' creatures.
            IrA(2000f, -2000f);
            Player p = Player.m_localPlayer;
            try
            {
                _mundo.Ejecutar("/equip MT_OjoPrevision", "/frames 2");
                ItemDrop.ItemData ojo = Item("MT_OjoPrevision");
                // Durability before the attack, to show the foreseen hit wore the eye.
                float durabilidad = ojo.m_durability;
                // A draugr elite a few steps off hears the player, turns and swings.
                _mundo.Ejecutar("/spawn Draugr_Elite 4", "/wait 1.5");
                // `FindObjectsOfTypeAll` also finds inactive objects, so a ghost already hidden
                // still counts; it is named after the attacker's prefab.
                Assert.Contains(Resources.FindObjectsOfTypeAll<Fantasma>(), f => f.name == "MT_Fantasma_Draugr_Elite");
                // A foreseen hit wears the eye only once its mana is paid (one, and three more for the slow-down).
                Assert.True(ojo.m_durability < durabilidad);
            }
            finally { Limpiar("Draugr_Elite"); }
        }

        /// <summary>
        /// Identification aimed at a Fenring six metres ahead must show its name, health and a line
        /// for no weaknesses, and wear the eye.
        /// </summary>
        [Fact]
        public void OJO06_IdentificacionMuestraElPanelDeLoQueSeApunta()
        {
            IrA(-2000f, 2000f);
            try
            {
                string pantalla = _mundo.Ejecutar("/equip MT_OjoIdentificacion", "/spawn Fenring 6", "/frames 20", "/screen");
                Assert.Contains("Label: Fenring", pantalla);
                Assert.Contains("Label: Health 150 / 150", pantalla);
                Assert.Contains("Label: No weaknesses or resistances", pantalla);
                Assert.True(Item("MT_OjoIdentificacion").m_durability < Item("MT_OjoIdentificacion").GetMaxDurability());
            }
            finally { Limpiar("Fenring"); }
        }

        /// <summary>
        /// The forehead eye must mark a Fenring twelve metres off with a symbol and its distance,
        /// and put a lit gem on the player's head bone.
        /// </summary>
        [Fact]
        public void OJO07_ElTercerOjoAbreLaVisionDelNucleoYBrillaEnLaFrente()
        {
            IrA(2000f, 2000f);
            try
            {
                string pantalla = _mundo.Ejecutar("/equip MT_OjoFrente", "/spawn Fenring 12", "/frames 20", "/screen");
                Assert.Contains("Label: ◆", pantalla);
                Assert.Contains("Label: 12 m", pantalla);
                // The head bone is found by name among the body model's bones; `Single` fails if
                // there is none or more than one.
                Transform cabeza = Player.m_localPlayer.GetComponent<VisEquipment>().m_bodyModel.bones.Single(b => b.name == "Head");
                Transform gema = cabeza.Find("MT_OjoFrente");
                Assert.NotNull(gema);
                Assert.NotNull(gema.GetComponent<Light>());
            }
            finally { Limpiar("Fenring"); }
        }

        /// <summary>
        /// Sets size, a colour, and flames on and off through `mt_eye`, checks the head bone with
        /// an eye on, then resets to the defaults. A scan must report, and an unknown colour name
        /// must print the usage line.
        /// </summary>
        [Fact]
        public void OJO08_MtEyeMuestraYCambiaLosAjustes()
        {
            try
            {
                Assert.Contains("size 0.08", _mundo.Ejecutar("mt_eye size 0.08"));
                Assert.Contains("foresight #FF0000", _mundo.Ejecutar("mt_eye color foresight 255 0 0"));
                Assert.Contains("Eye flames: on", _mundo.Ejecutar("mt_eye on"));
                // With an eye on, the flames sit on the head bone.
                Assert.Contains("on head bone 'Head'", _mundo.Ejecutar("/equip MT_OjoPrevision", "/frames 3", "mt_eye"));
                Assert.Contains("Eye flames: off", _mundo.Ejecutar("mt_eye off"));
                string reset = _mundo.Ejecutar("mt_eye reset");
                Assert.Contains("size 0.04", reset);
                Assert.Contains("foresight #FFB814", reset);
                Assert.Contains("Scan done:", _mundo.Ejecutar("mt_eye scan"));
                Assert.Contains("mt_eye — show values", _mundo.Ejecutar("mt_eye color nothing"));
            }
            finally { Limpiar(); }
        }

        /// <summary>
        /// Wear of 1000 stops at zero, a negative amount adds nothing back, and wearing an eye that
        /// is not equipped leaves the equipped one untouched and reports it as not working.
        /// </summary>
        [Fact]
        public void Desgaste_GastarNoBajaDeCeroNiGastaSinOjoPuesto()
        {
            try
            {
                _mundo.Ejecutar("/equip MT_OjoIdentificacion");
                ItemDrop.ItemData ojo = Item("MT_OjoIdentificacion");
                Desgaste.Gastar("MT_OjoIdentificacion", 1000f);
                Assert.Equal(0f, ojo.m_durability);
                Desgaste.Gastar("MT_OjoIdentificacion", -5f);
                Assert.Equal(0f, ojo.m_durability);
                ojo.m_durability = 50f;
                Desgaste.Gastar("MT_OjoPrevision", 10f);
                Assert.Equal(50f, ojo.m_durability);
                Assert.False(Desgaste.Funciona("MT_OjoPrevision"));
                // Full durability again before `Limpiar` takes the eye off.
                ojo.m_durability = ojo.GetMaxDurability();
            }
            finally { Limpiar(); }
        }

        /// <summary>
        /// A plain Fenring is not a minor boss and wears the eye at 1. At level 3 it is a minor
        /// boss and wears at 2 × 2 = 4. The Elder is not a minor boss and wears at 3.
        /// </summary>
        [Fact]
        public void Ralentizado_DesgasteYJefeMenorPorNivelYVida()
        {
            IrA(3000f, 3000f);
            try
            {
                // Chance 0 keeps the spawns from being given a mini-boss rank, so their levels are
                // the ones set here.
                _mundo.Ejecutar("mt_cfg set Chance 0");
                Character fenring = _mundo.Poner<Character>("/spawn Fenring 20");
                Character jefe = _mundo.Poner<Character>("/spawn gd_king 30");
                Assert.False(Ralentizado.EsJefeMenor(fenring));
                Assert.Equal(1f, Ralentizado.Desgaste(fenring));
                // Level 3 alone is what makes the Fenring a minor boss.
                fenring.SetLevel(3);
                Assert.True(Ralentizado.EsJefeMenor(fenring));
                Assert.Equal(2f * 2f, Ralentizado.Desgaste(fenring));
                Assert.False(Ralentizado.EsJefeMenor(jefe));
                Assert.Equal(3f, Ralentizado.Desgaste(jefe));
            }
            finally
            {
                // The chance setting goes back to its default before the creatures are removed.
                _mundo.Ejecutar("mt_cfg reset Chance");
                Limpiar("Fenring", "gd_king");
            }
        }
    }
}
