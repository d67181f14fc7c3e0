/*
 * xUnit tests that run inside a live game world, sending console, spawn and input commands through
 * the shared Mundo fixture and checking the Espada module's style ranks, mastery effects,
 * techniques, weapon and bow arts, boss drop, sword trail, HUD queue and pure rule functions. The
 * constructor saves the player's custom data and the dragon key, clears nearby creatures and
 * refills health and stamina; Dispose removes what a test spawned, equipped, charged or applied,
 * then writes the saved data back. Rango, Cercano, EnLaBarra and Golpe set ranks, pick a foe with
 * known health, place an art on bar slot 1 and measure one swing. The Collection attribute keeps
 * these tests from running in parallel with others that share the same world.
 */
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Core.Barra;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Espada;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Espada's jobs (ESP-01 … ESP-22) as a player reaches them, and the rules they rest on.</summary>
    [Collection("Mundo")]
    public class EspadaJobsTests : System.IDisposable
    {
        /// <summary>
        /// Shared world fixture injected through the collection; every command goes through
        /// Ejecutar, whose returned output text is what most assertions search.
        /// </summary>
        private readonly Mundo _mundo;
        /// <summary>
        /// Copy of the player's custom data from before the test; Dispose clears the live
        /// dictionary and writes these pairs back, so any XP, rank or backup key a test added is
        /// dropped.
        /// </summary>
        private readonly Dictionary<string, string> _datos;
        /// <summary>
        /// Rango always sets the dragon key, so Dispose removes it only when it was absent at the
        /// start.
        /// </summary>
        private readonly bool _dragon;
        /// <summary>
        /// Read on each use rather than stored, so it always follows the current local player.
        /// </summary>
        private static Player P => Player.m_localPlayer;

        // Each test starts from the player's saved data and gives it back at the end, with the world key, items,
        // creatures, queue and windows as they were.
        public EspadaJobsTests(Mundo mundo)
        {
            _mundo = mundo;
            // The command flips dev commands; a reply containing "False" means this call turned
            // them off, so it is sent again to turn them back on.
            if (_mundo.Ejecutar("devcommands").Contains("False")) _mundo.Ejecutar("devcommands");
            // A new dictionary is built because the tests write to P.m_customData directly and the
            // original values are needed in Dispose.
            _datos = new Dictionary<string, string>(P.m_customData);
            _dragon = ZoneSystem.instance.GetGlobalKey("defeated_dragon");
            // Clearing first means commands that act on the nearest creature reach the one the
            // test spawns.
            Despejar();
            P.SetHealth(P.GetMaxHealth());
            P.AddStamina(P.GetMaxStamina());
        }

        // No creature near the player: /attack and /hurt take the nearest one.
        private void Despejar()
        {
            // A list copy is walked so destroying objects doesn't act on the collection being
            // enumerated; only non-player characters within 40 m go.
            foreach (Character c in Character.GetAllCharacters().ToList())
                if (c != null && !(c is Player) && Vector3.Distance(c.transform.position, P.transform.position) < 40f)
                    ZNetScene.instance.Destroy(c.gameObject);
            // One frame lets the world process the destroys before the next command.
            _mundo.Ejecutar("/frames 1");
        }

        /// <summary>
        /// Undoes the test in order: creatures, items, charged queue, status effects, custom data,
        /// global key, vitals, then any captured-mouse window.
        /// </summary>
        public void Dispose()
        {
            // The same 40 m sweep as Despejar, for whatever the test spawned.
            foreach (Character c in Character.GetAllCharacters().ToList())
                if (c != null && !(c is Player) && Vector3.Distance(c.transform.position, P.transform.position) < 40f)
                    ZNetScene.instance.Destroy(c.gameObject);
            // Any inventory item whose drop prefab name is in Dados is removed; an equipped one is
            // unequipped first so the player isn't left holding a removed item.
            foreach (ItemDrop.ItemData item in P.GetInventory().GetAllItems().ToList())
                if (item.m_dropPrefab != null && Dados.Contains(item.m_dropPrefab.name))
                {
                    if (item.m_equipped) P.UnequipItem(item, false);
                    P.GetInventory().RemoveItem(item);
                }
            // Empties the charged-art queue so an art readied in one test can't fire in the next.
            Preparadas.Vaciar(P);
            // Postures, passives, utilities and Frost are matched by name and removed by name
            // hash, again over a copied list.
            foreach (StatusEffect se in P.GetSEMan().GetStatusEffects().ToList())
                if (se.name.StartsWith("MT_Postura") || se.name.StartsWith("MT_Pasiva") || se.name.StartsWith("MT_Util") || se.name == "Frost")
                    P.GetSEMan().RemoveStatusEffect(se.NameHash(), true);
            // Clearing before restoring removes keys the test added, not just overwrites those it
            // changed.
            P.m_customData.Clear();
            foreach (var kv in _datos) P.m_customData[kv.Key] = kv.Value;
            if (!_dragon) ZoneSystem.instance.RemoveGlobalKey("defeated_dragon");
            P.SetHealth(P.GetMaxHealth());
            P.AddStamina(P.GetMaxStamina());
            // Two frames let the restored data and effects settle before the mouse check.
            _mundo.Ejecutar("/frames 2");
            // Escape closes whatever window still holds the mouse.
            if (PRIRONOR.Core.CapturaRaton.Activa) _mundo.Ejecutar("/key Escape");
        }

        /// <summary>
        /// Prefab names of items the tests equip or give; Dispose removes every inventory item
        /// whose drop prefab is in this list.
        /// </summary>
        private static readonly string[] Dados =
        {
            "SwordIron", "SpearBronze", "Bow", "ArrowWood", "MaceIron", "KnifeCopper", "AtgeirBronze", "AxeBronze", "StaffIceShards", "MT_EspadaGarra",
        };

        // Styles at `rango` as mt_sword_test sets them, with the requirements met up to that rank (awakened tōki of
        // level 8, the dragon slain) so the cap doesn't hold them back.
        private void Rango(int rango)
        {
            // These keys are written straight into custom data instead of going through the tōki
            // commands.
            P.m_customData["MT.Core.ToukiDespertado"] = "1";
            P.m_customData["MT.Core.Toki.Nivel"] = "8";
            P.m_customData["MT.Core.Toki.NivelPrevio"] = "8";
            ZoneSystem.instance.SetGlobalKey("defeated_dragon");
            // The rank goes to mt_sword_test as text; the assertion fails the test if the command
            // doesn't confirm the change.
            Assert.Contains("Test: all three styles set to", _mundo.Ejecutar("mt_sword_test " + rango));
            // mt_sword_test leaves a backup for its restore option; dropping it keeps Rango from
            // leaving a restore point behind.
            P.m_customData.Remove("PRIRONOR.Espada.PruebaBackup");
        }

        /// <summary>
        /// Returns the nearest non-player character of that prefab and sets its max and current
        /// health to vida, so damage reads as vida minus health.
        /// </summary>
        private static Character Cercano(string prefab, float vida = 1000f)
        {
            // First throws when no such creature exists, which fails the test instead of returning
            // null.
            Character c = Character.GetAllCharacters().Where(x => x != P && Utils.GetPrefabName(x.gameObject) == prefab)
                .OrderBy(x => Vector3.Distance(x.transform.position, P.transform.position)).First();
            c.SetMaxHealth(vida);
            c.SetHealth(vida);
            return c;
        }

        // The art on slot 1 of the bar that the weapon in hand commands, as dragging it there in the P window does.
        private static void EnLaBarra(Habilidad h)
        {
            // The bar provider depends on the item in hand; NotNull fails the test when that
            // weapon commands no bar.
            BarraProveedor kit = BarraArtes.Para(P);
            Assert.NotNull(kit);
            // Index 0 of the active pack is slot 1, which the tests trigger with /key Alpha1.
            PacksArtes.Asignar(P, kit, PacksArtes.Activo(P, kit), 0, h.Opcion(P));
        }

        // ---- ESP-01 ----

        [Fact]
        public void ESP01_MtStylesMuestraRangoXpLogrosTopeTituloYArtes()
        {
            // Rank 2 is expected to read as Advanced, with 1500 of 6000 XP toward the next rank.
            Rango(2);
            string salida = _mundo.Ejecutar("mt_styles");
            Assert.Contains("Sword God style: rank Advanced", salida);
            Assert.Contains("Experience: 1500 / 6000", salida);
            Assert.Contains("Perfect parries: 150 / 600 for Saint", salida);
            // The cap reads God because Rango met the tōki and boss requirements.
            Assert.Contains("Cap from requirements (Toki, bosses): God", salida);
            Assert.Contains("Title: ", salida);
            // Reach is computed with the same rule and the current mantle state, so the line
            // matches whether or not the mantle is lit.
            Assert.Contains("Sword speed 5 % · reach +" + MaestriaRules.Reach(2, PRIRONOR.Core.Touki.Manto.Active).ToString("F2") + " m", salida);
            // At rank 2 there are no secret-art slots, hence 0/0.
            Assert.Contains("Secret arts (0/0): none", salida);
        }

        // ---- ESP-02 ----

        [Fact]
        public void ESP02_MtSwordTestPoneLosTresEstilosYRestoreDevuelveLaXp()
        {
            // A real kill earns some sword XP first, so restore has a non-zero value to bring
            // back.
            _mundo.Ejecutar("/equip SwordIron", "/spawn Skeleton 2", "/attack");
            int xp = Maestria.XP(P, Estilo.Espada);
            Assert.True(xp > 0);
            // Rank 3 is Saint; Water then sits at 6000 XP.
            Assert.Contains("Test: all three styles set to Saint. Use mt_sword_test restore to undo.", _mundo.Ejecutar("mt_sword_test 3"));
            Assert.Equal(6000, Maestria.XP(P, Estilo.Agua));
            // The XP set by the test command is not stored under this key.
            Assert.False(P.m_customData.ContainsKey("PRIRONOR.Espada.XP.Espada"));
            // Lowering works now that the XP is the one the game reads.
            _mundo.Ejecutar("mt_sword_test 0");
            Assert.Equal(0, Estilos.Rank(P, Estilo.Espada));
            // Matched case-insensitively; after restore the sword XP equals the earned value and
            // the backup key is gone.
            Assert.Contains("Previous progression", _mundo.Ejecutar("mt_sword_test restore"), System.StringComparison.OrdinalIgnoreCase);
            Assert.Equal(xp, Maestria.XP(P, Estilo.Espada));
            Assert.False(P.m_customData.ContainsKey("PRIRONOR.Espada.PruebaBackup"));
        }

        // ---- ESP-03 ----

        [Fact]
        public void ESP03_MtEvasionPreviewDiceQueFaltaElPaqueteDeEfectos()
        {
            // The preview is expected to name the missing mt_vfx pack and show no raw "espada_"
            // text key.
            string salida = _mundo.Ejecutar("mt_evasion_preview");
            Assert.Contains("mt_vfx", salida);
            Assert.DoesNotContain("espada_", salida);
        }

        // ---- ESP-04 ----

        [Fact]
        public void ESP04_RangoPorComandoYSubidaPorXpConAvisoYEstado()
        {
            Rango(0);
            // Only the Water rank changes; the command takes the lowercase style name.
            Assert.Contains("Water God style = Advanced", _mundo.Ejecutar("mt_style_rank water 2"));
            Assert.Equal(2, Estilos.Rank(P, Estilo.Agua));
            // XP over the Intermediate threshold: the next check raises the sword rank and says so.
            P.m_customData["MT.Espada.XP.Espada"] = "300";
            // The 2.5 s wait gives the periodic rank check time to run and print its notice.
            string salida = _mundo.Ejecutar("/wait 2.5");
            Assert.Contains("Intermediate", salida);
            // StoredRank checks the saved rank, not only the derived one.
            Assert.Equal(1, Estilos.StoredRank(P, Estilo.Espada));
            // A raised rank comes with the MT_Estilos status effect on the player.
            Assert.True(P.GetSEMan().HaveStatusEffect("MT_Estilos".GetStableHashCode()));
        }

        // ---- ESP-05 ----

        [Fact]
        public void ESP05_MatarConEspadaEntrenaLosEstilosYLosLogros()
        {
            Rango(0);
            _mundo.Ejecutar("/equip SwordIron", "/spawn Skeleton 2");
            // Health 20 makes one sword hit a kill.
            Cercano("Skeleton", 20f);
            int espada = Maestria.XP(P, Estilo.Espada), rapidas = Logros.Count(P, Logro.MuerteRapida);
            string salida = _mundo.Ejecutar("/attack");
            Assert.True(salida.Contains("Attacked Skeleton: it died"), salida);
            // The kill must add at least 12 sword XP, and Water XP must also rise above zero.
            Assert.True(Maestria.XP(P, Estilo.Espada) >= espada + 12);
            Assert.True(Maestria.XP(P, Estilo.Agua) > 0);
            // A one-hit kill counts exactly one quick-kill feat.
            Assert.Equal(rapidas + 1, Logros.Count(P, Logro.MuerteRapida));
        }

        [Fact]
        public void ESP05_UnaEspadaContraUnArbolEntrenaLosEstilos()
        {
            Rango(0);
            // A beech tree two metres away is the target instead of a creature.
            _mundo.Ejecutar("/equip SwordIron", "/spawn Beech1 2");
            try
            {
                int espada = Maestria.XP(P, Estilo.Espada);
                string salida = _mundo.Ejecutar("/attack");
                Assert.True(salida.Contains("Attacked Beech1"), salida);
                Assert.True(Maestria.XP(P, Estilo.Espada) >= espada + 2);   // the swing, then the contact with the tree
                // The last training reward text must end with the localized tree-and-rock label.
                Assert.EndsWith(PRIRONOR.Core.I18n.Tr.Get("espada_tree_rock"), EntrenamientoEspada.LastReward);
            }
            finally
            {
                // Trees are not Characters, so Dispose's sweep wouldn't reach them; every TreeBase
                // found is destroyed here.
                foreach (TreeBase t in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(t.gameObject);
            }
        }

        // ---- ESP-06 ----

        [Fact]
        public void ESP06_ElRangoSubeElDanoYElAlcanceDeLaEspada()
        {
            // The foe is spawned before ranking; Golpe refills it to 1000 before each swing, so
            // one foe serves both readings.
            _mundo.Ejecutar("/equip SwordIron", "/spawn Draugr_Elite 2");
            Rango(0);
            Character d = Cercano("Draugr_Elite");
            float base0 = Golpe(d);
            Rango(6);
            float con6 = Golpe(d);
            // Rank 6 must add more than 10 % damage over rank 0; the message shows both values.
            Assert.True(con6 > base0 * 1.1f, $"{base0} -> {con6}");
            // Reach at rank 6 must match the rule to three decimals for the current mantle state.
            Assert.Equal(MaestriaRules.Reach(6, PRIRONOR.Core.Touki.Manto.Active), Maestria.Reach(P), 3);
        }

        // The sword wears as each swing starts; with the styles at 6 part of that wear is saved and the training hit
        // repairs part of the rest from the bank.
        [Fact]
        public void ESP06_LaMaestriaAhorraDesgasteYElGolpeDeEntrenamientoRepara()
        {
            _mundo.Ejecutar("/equip SwordIron", "/spawn Draugr_Elite 2");
            ItemDrop.ItemData espada = P.GetCurrentWeapon();
            espada.m_durability = espada.GetMaxDurability();   // a sword another test wore starts whole
            Rango(0);
            // 100000 max health keeps the foe alive whatever the swings deal.
            Character d = Cercano("Draugr_Elite", 100000f);
            Golpe(d);
            // Wear at rank 0 is max durability minus what remains after one swing.
            float sin = espada.GetMaxDurability() - espada.m_durability;
            Assert.InRange(sin, 0.49f, 1f);   // a point, less half the weapon skill's saving
            Rango(6);
            float antes = espada.m_durability;
            Golpe(d);
            // At rank 6 the wear must stay under one point less the mastery saving, with a 0.05
            // margin.
            Assert.InRange(antes - espada.m_durability, 0f, 1f - DurabilidadPatch.Ahorro(P, espada) - 0.05f);
        }

        // ---- ESP-07 ----

        [Fact]
        public void ESP07_ParadaPerfectaEntrenaElAguaYSuContraataqueNoCobraLogrosDeEspada()
        {
            // Rank 5 is set before equipping and spawning.
            Rango(5);
            _mundo.Ejecutar("/equip SwordIron", "/spawn Draugr_Elite 2");
            Character d = Cercano("Draugr_Elite");
            // Counts taken beforehand so only gains during this test are checked.
            int paradas = Logros.Count(P, Logro.ParryPerfecto), agua = Maestria.XP(P, Estilo.Agua);
            int primeros = Logros.Count(P, Logro.PrimerGolpe);
            string salida = "";
            // Block raised just before the hit: a perfect parry; the Water counter-slash answers some of them.
            for (int i = 0; i < 20 && d.GetHealth() >= 1000f; i++)
            {
                // Refilled every round so twenty hits can't kill the player.
                P.SetHealth(P.GetMaxHealth());
                salida += _mundo.Ejecutar("/release Mouse1", "/wait 0.3", "/hold Mouse1", "/frames 1", "/hurt 5");
            }
            // Releasing here keeps block from staying held into the next test.
            _mundo.Ejecutar("/release Mouse1");
            Assert.Contains("hit the player", salida);
            Assert.True(Logros.Count(P, Logro.ParryPerfecto) > paradas);
            Assert.True(Maestria.XP(P, Estilo.Agua) > agua);
            Assert.True(d.GetHealth() < 1000f, salida);
            // The counter-slash is a free hit: it doesn't go through the sword's first-hit feat again.
            Assert.Equal(primeros, Logros.Count(P, Logro.PrimerGolpe));
        }

        // ---- ESP-08 ----

        [Fact]
        public void ESP08_TajoDeAireCargadoEnLaBarraSaleConElAtaque()
        {
            Rango(2);
            // The foe stands 4 m away, further than in the plain-hit tests.
            _mundo.Ejecutar("/equip SwordIron", "/wait 1.5", "/spawn Draugr_Elite 4");
            Character d = Cercano("Draugr_Elite");
            DefTecnica tajo = Tecnicas.Def(Tecnica.TajoAire);
            EnLaBarra(tajo);
            // Pressing slot 1 readies the art; it must then be in the charged list.
            string salida = _mundo.Ejecutar("/key Alpha1");
            Assert.Contains(tajo, Preparadas.Lista(P));
            // The attack spends it: it leaves the list, a cooldown starts and the foe is hurt.
            salida += _mundo.Ejecutar("/attack", "/wait 1");
            Assert.DoesNotContain(tajo, Preparadas.Lista(P));
            Assert.True(Esperas.Restante(P, tajo) > 0f, salida);
            Assert.True(d.GetHealth() < 1000f, salida);
        }

        // ---- ESP-09 ----

        [Fact]
        public void ESP09_PosturaFiloSangranteSangraSinVolverAPracticarConCadaTic()
        {
            Rango(3);
            // Bleeding Edge is tested with the knife, whose art XP is tracked under Knives.
            _mundo.Ejecutar("/equip KnifeCopper", "/wait 1.5", "/spawn Draugr_Elite 2");
            Character d = Cercano("Draugr_Elite");
            EnLaBarra(Tecnicas.Def(Tecnica.FiloSangrante));
            string salida = _mundo.Ejecutar("/key Alpha1");
            // Using the art applies its posture as a status effect on the player.
            Assert.True(P.GetSEMan().HaveStatusEffect(SE_FiloSangrante.Hash), salida);
            Assert.Contains("Bleeding Edge", salida);
            int xp = ArtesArma.XP(P, Skills.SkillType.Knives);
            salida += _mundo.Ejecutar("/attack");
            // Health right after the hit, so any later drop comes from bleeding.
            float tras = d.GetHealth();
            Assert.True(tras < 1000f, salida);
            _mundo.Ejecutar("/wait 5");
            Assert.True(d.GetHealth() < tras, "the bleed ticks: " + tras + " -> " + d.GetHealth());
            // Only the knife's own hit is practice; the four ticks are not.
            int ganado = ArtesArma.XP(P, Skills.SkillType.Knives) - xp;
            // Between 1 and 8 XP means the single hit counted and the ticks added nothing more.
            Assert.InRange(ganado, 1, 8);
        }

        // ESP-09: an attack whose roll passes leaves the school's slash in the air, sent to the other clients too.
        [Fact]
        public void ESP09_ElAtaqueQueSuperaLaTiradaDejaElTajoDeEscuela()
        {
            Rango(1);
            _mundo.Ejecutar("/equip SwordIron", "/wait 1.5");
            // Reads a private static int field of RedVfx by reflection before and after the slash.
            var intentos = HarmonyLib.AccessTools.Field(typeof(PRIRONOR.Core.RedVfx), "Intentos");
            int antes = (int)intentos.GetValue(null);
            // A fixed seed makes the rolls, and so the number of tries, repeat run to run.
            UnityEngine.Random.InitState(9);
            float tajo = -999f;
            // Up to 20 attacks; -999 is reset before each, so a non-negative UltimoTajo marks a
            // roll that passed on that call.
            for (int i = 0; i < 20 && tajo < 0f; i++)
            {
                TajoEscuela.UltimoTajo = -999f;
                TajoEscuela.AlAtacar(P, P.GetCurrentWeapon(), false);
                tajo = TajoEscuela.UltimoTajo;
            }
            Assert.True(tajo >= 0f);
            // Exactly one increase: the loop ends at the first pass, so the failed rolls must not
            // touch the counter.
            Assert.Equal(antes + 1, (int)intentos.GetValue(null));
        }

        // ---- ESP-10 ----

        [Fact]
        public void ESP10_MtArtAprendeUnArteSecretoPorHuecoDeAgua()
        {
            // Rank 4 opens one secret-art slot, shown as 0/1.
            Rango(4);
            Assert.Contains("Secret arts (0/1): none", _mundo.Ejecutar("mt_styles"));
            // Art I (Corriente) is learned into the free slot.
            string salida = _mundo.Ejecutar("mt_art 1");
            Assert.Contains("I · ", salida);
            Assert.True(Artes.Has(P, Arte.Corriente));
            Assert.Single(Artes.Learned(P));
            // A second art is refused because the single slot is taken.
            salida = _mundo.Ejecutar("mt_art 2");
            Assert.False(Artes.Has(P, Arte.EspejoDelAgua), salida);
            Assert.Contains("II · ", _mundo.Ejecutar("mt_art"));
            Assert.Contains("Secret arts (1/1): I · ", _mundo.Ejecutar("mt_styles"));
        }

        // ---- ESP-11 ----

        [Fact]
        public void ESP11_ArteDeLanzaSeAprendePorPracticaYSaleConElAtaque()
        {
            Rango(2);
            // 300 spear XP reaches Intermediate; equipping and waiting lets the rank-up and
            // new-art notices appear.
            P.m_customData["PRIRONOR.Espada.XP.Arma.Spears"] = "300";
            string salida = _mundo.Ejecutar("/equip SpearBronze", "/wait 1.5");
            Assert.Contains("Spears: rank Intermediate!", salida);
            Assert.Contains("New weapon art: Spear Lunge", salida);
            _mundo.Ejecutar("/spawn Draugr_Elite 4");
            Character d = Cercano("Draugr_Elite");
            DefArteArma embestida = ArtesArma.Def(ArteArmaId.LanzaEmbestida);
            EnLaBarra(embestida);
            salida = _mundo.Ejecutar("/key Alpha1");
            Assert.Contains(embestida, Preparadas.Lista(P));
            salida += _mundo.Ejecutar("/attack", "/wait 1");
            Assert.DoesNotContain(embestida, Preparadas.Lista(P));
            Assert.True(Esperas.Restante(P, embestida) > 0f, salida);
            Assert.True(d.GetHealth() < 1000f, salida);
            // The spear art's attack adds practice XP above the starting 300.
            Assert.True(ArtesArma.XP(P, Skills.SkillType.Spears) > 300);
        }

        // ---- ESP-12 ----

        [Fact]
        public void ESP12_LaMazaMaestraGolpeaMasFuerteANoMuertos()
        {
            Rango(0);
            _mundo.Ejecutar("/equip MaceIron", "/spawn Draugr_Elite 2");
            Character d = Cercano("Draugr_Elite");
            // Golpe at no club rank first, then with club XP set high for the second swing.
            float sinRango = Golpe(d);
            P.m_customData["PRIRONOR.Espada.XP.Arma.Clubs"] = "160000";
            float conRango = Golpe(d);
            // Counter-cut against the undead at God rank: +18 %.
            Assert.True(conRango > sinRango * 1.1f, sinRango + " -> " + conRango);
        }

        [Fact]
        public void ESP12_ElAstaMaestraGolpeaMasFuerteAUnLoxQueAUnJabali()
        {
            Rango(0);
            // Polearm XP is set before equipping so both targets are hit at the same rank.
            P.m_customData["PRIRONOR.Espada.XP.Arma.Polearms"] = "20000";
            _mundo.Ejecutar("/equip AtgeirBronze", "/spawn Lox 2");
            float aLox = Golpe(Cercano("Lox"));
            // The Lox is cleared so the next Cercano and attack reach the boar.
            Despejar();
            _mundo.Ejecutar("/spawn Boar 2");
            float aJabali = Golpe(Cercano("Boar"));
            // Counter-cut against the big at King rank: +12 % on the Lox only.
            Assert.True(aLox > aJabali * 1.08f, aJabali + " -> " + aLox);
        }

        // The damage of one swing at a foe that faces the player, steady and at full health.
        private float Golpe(Character c)
        {
            // The wait lets an earlier swing finish before this one.
            _mundo.Ejecutar("/wait 2");
            // Turning the foe toward the player makes each swing land from the front.
            c.transform.rotation = Quaternion.LookRotation(P.transform.position - c.transform.position);
            // Resets health so the return value measures only this swing; the foe's max health
            // must be at least 1000 for this to hold.
            c.SetHealth(1000f);
            P.AddStamina(P.GetMaxStamina());
            _mundo.Ejecutar("/attack", "/wait 0.5");
            // Example: health 1000 before and 874 after gives 126.
            return 1000f - c.GetHealth();
        }

        // ---- ESP-13 ----

        [Fact]
        public void ESP13_ElArteDeArcoCargadoSaleConLaFlechaYElTiroEntrenaElArco()
        {
            Rango(2);
            // 60 is the bow's Intermediate threshold, matching ArcoRules.Rank(60) below.
            P.m_customData["PRIRONOR.Espada.XP.Arco"] = "60";
            // Arrows are given before the bow is equipped so it has ammunition.
            string salida = _mundo.Ejecutar("/give ArrowWood 10", "/equip Bow", "/wait 1.5");
            Assert.Contains("Archery rank: Intermediate!", salida);
            Assert.Contains("New bow art: Piercing Shot", salida);
            // Spawned 8 m away for the arrow to travel.
            _mundo.Ejecutar("/spawn Draugr_Elite 8");
            Character d = Cercano("Draugr_Elite");
            DefArteArco perforante = ArtesArco.Def(ArteArco.Perforante);
            EnLaBarra(perforante);
            salida = _mundo.Ejecutar("/key Alpha1");
            Assert.Contains(perforante, Preparadas.Lista(P));
            salida += _mundo.Ejecutar("/attack", "/wait 1.5");
            Assert.DoesNotContain(perforante, Preparadas.Lista(P));
            Assert.True(Esperas.Restante(P, perforante) > 0f, salida);
            Assert.True(d.GetHealth() < 1000f, salida);
            // The shot itself trains the bow past the starting 60.
            Assert.True(ArtesArco.XP(P) > 60);
        }

        // ---- ESP-14 ----

        [Fact]
        public void ESP14_UtilidadesRespiracionYRompeguardiaDesdeLaBarra()
        {
            Rango(2);
            _mundo.Ejecutar("/equip SwordIron", "/wait 1.5");
            BarraProveedor kit = BarraArtes.Para(P);
            // Two utilities go on slots 1 and 2 directly, since EnLaBarra fills slot 1 only.
            PacksArtes.Asignar(P, kit, PacksArtes.Activo(P, kit), 0, UtilidadesEspada.Def(Utilidad.Respiracion).Opcion(P));
            PacksArtes.Asignar(P, kit, PacksArtes.Activo(P, kit), 1, UtilidadesEspada.Def(Utilidad.Rompeguardia).Opcion(P));
            string salida = _mundo.Ejecutar("/key Alpha1");
            // Breathing applies a status effect at once; Guard break only reports that it is
            // ready.
            Assert.True(P.GetSEMan().HaveStatusEffect("MT_UtilRespiracion".GetStableHashCode()), salida);
            salida = _mundo.Ejecutar("/key Alpha2");
            Assert.Contains("Guard break ready", salida);
        }

        // ---- ESP-15 ----

        [Fact]
        public void ESP15_ElReyTrollSueltaSuEspadaLegendaria()
        {
            // The config comes from the plugin instance loaded by BepInEx; Bind returns the
            // existing entry, whose value is saved and put back.
            var cfg = ((BepInEx.BaseUnityPlugin)BepInEx.Bootstrap.Chainloader.PluginInfos["mushokutensei.espada"].Instance).Config;
            var prob = cfg.Bind("Legendary weapons", "BossWeaponChance", 0.5f);
            float antes = prob.Value;
            // Inventory list, crystal count, position and boss key are captured so the finally
            // block can undo the kill.
            List<ItemDrop.ItemData> bolsa = P.GetInventory().GetAllItems().ToList();
            int cristales = P.GetInventory().CountItems("$item_crystal");
            Vector3 inicio = P.transform.position;
            bool clave = ZoneSystem.instance.GetGlobalKey("defeated_gdking");
            // Chance 1 makes the legendary drop certain.
            prob.Value = 1f;
            try
            {
                _mundo.Ejecutar("/equip SwordIron", "/spawn gd_king 2");
                // Health 1 so one hit kills the king.
                Character rey = Cercano("gd_king", 1f);
                Vector3 donde = rey.transform.position;
                string salida = _mundo.Ejecutar("/attack", "/frames 3");
                Assert.Contains("it died", salida);
                // The player walks over where the king died: his loot lies on the ground there and goes into the bag.
                _mundo.Ejecutar(System.FormattableString.Invariant($"/goto {donde.x} {donde.z}"), "/wait 1");
                ItemDrop.ItemData garra = P.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "MT_EspadaGarra");
                Assert.NotNull(garra);
                Assert.Equal("Claw Sword", PRIRONOR.Core.I18n.Tr.Localize(garra.m_shared.m_name));
                // Loot still on the ground within 10 m is destroyed.
                foreach (ItemDrop i in Object.FindObjectsOfType<ItemDrop>().Where(i => Vector3.Distance(i.transform.position, P.transform.position) < 10f).ToList())
                    ZNetScene.instance.Destroy(i.gameObject);
            }
            finally
            {
                prob.Value = antes;
                if (!clave) ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");   // its death set it
                // Items absent from the earlier list are removed.
                foreach (ItemDrop.ItemData item in P.GetInventory().GetAllItems().Except(bolsa).ToList())   // the king's loot
                    P.GetInventory().RemoveItem(item);
                // Only crystals above the starting count are removed.
                P.GetInventory().RemoveItem("$item_crystal", P.GetInventory().CountItems("$item_crystal") - cristales);
                _mundo.Ejecutar(System.FormattableString.Invariant($"/goto {inicio.x} {inicio.z}"));
            }
        }

        // ---- ESP-16 ----

        [Fact]
        public void ESP16_RemolinoDelNortePoneSuPosturaYDesorientaAlBlanco()
        {
            Rango(2);
            _mundo.Ejecutar("/equip SwordIron", "/wait 1.5", "/spawn Draugr_Elite 2");
            Character d = Cercano("Draugr_Elite");
            DefTecnica remolino = Tecnicas.Def(Tecnica.RemolinoNorte);
            EnLaBarra(remolino);
            string salida = _mundo.Ejecutar("/key Alpha1", "/attack", "/wait 1.5");
            Assert.True(d.GetHealth() < 1000f, salida);
            Assert.True(d.GetSEMan().HaveStatusEffect(SE_Desorientado.Hash), salida);
            Assert.True(P.GetSEMan().HaveStatusEffect(SE_PosturaNorte.Hash), salida);
            foreach (string se in new[] { "MT_PosturaLuna", "MT_PasivaNagare", "MT_Torrente", "MT_ArmaContracorte" })
                Assert.NotNull(ObjectDB.instance.GetStatusEffect(se.GetStableHashCode()));
        }

        // ---- ESP-17 ----

        [Fact]
        public void ESP17_ConElMantoLaEstelaDeLaEspadaArdeYAlApagarloVuelve()
        {
            Rango(2);
            // Awakening and full levels are set through commands so the mantle can be lit.
            _mundo.Ejecutar("mt_awaken", "mt_level reserve 100", "mt_level mastery 100", "mt_level control 100");
            // Holding B for 25 frames turns a lit mantle off, so the test starts with it off.
            if (PRIRONOR.Core.Touki.Manto.Active) _mundo.Ejecutar("/hold B", "/frames 25", "/release B", "/frames 2");
            _mundo.Ejecutar("/equip SwordIron", "/frames 10");
            // The first trail under the player, inactive ones included.
            MeleeWeaponTrail estela = P.GetComponentsInChildren<MeleeWeaponTrail>(true).FirstOrDefault();
            Assert.NotNull(estela);
            // The trail's private _colors array is read by reflection; its reference is kept for
            // the final Same check.
            var colores = HarmonyLib.Traverse.Create(estela).Field("_colors");
            Color[] antes = colores.GetValue<Color[]>();
            string salida = "";
            try
            {
                if (!PRIRONOR.Core.Touki.Manto.Active)
                {
                    // If the mantle is still off after the wait, a diary window that opened is
                    // closed before B is pressed.
                    salida = _mundo.Ejecutar("/wait 40");
                    if (PRIRONOR.Core.Diario.DiarioVentana.Abierto) _mundo.Ejecutar("/key Escape");
                    salida += _mundo.Ejecutar("/key B", "/frames 3");
                }
                Assert.True(PRIRONOR.Core.Touki.Manto.Active, salida);
                _mundo.Ejecutar("/frames 10");
                Color[] ardiendo = colores.GetValue<Color[]>();
                Assert.NotNull(ardiendo);
                // The trail's second color must be this exact orange while the mantle burns.
                Assert.Equal(new Color(1f, 0.55f, 0.1f, 0.85f), ardiendo[1]);
                // A child named MT_LuzTajo must be added to the trail.
                Assert.NotNull(estela.transform.Find("MT_LuzTajo"));
            }
            finally
            {
                // The same hold sequence turns the mantle off even when an assertion failed.
                if (PRIRONOR.Core.Touki.Manto.Active) _mundo.Ejecutar("/hold B", "/frames 25", "/release B", "/frames 2");
            }
            _mundo.Ejecutar("/frames 10");
            Assert.False(PRIRONOR.Core.Touki.Manto.Active);
            // Same, not Equal: the original array object itself must be put back.
            Assert.Same(antes, colores.GetValue<Color[]>());
        }

        // ---- ESP-18 ----

        [Fact]
        public void ESP18_ConAguaReyLaLentitudDuraMenos()
        {
            Rango(4);
            // Slowness is applied directly to see the Water King passive shorten it.
            StatusEffect lento = P.GetSEMan().AddStatusEffect("MT_Lento".GetStableHashCode(), true);
            Assert.NotNull(lento);
            float ttl = lento.m_ttl;
            string salida = _mundo.Ejecutar("/frames 2");
            Assert.Contains("Steel will", salida);
            // Duration becomes 60 % with a 1 s floor: 10 s becomes 6 s, while 1.2 s gives 0.72 and
            // is raised to 1 s.
            Assert.Equal(Mathf.Max(1f, ttl * 0.6f), lento.m_ttl, 2);
            P.GetSEMan().RemoveStatusEffect(lento.NameHash(), true);
        }

        // ---- ESP-19 ----

        [Fact]
        public void ESP19_LosRangosDeEstiloSePublicanEnElZdoDelJugador()
        {
            Rango(2);
            // North goes to 3 while Sword and Water stay at 2; the wait gives the rank to be
            // published.
            _mundo.Ejecutar("mt_style_rank north 3", "/wait 2.5");
            int publicado = P.GetComponent<ZNetView>().GetZDO().GetInt("mt_rangos_estilo".GetStableHashCode());
            // Argument order is Sword, Water, North, as in the triangle rule test.
            Assert.Equal(TrianguloRules.Empaquetar(2, 2, 3), publicado);
            // Not in PvP: a technique on another player keeps its damage.
            Assert.Equal(1f, TrianguloJcJ.Factor(P, P, Tecnica.TajoAire));
        }

        // ---- ESP-20 ----

        [Fact]
        public void ESP20_KalmanEsEspadachinYLanzaElTajoQuePideElCore()
        {
            // The draugr goes 6 m out; Poner returns the spawned Kalman as a Character.
            _mundo.Ejecutar("/spawn Draugr_Elite 6");
            Character kalman = _mundo.Poner<Character>("/spawn MT_Kalman 2");
            Assert.NotNull(kalman.GetComponent<EspadachinNpc>());
            Character d = Cercano("Draugr_Elite");
            // Tajo returns true when Kalman launches the slash; the wait lets it land.
            Assert.True(PRIRONOR.Core.Npc.PoderesNpc.Tajo(kalman, d, 1f));
            _mundo.Ejecutar("/wait 1");
            Assert.True(d.GetHealth() < 1000f);
        }

        // ---- ESP-21 ----

        [Fact]
        public void ESP21_LasPaginasDelDiarioDeEspadaSeLeen()
        {
            Rango(2);
            // F8 opens the diary; /screen returns the visible text.
            string pantalla = _mundo.Ejecutar("/wait 1.5", "/key F8", "/screen");
            Assert.True(PRIRONOR.Core.Diario.DiarioVentana.Abierto);
            Assert.Contains("Techniques", pantalla);
            Assert.Contains("Up to ", pantalla);
            // The Sword tab's next page holds the parry record.
            pantalla = _mundo.Ejecutar("/click Sword", "/key PageDown", "/screen");
            Assert.Contains("Perfect parries", pantalla);
            pantalla += _mundo.Ejecutar("/click Utilities", "/screen");
            // No raw text-key prefix may show on any page read.
            foreach (string cruda in new[] { "espada_", "diario_", "util_", "arma_" })
                Assert.DoesNotContain(cruda, pantalla);
            _mundo.Ejecutar("/key Escape");
            Assert.False(PRIRONOR.Core.Diario.DiarioVentana.Abierto);
        }

        // ---- ESP-22 ----

        [Fact]
        public void ESP22_ElHudMuestraLaColaYConMagiaSoloQuitaLasTecnicas()
        {
            Rango(2);
            _mundo.Ejecutar("/equip SwordIron", "/wait 1.5");
            DefTecnica tajo = Tecnicas.Def(Tecnica.TajoAire);
            EnLaBarra(tajo);
            _mundo.Ejecutar("/key Alpha1");
            // Filling a fresh HUD state lists the queue; only the first NumCola entries are live.
            var estado = new PRIRONOR.Core.Interfaz.EstadoHud();
            PRIRONOR.Core.Interfaz.Hud.Llenar(P, estado);
            Assert.Contains("Air Slash", string.Join("|", estado.Cola.Take(estado.NumCola).Select(c => c.Nombre)));
            // A spell charged too; with a staff (the magic bar) in hand the HUD drops the techniques only.
            Assert.True(Hechizo.Uno.Usar(P));
            bool vanilla = PRIRONOR.Magia.MTMagiaPlugin.BastonesVanilla.Value;
            // With this setting on, the staff commands the "magia" bar; the old value is restored
            // in finally.
            PRIRONOR.Magia.MTMagiaPlugin.BastonesVanilla.Value = true;
            try
            {
                string salida = _mundo.Ejecutar("/equip StaffIceShards");
                Assert.True(BarraArtes.Para(P)?.Id == "magia", salida);
                // Filling the HUD with the magic bar in hand removes the technique from the queue
                // and keeps the spell.
                PRIRONOR.Core.Interfaz.Hud.Llenar(P, new PRIRONOR.Core.Interfaz.EstadoHud());
                Assert.DoesNotContain(tajo, Preparadas.Lista(P));
                Assert.Contains(Hechizo.Uno, Preparadas.Lista(P));
            }
            finally { PRIRONOR.Magia.MTMagiaPlugin.BastonesVanilla.Value = vanilla; }
        }

        // A charged spell of another plugin, for the shared queue.
        private sealed class Hechizo : Habilidad
        {
            /// <summary>
            /// Single instance, so queue contains and equality checks refer to the same object.
            /// </summary>
            public static readonly Hechizo Uno = new Hechizo();
            /// <summary>
            /// Preparada activation makes Usar put it in the charged queue rather than cast it.
            /// </summary>
            private Hechizo() { Clave = "prueba_hechizo"; Activacion = Activacion.Preparada; }
            public override string Familia => "prueba";
            public override string Nombre => "Test spell";
            /// <summary>
            /// Casting does nothing; only queue behaviour is tested.
            /// </summary>
            public override void Lanzar(Player p, bool conToki, Projectile flecha) { }
        }

        // ---- Rules ----

        [Fact]
        public void MaestriaRulesRangoPorUmbralesVelocidadAlcanceYEco()
        {
            // 300 XP is the first threshold; a huge value stops at rank 6.
            Assert.Equal(0, MaestriaRules.Rank(299));
            Assert.Equal(1, MaestriaRules.Rank(300));
            Assert.Equal(6, MaestriaRules.Rank(999999));
            // Speed at 9 gives 0.15 and at -1 gives 0.
            Assert.Equal(0.15f, MaestriaRules.Speed(9), 3);
            Assert.Equal(0f, MaestriaRules.Speed(-1), 3);
            // The mantle doubles reach at rank 3: 0.36 against 0.18.
            Assert.Equal(0.36f, MaestriaRules.Reach(3, true), 3);
            Assert.Equal(0.18f, MaestriaRules.Reach(3, false), 3);
            // Eco samples: 0 stays 0, 1 with factor 0 gives 1, 10 with factor 2 gives 5, and 10
            // with -1 gives 2.
            Assert.Equal(0, MaestriaRules.Eco(0, 0.5f));
            Assert.Equal(1, MaestriaRules.Eco(1, 0f));
            Assert.Equal(5, MaestriaRules.Eco(10, 2f));
            Assert.Equal(2, MaestriaRules.Eco(10, -1f));
        }
    
        [Fact]
        public void TrianguloRulesVentajaYDesventajaConTopeYEmpaquetado()
        {
            // Enum values cast to ints index the rank arrays, ordered Sword, Water, North.
            int espada = (int)Estilo.Espada, agua = (int)Estilo.Agua, norte = (int)Estilo.Norte;
            // Sword beats North, North beats Water, Water beats Sword.
            Assert.Equal(norte, TrianguloRules.Vence(espada));
            Assert.Equal(agua, TrianguloRules.VencidoPor(espada));
            // Sword 4 against a North 6 defender without Water: +12 %.
            Assert.Equal(1.12f, TrianguloRules.Factor(espada, new[] { 4, 0, 0 }, new[] { 0, 0, 6 }), 3);
            // Against a Water 6 defender: −18 % (the cap).
            Assert.Equal(0.82f, TrianguloRules.Factor(espada, new[] { 6, 0, 0 }, new[] { 0, 9, 0 }), 3);
            // Style index 5 is outside the three styles and yields a neutral 1.
            Assert.Equal(1f, TrianguloRules.Factor(5, new[] { 6, 6, 6 }, new[] { 6, 6, 6 }));
            // Packing keeps each value in 0..7: 9 becomes 7, -1 becomes 0, 3 stays.
            Assert.Equal(new[] { 7, 0, 3 }, TrianguloRules.Desempaquetar(TrianguloRules.Empaquetar(9, -1, 3)));
        }

        [Fact]
        public void ArcoRulesRangoSobraYPotenciaDeLasArtes()
        {
            // 60 XP is the first bow threshold; very large XP stops at 6.
            Assert.Equal(0, ArcoRules.Rank(59));
            Assert.Equal(1, ArcoRules.Rank(60));
            Assert.Equal(6, ArcoRules.Rank(999999));
            // Rank 1 under art 3 gives 0; rank 9 over art 1 gives 5, not 8.
            Assert.Equal(0, ArcoRules.Sobra(1, 3));
            Assert.Equal(5, ArcoRules.Sobra(9, 1));
            // Two ranks over the art, with tōki, at full draw; a loose draw keeps 40 %.
            Assert.Equal(1.16f * 1.25f, ArcoRules.Potencia(3, 1, true, 1f), 3);
            // A negative draw with no surplus keeps the 40 % floor.
            Assert.Equal(0.4f, ArcoRules.Potencia(1, 1, false, -2f), 3);
            // 30 with the flag set is worth 3 XP per hit; Tension(5, 0) returns 1.
            Assert.Equal(3, ArcoRules.XpPorImpacto(30f, true));
            Assert.Equal(1f, ArcoRules.Tension(5f, 0f));
        }
}
}
