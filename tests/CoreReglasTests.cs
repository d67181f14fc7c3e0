/*
 * These tests drive the running game through the shared Mundo fixture. Each gameplay test resets
 * the local player, spawns creatures by console command, runs scripted input whose printed output
 * is captured, then checks that text and the player's state. Every test that changes the player,
 * the world or a static event undoes it in a finally block, because the next test in the "Mundo"
 * collection reuses the same player. The last four tests call the rules classes directly with
 * literal inputs and never touch the world.
 */
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Core.Especialidades;
using PRIRONOR.Core.Mana;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Planos;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Core's gameplay rules as the player reaches them in the stand-in world.</summary>
    [Collection("Mundo")]
    public class CoreReglasTests
    {
        /// <summary>
        /// The fixture is injected per test but shared by the whole collection, so anything a test
        /// leaves on the player carries into later tests.
        /// </summary>
        private readonly Mundo _mundo;
        public CoreReglasTests(Mundo mundo) { _mundo = mundo; }

        /// <summary>
        /// Player.m_localPlayer is read on every access rather than cached.
        /// </summary>
        private static Player P => Player.m_localPlayer;

        // Standing (a step ends the sitting of meditation), exhaustion gone, full eitr and stamina: the state a rule test starts from.
        private void Descansado()
        {
            if (P.InEmote()) _mundo.Ejecutar("/key W");
            // Escape is sent only when the diary is open; sending it otherwise could act on
            // something else.
            if (PRIRONOR.Core.Diario.DiarioVentana.Abierto) _mundo.Ejecutar("/key Escape");
            P.AddStamina(P.GetMaxStamina());
            SEMan se = P.GetSEMan();
            if (se.HaveStatusEffect(SE_Agotamiento.Hash)) se.RemoveStatusEffect(SE_Agotamiento.Hash, true);
            P.AddEitr(P.GetMaxEitr());
        }

        private Character Criatura(string prefab, float distancia)
        {
            // Invariant culture keeps the decimal point, so 1.5 is sent as "1.5" and not "1,5" on
            // comma-decimal locales.
            return _mundo.Poner<Character>("/spawn " + prefab + " " + distancia.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // A skill's level plus what it has gathered towards the next one.
        private static float Progreso(Skills.SkillType tipo)
        {
            // GetSkill is reached through Harmony's Traverse reflection rather than a direct call.
            Skills.Skill s = HarmonyLib.Traverse.Create(P.GetSkills()).Method("GetSkill", tipo).GetValue<Skills.Skill>();
            // For example, level 3 with 40% gathered gives 3.4, so training that does not finish a
            // level still counts as an increase.
            return s.m_level + s.GetLevelPercentage();
        }

        private static void SinArma()
        {
            ItemDrop.ItemData arma = P.GetCurrentWeapon();
            // Only the iron sword given by /equip is unequipped, and any other weapon stays in
            // hand.
            if (arma != null && arma.m_shared.m_name == "$item_swordiron") P.UnequipItem(arma);
            P.GetInventory().RemoveItem("$item_swordiron", P.GetInventory().CountItems("$item_swordiron"));   // give back what /equip gave
        }

        private void Quitar(Character c)
        {
            // The null check keeps cleanup from throwing when a spawn failed. The two frames let
            // the destroy take effect before the next test spawns.
            if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            _mundo.Ejecutar("/frames 2");
        }

        // CORE-09
        [Fact]
        public void MtStatusMuestraLosMaximosDelJugador()
        {
            string salida = _mundo.Ejecutar("mt_status");
            // Current values regenerate meanwhile: the maxima are what the rule sets.
            Assert.Contains($"/{P.GetMaxEitr():0} (own mana ", salida);
            Assert.Contains($"/{P.GetMaxHealth():0} (body ", salida);
            Assert.Contains($"/{P.GetMaxStamina():0} (Endurance ", salida);
            // The maxima are formatted with :0 so they match the whole numbers the command prints.
            Assert.True(P.GetMaxEitr() > 0f);
        }

        // CORE-15: H sits the player down to meditate: eitr is paid each second and Meditation trains; H again stands up.
        [Fact]
        public void MeditarConHGastaManaYEntrena()
        {
            Descansado();
            float meditacion = Progreso(PRIRONOR.Core.MTSkills.Meditacion);
            try
            {
                // Six seconds gives several of the once-a-second eitr payments before the checks
                // run.
                string salida = _mundo.Ejecutar("/key H", "/wait 6");
                Assert.Contains("You meditate: mana flows through your body.", salida);
                Assert.True(P.IsSitting(), salida);
                Assert.True(P.GetEitr() < P.GetMaxEitr(), salida);
                Assert.True(Progreso(PRIRONOR.Core.MTSkills.Meditacion) > meditacion);
                Assert.True(!salida.Contains("core_"), salida);
                salida = _mundo.Ejecutar("/key H", "/frames 2");
                // After only about six seconds, standing up reports the meditation as too short
                // for a Calm Mind.
                Assert.Contains("Meditation too short for a Calm Mind.", salida);
                Assert.False(P.InEmote());
            }
            finally { Descansado(); }
        }

        // CORE-10: spending the last eitr (as an art or spell does) brings MT_Agotamiento, shown on the HUD with its icon: no eitr regen,
        // the collapse blocks attacks.
        [Fact]
        public void GastarElUltimoManaAgota()
        {
            Descansado();
            Character c = Criatura("Greydwarf_Elite", 1.5f);
            try
            {
                // Spending exactly the current eitr brings it to zero, which is the trigger under
                // test.
                P.UseEitr(P.GetEitr());
                Assert.True(Agotamiento.IsExhausted(P));
                Assert.True(Agotamiento.IsCollapsed(P));
                // The Greydwarf is spawned 1.5 away so an attack has a target. The "did not start"
                // text shows the collapse blocked it.
                string salida = _mundo.Ejecutar("/attack", "/screen");
                Assert.True(salida.Contains("The attack did not start"), salida);
                Assert.Contains("UI Text StatusEffectTemplate(Clone)/Name: Exhaustion", salida);
                float regen = 1f;
                // The regen multiplier starts at 1 and status effects scale it. Getting 0 back
                // means exhaustion stops eitr regen completely, not just slows it.
                P.GetSEMan().ModifyEitrRegen(ref regen);
                Assert.Equal(0f, regen);
            }
            finally
            {
                Quitar(c);
                Descansado();
            }
        }

        // CORE-17 and CORE-47: a sword kill gives skill XP and is counted as a guild kill.
        [Fact]
        public void MatarConEspadaDaExperienciaYBajaDeGremio()
        {
            Descansado();
            var bajas = new List<string>();
            // The handler records each victory's prefab. It is removed in finally so it does not
            // keep firing into this list during later tests.
            System.Action<Player, BajaGremio> oir = (p, b) => bajas.Add(b.Prefab);
            Gremio.AlVencer += oir;
            Character c = Criatura("Greydwarf_Shaman", 1.5f);
            try
            {
                float espada = Progreso(Skills.SkillType.Swords);
                // Three swings are issued so the shaman dies within this one command run.
                string salida = _mundo.Ejecutar("/equip SwordIron", "/attack", "/attack", "/attack");
                Assert.True(salida.Contains("Attacked Greydwarf_Shaman: it died."), salida);
                Assert.Contains("Greydwarf_Shaman", bajas);
                Assert.True(Progreso(Skills.SkillType.Swords) > espada);
            }
            finally
            {
                Gremio.AlVencer -= oir;
                Quitar(c);
                SinArma();
            }
        }

        // CORE-47: a boss killed with /attack sets its world key, and MT Core records the victory from the boss's own key.
        [Fact]
        public void UnJefeMuertoConAttackPoneSuClaveYCuentaComoVencido()
        {
            Descansado();
            // The custom data, Eikthyr's key, the inventory and the ground items are snapshotted
            // so the finally block can restore them after the boss kill and its drops.
            var datos = new Dictionary<string, string>(P.m_customData);
            bool clave = ZoneSystem.instance.GetGlobalKey("defeated_eikthyr");
            var bolsa = P.GetInventory().GetAllItems().ToList();
            var suelo = ItemDrop.GetInstances().ToList();
            P.m_customData.Remove("PRIRONOR.Core.Jefes");   // no boss recorded yet
            Character c = Criatura("Eikthyr", 1.5f);
            // With health set to 1, a single sword hit is enough to kill the boss.
            c.SetHealth(1f);
            try
            {
                // The five frames between the kill and mt_specialties give the victory time to be
                // recorded before the count is printed.
                string salida = _mundo.Ejecutar("/equip SwordIron", "/attack", "/frames 5", "mt_specialties");
                Assert.True(salida.Contains("Attacked Eikthyr: it died."), salida);
                Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"));
                // Exactly one boss is expected because the boss record was cleared before the
                // spawn.
                Assert.Contains(" · 1 bosses defeated · ", salida);
            }
            finally
            {
                // The key is removed only if it was unset before the test, so a world that already
                // had it keeps it.
                if (!clave) ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                SinArma();
                // Items the kill added to the inventory are whatever is not in the earlier
                // snapshot.
                foreach (ItemDrop.ItemData i in P.GetInventory().GetAllItems().Except(bolsa).ToList()) P.GetInventory().RemoveItem(i);
                // Drops left on the ground are found the same way and destroyed.
                foreach (ItemDrop d in ItemDrop.GetInstances().Except(suelo).ToList()) ZNetScene.instance.Destroy(d.gameObject);
                // Clearing first removes the boss record this kill wrote, and then the old entries
                // are copied back.
                P.m_customData.Clear();
                foreach (var kv in datos) P.m_customData[kv.Key] = kv.Value;
                Quitar(c);
                Descansado();
            }
        }

        // CORE-38: the damage number of a hit is coloured by its size (anime mode: white below 5, towards yellow above).
        [Fact]
        public void ElNumeroDeDanoSeColorea()
        {
            Descansado();
            Character c = Criatura("Greydwarf_Elite", 1.5f);
            try
            {
                string salida = _mundo.Ejecutar("/equip SwordIron", "/attack", "/screen");
                Assert.True(salida.Contains("Attacked Greydwarf_Elite: health 150 -> "), salida);
                // The hit's number on screen (the XP arrows' "+n" may follow it), in MT Core's colour, not the game's white.
                var numero = System.Text.RegularExpressions.Regex.Match(salida, @"UI Text DamageText/DamageText \[#(FF[0-9A-F]{2}([0-9A-F]{2})), \d+(\.\d+)?\]: (\d+(\.\d+)?)\r?\n");
                // Group 4 is the shown number. It must be above 5 so the colour should already
                // have moved away from white.
                Assert.True(numero.Success && float.Parse(numero.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture) > 5f, salida);
                // Group 2 is the blue byte of the colour. White #FFFFFF has blue FF, while a
                // yellowing tone such as #FFFF80 has 0x80 = 128, below 0xF2.
                Assert.True(System.Convert.ToInt32(numero.Groups[2].Value, 16) < 0xF2, numero.Value);
            }
            finally
            {
                Quitar(c);
                SinArma();
            }
        }

        // CORE-48: coins stack to 4000.
        [Fact]
        public void LasMonedasSeApilanHasta4000()
        {
            Inventory inv = P.GetInventory();
            // 4500 is more than one stack, so the inventory holds a 4000 stack plus a remainder,
            // for example 500.
            _mundo.Ejecutar("/give Coins 4500");
            try
            {
                ItemDrop.ItemData[] monedas = inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_coins").ToArray();
                // Every coin stack shares the same shared data, so reading the first is enough.
                // Indexing would throw if no coins had arrived.
                Assert.Equal(4000, monedas[0].m_shared.m_maxStackSize);
                Assert.Contains(monedas, m => m.m_stack == 4000);
            }
            finally { inv.RemoveItem("$item_coins", inv.CountItems("$item_coins")); }
        }

        // CORE-18: a hit taken is effort for the night's consolidation; CORE-09: eaten food raises max health.
        [Fact]
        public void LosGolpesRecibidosSonEsfuerzoYLaComidaSubeLaVida()
        {
            Descansado();
            Character c = Criatura("Greydwarf_Elite", 1.5f);
            // The current foods are snapshotted here and put back in finally.
            var comidas = P.GetFoods().ToList();
            try
            {
                // The hits-source effort is read before the hit so any increase can be measured.
                float golpes = PRIRONOR.Core.Touki.Esfuerzo.DeFuente(P, PRIRONOR.Core.Touki.Esfuerzo.Fuente.Golpes);
                string salida = _mundo.Ejecutar("/hurt 5");
                Assert.Contains("Greydwarf_Elite hit the player: health ", salida);
                Assert.True(PRIRONOR.Core.Touki.Esfuerzo.DeFuente(P, PRIRONOR.Core.Touki.Esfuerzo.Fuente.Golpes) > golpes);

                // Hungry (what earlier tests fed is put back after): the meat raises max health at the game's once-a-second sum.
                P.GetFoods().Clear();
                // The wait lets the once-a-second sum recompute max health with no food before the
                // baseline is read.
                _mundo.Ejecutar("/wait 1.1");
                float vidaMax = P.GetMaxHealth();
                salida = _mundo.Ejecutar("/give CookedMeat", "/use CookedMeat", "/wait 1.1");
                Assert.True(P.GetMaxHealth() > vidaMax, salida);
            }
            finally
            {
                P.GetFoods().Clear();
                P.GetFoods().AddRange(comidas);
                Quitar(c);
                // This heals back the damage from /hurt and any health lost when the foods were
                // swapped.
                P.Heal(P.GetMaxHealth(), false);
            }
        }

        // CORE-55: a companion left behind walks back to the leader.
        [Fact]
        public void ElCompaneroSigueAlLider()
        {
            Character npc = Criatura("Dverger", 2f);
            // The Dverger is moved to the players' faction before the companion component is added
            // to it.
            npc.m_faction = Character.Faction.Players;
            CompaneroNpc comp = npc.gameObject.AddComponent<CompaneroNpc>();
            try
            {
                // Two frames let the new component initialise before Seguir is called.
                _mundo.Ejecutar("/frames 2");
                // Seguir must accept the player as leader; its out value is not needed here.
                Assert.True(comp.Seguir(P, out _));
                // The companion is moved 15 units along x, well beyond following distance.
                npc.transform.position = P.transform.position + new Vector3(15f, 0f, 0f);
                float antes = Vector3.Distance(npc.transform.position, P.transform.position);
                _mundo.Ejecutar("/wait 5");
                // In five seconds the companion must close at least 2 units of the gap.
                Assert.True(Vector3.Distance(npc.transform.position, P.transform.position) < antes - 2f);
            }
            finally
            {
                comp.Despedir();
                Quitar(npc);
            }
        }
        // CORE-09: the Dragon God cheat lifts the caps to 1000, and off puts them back.
        [Fact]
        public void DiosDragonLevantaLosTopes()
        {
            // devcommands is sent only when cheats are off, because the command toggles and would
            // otherwise turn them off.
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
            try
            {
                _mundo.Ejecutar("mt_dragon_god on");
                Assert.Equal(1000f, PRIRONOR.Core.Topes.Cap(P));
                Assert.Equal(1000f, PRIRONOR.Core.Topes.CapMana(P));
            }
            finally { _mundo.Ejecutar("mt_dragon_god off"); }
            // These checks run after finally, so they confirm that "off" restored the normal caps.
            Assert.False(PRIRONOR.Core.Topes.IsDiosDragon(P));
            Assert.True(PRIRONOR.Core.Topes.Cap(P) < 1000f);
        }

        // ---- The rules classes ----

        [Fact]
        public void ManaPropioCreceConLaReservaYSeTopaEn100()
        {
            // Tolerance is 3 decimal places. A reserve of 0 gives the initial value, 100 gives the
            // maximum, and 250 is clamped to the same value as 100.
            Assert.Equal(PRIRONOR.Core.CoreConfig.ReservaInicial.Value, ManaRules.OwnMana(0f), 3);
            Assert.Equal(PRIRONOR.Core.CoreConfig.ReservaMaxima.Value, ManaRules.OwnMana(100f), 3);
            Assert.Equal(ManaRules.OwnMana(100f), ManaRules.OwnMana(250f), 3);
            Assert.True(ManaRules.OwnMana(50f) > ManaRules.OwnMana(10f));
        }

        [Fact]
        public void MochilaLeeSoloEntradasValidasYRespetaLosTopes()
        {
            // Of the six entries, "roto" has no colon, ":4" has no name and "Coins:-2" is
            // negative, so all three are dropped. The repeated MeadHealthMinor keeps its first
            // value, 3, and Arrow's 999 is capped.
            var d = MochilaRules.Leer("MeadHealthMinor:3;roto;:4;Coins:-2;Arrow:999;MeadHealthMinor:7");
            Assert.Equal(2, d.Count);
            Assert.Equal(3, d["MeadHealthMinor"]);
            Assert.Equal(MochilaRules.MaxPorEntrada, d["Arrow"]);
            // Meter returns the amount actually added: 0 for the already full Arrow, and for the
            // mead only up to the cap minus the 3 it holds.
            Assert.Equal(0, MochilaRules.Meter(d, "Arrow", 5));
            Assert.Equal(MochilaRules.MaxPorEntrada - 3, MochilaRules.Meter(d, "MeadHealthMinor", 100));

            var llena = new Dictionary<string, int>();
            for (int i = 0; i < MochilaRules.MaxEntradas; i++) llena["i" + i] = 1;
            // With MaxEntradas distinct keys already present, a new key gets room for 0.
            Assert.Equal(0, MochilaRules.Cabe(llena, "nuevo"));
            Assert.True(MochilaRules.Sacar(llena, "i0"));
            Assert.False(llena.ContainsKey("i0"));
            // Sacar reports false when the key is already gone.
            Assert.False(MochilaRules.Sacar(llena, "i0"));
        }

        [Fact]
        public void GrupoAdmiteCuatroYPurgaALosAusentes()
        {
            // Spaces are trimmed, the duplicate 2 and the unparseable "x" are dropped, and 0 is
            // rejected, which leaves 1, 2, 3, 4.
            var lista = GrupoRules.Leer("1, 2,2,x,0,3,4");
            Assert.Equal(new List<long> { 1, 2, 3, 4 }, lista);
            Assert.False(GrupoRules.Entrar(lista, 5, GrupoRules.Maximo));
            // Entering an id that is already a member succeeds even though the group is full.
            Assert.True(GrupoRules.Entrar(lista, 3, GrupoRules.Maximo));
            Assert.False(GrupoRules.PuedeEntrar(lista, 0, GrupoRules.Maximo));

            var vistos = new Dictionary<long, float> { { 1, 100f }, { 2, 10f } };
            // 3 and 4 were never seen: they count from the load time (50).
            Assert.Equal(3, GrupoRules.Purgar(lista, vistos, 50f, 120f, GrupoRules.Gracia));
            Assert.Equal(new List<long> { 1 }, lista);
        }

        [Fact]
        public void EscudoCubreLoLejanoSinPasarDeUnJugadorNiDeLosTopes()
        {
            Assert.Equal(EscudoRules.Min, PRIRONOR.Core.Planos.EscudoRules.Radio(1f, 0f, 0f));
            // A first argument of 20 gives radius 24, and a second argument of 15 cuts that to 13.
            // 1 and 200 are clamped to Min and Max.
            Assert.Equal(24f, EscudoRules.Radio(20f, 0f, 0f));
            Assert.Equal(13f, EscudoRules.Radio(20f, 15f, 0f));
            Assert.Equal(EscudoRules.Max, EscudoRules.Radio(200f, 0f, 0f));
            // Nivel maps the smallest radius to level 1 and the largest to level 4.
            Assert.Equal(1, EscudoRules.Nivel(EscudoRules.Min));
            Assert.Equal(4, EscudoRules.Nivel(EscudoRules.Max));
        }
    }
}
