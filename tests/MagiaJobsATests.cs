/*
 * Plays MT Magia's jobs through Mundo's player-like commands (/key, /click, /hold, /attack,
 * /interact) and checks the result in game state: health, eitr, status effects, Caster's and
 * Levitacion's static state, or the /screen text. ComoMago wraps every world test: it snapshots
 * the player's custom data, the characters around, the status effects and the unequipped bag
 * items; by default it teaches all spells and equips the apprentice wand; then it runs the test
 * and, in finally, cancels casting, closes the grimoire and undoes each change. Elegir picks a
 * spell the way a player does, through the grimoire. The two RangoRules tests call the rules
 * directly, with no world involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Magia;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Magia jobs MAG-01 to MAG-17, as a player reaches them: wand in hand, spells picked in the grimoire (K),
    /// cast with the attack button, and what the spell did to the world.</summary>
    [Collection("Mundo")]
    public class MagiaJobsATests
    {
        private readonly Mundo _mundo;
        public MagiaJobsATests(Mundo mundo) { _mundo = mundo; }

        // A mage's session: the player's saved data, inventory and health come back as they were, creatures near go.
        private void ComoMago(Action<Player> prueba, bool despierto = true)
        {
            Player p = Player.m_localPlayer;
            // Copies of the custom data, the present characters and the active effect hashes,
            // compared against in finally to undo only what the test added.
            var datos = new Dictionary<string, string>(p.m_customData);
            var antes = new HashSet<Character>(Character.GetAllCharacters());
            var estados = new HashSet<int>(p.GetSEMan().GetStatusEffects().Select(se => se.NameHash()));
            // What the bag holds is put aside (the mage needs room); what is worn stays on.
            Inventory bolsa = p.GetInventory();
            // Listed with ToList first, since removing items while walking GetAllItems itself
            // would change the list being walked.
            var guardados = bolsa.GetAllItems().Where(i => !i.m_equipped).ToList();
            foreach (var it in guardados) bolsa.RemoveItem(it);
            // After the removal only equipped items remain; any item outside this set at the end
            // was brought in by the test.
            var puestos = new HashSet<ItemDrop.ItemData>(bolsa.GetAllItems());
            // Turned on only when off, since devcommands toggles cheats.
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
            try
            {
                // With despierto false the test starts from the player's own state and sets up
                // what it needs itself.
                if (despierto) _mundo.Ejecutar("mt_learn master", "/equip MT_VaritaAprendiz");
                // A large eitr boost, so mana is not what limits the casts in a test.
                p.AddEitr(1000f);
                prueba(p);
            }
            finally
            {
                // A right click cancels any charge still held, as Mag01 shows.
                _mundo.Ejecutar("/key Mouse2");
                if (Caster.MenuOpen) _mundo.Ejecutar("/key K");
                if (Caster.Instance != null && Caster.IsActiveCasting) Caster.CancelCurrentCast(p);
                if (Levitacion.Active) Levitacion.Stop(p, "");
                // Snapshot with ToList because destroying objects can change the list; only
                // non-player characters that were not there before are removed.
                foreach (Character c in Character.GetAllCharacters().ToList())
                    if (!antes.Contains(c) && c != null && !(c is Player)) ZNetScene.instance.Destroy(c.gameObject);
                // New items are unequipped before removal so nothing gained in the test stays
                // worn.
                foreach (var it in bolsa.GetAllItems().ToList())
                    if (!puestos.Contains(it)) { if (it.m_equipped) p.UnequipItem(it, false); bolsa.RemoveItem(it); }
                foreach (var it in guardados) bolsa.AddItem(it);
                // Only effects whose hash was not active at the start are removed; effects the
                // player already had stay.
                foreach (var se in p.GetSEMan().GetStatusEffects().ToList())
                    if (!estados.Contains(se.NameHash())) p.GetSEMan().RemoveStatusEffect(se.NameHash(), true);
                p.m_customData.Clear();
                foreach (var kv in datos) p.m_customData[kv.Key] = kv.Value;
                // Full health, after tests that halved it or took hits.
                p.SetHealth(p.GetMaxHealth());
                // Back to the origin with two seconds to settle, so the next test starts from the
                // same place.
                _mundo.Ejecutar("/goto 0 0", "/wait 2");
            }
        }

        // The player picks the spell in the grimoire (K): its school's tab, then a double click on it.
        private string Elegir(string id)
        {
            // First throws if no spell has that id, so a misspelled id fails the test here.
            Spell s = SpellBook.All.First(x => x.Id == id);
            // The double click that closes the book swallows the attack for a moment: the player's next click comes later.
            return _mundo.Ejecutar("/key K", "/click " + Escuelas.Name(s.School), "/click " + s.Name, "/click " + s.Name, "/wait 0.5");
        }

        [Fact]
        public void Mag01_ConLaVaritaUnaBolaDeFuegoHiereAlEsqueletoYElClicDerechoCancelaLaCarga()
        {
            ComoMago(p =>
            {
                Elegir("bola_fuego");
                Character esqueleto = _mundo.Poner<Character>("/spawn Skeleton 6");
                float eitr = p.GetEitr();
                _mundo.Ejecutar("/attack", "/frames 20");
                // A creature destroyed on death compares equal to null in Unity, so null also
                // counts as hit; otherwise its health must be below 40.
                Assert.True(esqueleto == null || esqueleto.GetHealth() < 40f, "the fireball did not hit");
                Assert.True(p.GetEitr() < eitr);

                // Holding the attack charges the next one; a right click cancels it and gives the mana back.
                _mundo.Ejecutar("/wait 3");
                float antes = p.GetEitr();
                // Held for a second so the cast is mid-charge when the right click comes.
                _mundo.Ejecutar("/hold Mouse0", "/wait 1");
                Assert.True(Caster.IsActiveCasting);
                string salida = _mundo.Ejecutar("/key Mouse2", "/release Mouse0", "/frames 5");
                Assert.False(Caster.IsActiveCasting);
                // The cancel message starts with the spell's display name followed by " - ".
                Assert.Contains(SpellBook.All.First(x => x.Id == "bola_fuego").Name + " - ", salida);
                // The mana must come back to within 1 point of what it was before the charge.
                Assert.True(p.GetEitr() >= antes - 1f);
            });
        }

        [Fact]
        public void Mag02_PageUpPasaAlSiguienteHechizoYAltPageUpVuelve()
        {
            ComoMago(p =>
            {
                Elegir("bola_fuego");
                string primero = Caster.Elegido(p).Id;
                // PageUp moves to another spell, and the HUD's spell name follows the new choice.
                _mundo.Ejecutar("/key PageUp", "/frames 20");
                string segundo = Caster.Elegido(p).Id;
                Assert.NotEqual(primero, segundo);
                Assert.Contains("HUD_SpellName: " + Caster.Elegido(p).Name, _mundo.Ejecutar("/screen"));
                // Alt is held around PageUp, and that combination returns to the first spell.
                _mundo.Ejecutar("/hold LeftAlt", "/key PageUp", "/release LeftAlt", "/frames 20");
                Assert.Equal(primero, Caster.Elegido(p).Id);
            });
        }

        [Fact]
        public void Mag03_ElGrimorioKMuestraLasEscuelasYElDobleClicEquipaYCierra()
        {
            ComoMago(p =>
            {
                string pantalla = _mundo.Ejecutar("/key K", "/screen");
                Spell lanza = SpellBook.All.First(x => x.Id == "lanza_tierra");
                // Each school's tab shows as a label, earth and gravity among them.
                Assert.Contains("Label: " + Escuelas.Name(Escuela.Tierra), pantalla);
                Assert.Contains("Label: " + Escuelas.Name(Escuela.Gravedad), pantalla);
                Assert.Contains("Label: " + lanza.Name, _mundo.Ejecutar("/click " + Escuelas.Name(Escuela.Tierra), "/screen"));
                // The double click on the spell equips it and closes the book, so its label is
                // gone from the screen afterwards.
                _mundo.Ejecutar("/click " + lanza.Name, "/click " + lanza.Name);
                Assert.Equal("lanza_tierra", Caster.Elegido(p).Id);
                Assert.DoesNotContain("Label: " + lanza.Name, _mundo.Ejecutar("/screen"));
            });
        }

        [Fact]
        public void Mag04_ElHudMuestraElHechizoSuEscuelaYSuCoste()
        {
            ComoMago(p =>
            {
                Elegir("curar");
                string pantalla = _mundo.Ejecutar("/frames 5", "/screen");
                Spell curar = SpellBook.All.First(x => x.Id == "curar");
                Assert.Contains("HUD_SpellName: " + curar.Name, pantalla);
                Assert.Contains("HUD_SpellSchool: " + Escuelas.Name(Escuela.Sanacion), pantalla);
                Assert.Contains("HUD_SpellCost: ", pantalla);
            });
        }

        // One spell of each school, cast at a skeleton in front: its effect on the world.
        [Theory]
        [InlineData("pilar_fuego")]       // fire
        [InlineData("bala_agua")]         // water
        [InlineData("rafaga")]            // wind
        [InlineData("lanza_tierra")]      // earth
        public void Mag05a08_HechizosDeEscuelaHierenAlEsqueleto(string id)
        {
            ComoMago(p =>
            {
                Elegir(id);
                Character esqueleto = _mundo.Poner<Character>("/spawn Skeleton 6");
                // Held one second to charge, then three seconds for the spell to land and act.
                _mundo.Ejecutar("/hold Mouse0", "/wait 1", "/release Mouse0", "/wait 3");
                // Gone (== null) once it died of it.
                Assert.True(esqueleto == null || esqueleto.IsDead() || esqueleto.GetHealth() < 40f, id + " did not hurt the skeleton");
            });
        }

        [Fact]
        public void Mag09a11_CurarSanaResistenciaYEscudoMenorProtegen()
        {
            ComoMago(p =>
            {
                // Health is halved so the heal has room to show a rise.
                p.SetHealth(p.GetMaxHealth() * 0.5f);
                float vida = p.GetHealth();
                Elegir("curar");
                _mundo.Ejecutar("/key Mouse0", "/wait 2");
                Assert.True(p.GetHealth() > vida);

                Elegir("resistencia");
                _mundo.Ejecutar("/key Mouse0", "/wait 2");
                // Effects are looked up by the stable hash of their name.
                Assert.True(p.GetSEMan().HaveStatusEffect("MT_Resistencia".GetStableHashCode()));

                Elegir("escudo_menor");
                _mundo.Ejecutar("/key Mouse0", "/wait 2");
                Assert.True(p.GetSEMan().HaveStatusEffect("MT_EscudoMagico".GetStableHashCode()));
            });
        }

        [Fact]
        public void Mag12_InvocarLoboTraeUnLoboDomado()
        {
            ComoMago(p =>
            {
                Elegir("invocar_lobo");
                _mundo.Ejecutar("/hold Mouse0", "/wait 2", "/release Mouse0", "/wait 2");
                // Cercano finds the nearest wolf, which must be tamed.
                Character lobo = Mundo.Cercano<Character>("Wolf");
                Assert.True(lobo.IsTamed());
            });
        }

        // MAG-12 invocar_bestia: the saddled Lox, ridden (/interact on it), outlives its 45 s; got off, it goes about 45 s later.
        [Fact]
        public void Mag12_LaBestiaMontadaNoSeVaALos45s()
        {
            ComoMago(p =>
            {
                Elegir("invocar_bestia");
                p.AddEitr(p.GetMaxEitr());
                _mundo.Ejecutar("/hold Mouse0", "/wait 3", "/release Mouse0", "/wait 2");
                Character lox = Mundo.Cercano<Character>("Lox");
                Mundo.Mira(lox.gameObject);
                Assert.Contains("HoverText: Lox / [E] Ride", _mundo.Ejecutar("/screen"));
                // Ridden for 60 s, well past the summon's 45 s.
                _mundo.Ejecutar("/interact", "/wait 60");
                Assert.True(lox != null && lox.GetComponent<Tameable>().m_saddle.HaveValidUser());
                // The second /interact dismounts; 40 s later the Lox is still there and the player
                // is off it.
                _mundo.Ejecutar("/interact", "/wait 40");
                Assert.True(lox != null && !p.IsAttached());
                // 48 s after dismounting in total, the Lox has gone.
                _mundo.Ejecutar("/wait 8");
                Assert.True(lox == null);
            });
        }

        [Fact]
        public void Mag13_LevitarHaceVolarYOtroClicAterriza()
        {
            ComoMago(p =>
            {
                Elegir("levitar");
                _mundo.Ejecutar("/key Mouse0", "/wait 1");
                Assert.True(Levitacion.Active);
                Assert.True(p.IsFlying());
                // A second click while flying ends levitation.
                _mundo.Ejecutar("/wait 1", "/key Mouse0", "/wait 1");
                Assert.False(Levitacion.Active);
            });
        }

        [Fact]
        public void Mag14_MtSchoolRankSubeLaEscuelaYMtMagicLaMuestra()
        {
            ComoMago(p =>
            {
                string salida = _mundo.Ejecutar("mt_school_rank fire 3", "mt_magic");
                Assert.Equal(3, Escuelas.Rank(p, Escuela.Fuego));
                // The mt_magic listing shows the school name, " = ", then RankNames[3].
                Assert.Contains(Escuelas.Name(Escuela.Fuego) + " = " + Escuelas.RankNames[3], salida);
            }, despierto: false);
        }

        [Fact]
        public void Mag15_LaRunaNoSeEntiendeSinMagiaYConLaVaritaEnsenaUnHechizoYCuentaParaElCamino()
        {
            ComoMago(p =>
            {
                // Removing both keys leaves magic unawakened and no spell known, so the first read
                // of the stone teaches nothing.
                p.m_customData.Remove("MT.Magia.Despierta");
                p.m_customData.Remove("PRIRONOR.Magia.Aprendidos");
                GameObject piedra = _mundo.Poner<RuneStone>("/spawn Runestone_Meadows 2").gameObject;
                try
                {
                    Mundo.Mira(piedra);
                    _mundo.Ejecutar("/interact");
                    Assert.Empty(Pergaminos.Known(p));
                    _mundo.Ejecutar("/equip MT_VaritaAprendiz");
                    // Equipping the wand awakens magic, and the second read then teaches one spell
                    // and counts one stone read.
                    Assert.True(Aprendizaje.MagiaDespierta(p));
                    Mundo.Mira(piedra);
                    _mundo.Ejecutar("/interact");
                    Assert.Single(Pergaminos.Known(p));
                    Assert.Equal(1, CaminoMago.PiedrasLeidas(p));
                }
                finally { ZNetScene.instance.Destroy(piedra); }
            }, despierto: false);
        }

        [Fact]
        public void Mag16_ElPergaminoRaroEnsenaUnHechizoYMtLearnEnsenaYOlvida()
        {
            ComoMago(p =>
            {
                p.m_customData.Remove("PRIRONOR.Magia.Aprendidos");
                _mundo.Ejecutar("/give MT_PergaminoMagiaRara", "/use MT_PergaminoMagiaRara");
                Assert.Single(Pergaminos.Known(p));
                // Using the rare scroll consumes it.
                Assert.DoesNotContain(p.GetInventory().GetAllItems(), i => i.m_dropPrefab != null && i.m_dropPrefab.name == "MT_PergaminoMagiaRara");
                // mt_learn fire teaches the fire school, so the fireball's name appears in
                // mt_magic's listing; mt_learn forget then leaves no spell known.
                string salida = _mundo.Ejecutar("mt_learn fire", "mt_magic");
                Assert.Contains(SpellBook.All.First(x => x.Id == "bola_fuego").Name, salida);
                _mundo.Ejecutar("mt_learn forget");
                Assert.Empty(Pergaminos.Known(p));
            }, despierto: false);
        }

        [Fact]
        public void Mag16_UnCofreDelTesoroNuevoTraeElPergaminoDeGravedadQueEnsena()
        {
            // The config value is set to 1 so the freshly spawned chest holds the gravity scroll,
            // and is put back in finally.
            float antes = MTMagiaPlugin.CofreGravedad.Value;
            MTMagiaPlugin.CofreGravedad.Value = 1f;
            ComoMago(p =>
            {
                p.m_customData.Remove("PRIRONOR.Magia.Aprendidos");
                Container cofre = _mundo.Poner<Container>("/spawn TreasureChest_mountains 2");
                try
                {
                    Mundo.Mira(cofre.gameObject);
                    Assert.Contains("UI Text Container/item: Gravity scroll", _mundo.Ejecutar("/interact", "/screen"));
                    // Take all, Tab to close the chest, then use the scroll just taken.
                    _mundo.Ejecutar("/click Take all", "/key Tab", "/use MT_PergaminoGravedad");
                    Assert.NotEmpty(Pergaminos.Known(p));
                }
                finally { ZNetScene.instance.Destroy(cofre.gameObject); MTMagiaPlugin.CofreGravedad.Value = antes; }
            }, despierto: false);
        }

        [Fact]
        public void Mag17_LaVaritaFabricadaDespiertaLaMagiaYElBastonSeGastaAlLanzar()
        {
            ComoMago(p =>
            {
                // Both keys removed so crafting the wand alone has to awaken magic.
                p.m_customData.Remove("MT.Magia.Despierta");
                p.m_customData.Remove("PRIRONOR.Magia.Aprendidos");
                // A workbench is placed so the /craft commands have a station near.
                GameObject banco = _mundo.Poner<CraftingStation>("/place piece_workbench").gameObject;
                try
                {
                    string salida = _mundo.Ejecutar("/give Wood 5", "/give Resin 3", "/give GreydwarfEye 2", "/craft MT_VaritaAprendiz");
                    Assert.Contains("Crafted 1 MT_VaritaAprendiz.", salida);
                    Assert.True(Aprendizaje.MagiaDespierta(p));

                    salida = _mundo.Ejecutar("/give FineWood 10", "/give GreydwarfEye 10", "/give Resin 5", "/give SurtlingCore 1",
                        "/craft MT_BastonAprendiz", "/equip MT_BastonAprendiz", "mt_learn master");
                    Assert.Contains("Crafted 1 MT_BastonAprendiz.", salida);
                    ItemDrop.ItemData baston = p.GetCurrentWeapon();
                    Assert.Equal("MT_BastonAprendiz", baston.m_dropPrefab.name);
                    // Durability is read before the cast and must drop after one fireball from the
                    // staff.
                    float antes = baston.m_durability;
                    Elegir("bola_fuego");
                    _mundo.Ejecutar("/key Mouse0", "/wait 1");
                    Assert.True(baston.m_durability < antes, "the staff did not wear");
                }
                finally { ZNetScene.instance.Destroy(banco); }
            }, despierto: false);
        }

        // ---- Rules the jobs rest on ----

        [Fact]
        public void RangoRules_ElRangoSeGanaEnOrdenYDiceQueFalta()
        {
            // Each call keeps most inputs and changes one, and the out value names what stopped
            // the next rank: with the fourth argument at 3 against 25 the rank stays 0 and Falta
            // is Enemigos.
            int[] necesarios = RangoRules.LanzamientosPorDefecto;
            Assert.Equal(0, RangoRules.Rango(r => 100f, necesarios, 3, 25, r => true, 100f, out var falta));
            Assert.Equal(RangoRules.Falta.Enemigos, falta);
            // With 30 against 25 and the predicate true only below 3, the rank stops at 2:
            // Lanzamientos at 300 and Jefe at 5000.
            Assert.Equal(2, RangoRules.Rango(r => 300f, necesarios, 30, 25, r => r < 3, 100f, out falta));
            Assert.Equal(RangoRules.Falta.Lanzamientos, falta);
            Assert.Equal(2, RangoRules.Rango(r => 5000f, necesarios, 30, 25, r => r < 3, 100f, out falta));
            Assert.Equal(RangoRules.Falta.Jefe, falta);
            // With 9000, a predicate that always holds and 40 in place of 100 as the last
            // argument, rank 3 is reached and Reserva is what is missing.
            Assert.Equal(3, RangoRules.Rango(r => 9000f, necesarios, 30, 25, r => true, 40f, out falta));
            Assert.Equal(RangoRules.Falta.Reserva, falta);
        }

        [Fact]
        public void RangoRules_LaRunaEnsenaComoMuchoElBiomaYUnRangoMas()
        {
            // TopeRuna gives 0 for (3, 5, first), 1 for (3, 0, not first) and 2 for (2, 5, not
            // first).
            Assert.Equal(0, RangoRules.TopeRuna(3, 5, primera: true));
            Assert.Equal(1, RangoRules.TopeRuna(3, 0, primera: false));
            Assert.Equal(2, RangoRules.TopeRuna(2, 5, primera: false));
        }
    }
}
