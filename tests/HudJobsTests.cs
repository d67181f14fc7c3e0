using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT HUD (007) with the real providers: MT Magia's spell card while casting, MT Espada's arts on the bar with their cooldowns.</summary>
    [Collection("Mundo")]
    public class HudJobsTests
    {
        private readonly Mundo _mundo;
        public HudJobsTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        /// <summary>
        /// Copies the player's custom data before anything changes, so Restaurar can put it back.
        /// Profile 1 turns ReplaceValheim on, profile 2 turns FullHud on, and profile 0 leaves both
        /// off.
        /// </summary>
        private Dictionary<string, string> Empezar(int perfil)
        {
            var antes = new Dictionary<string, string>(P.m_customData);
            // Sent only while cheats are off, because devcommands toggles them and would switch
            // off a session that already has them.
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
            _mundo.Ejecutar("mt_cfg set FullHud " + (perfil == 2 ? "true" : "false"), "mt_cfg set ReplaceValheim " + (perfil == 1 ? "true" : "false"));
            return antes;
        }

        private void Restaurar(Dictionary<string, string> antes, string arma)
        {
            // Mouse0 is let go first, so a test that failed mid-hold doesn't keep it pressed into
            // the next test.
            _mundo.Ejecutar("/release Mouse0", "/mouse 960 540", "mt_cfg set FullHud false", "mt_cfg set ReplaceValheim false");
            // At most three Escapes, stopping as soon as the packs window is shut, so a window
            // that stays open can't loop forever.
            for (int i = 0; i < 3 && PRIRONOR.Core.Barra.VentanaPacks.Abierta; i++) _mundo.Ejecutar("/key Escape");
            _mundo.Ejecutar("mt_style_rank sword 0");
            PRIRONOR.Core.Habilidades.Preparadas.Vaciar(P);
            // ToList copies the matches first, so the loop doesn't walk the inventory it is
            // removing from.
            foreach (ItemDrop.ItemData it in P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == arma).ToList())
            {
                P.UnequipItem(it, false);
                P.GetInventory().RemoveItem(it);
            }
            // Cleared before copying back, so keys the test added are dropped and not only
            // overwritten.
            P.m_customData.Clear();
            foreach (var kv in antes) P.m_customData[kv.Key] = kv.Value;
            _mundo.Ejecutar("/wait 3");
            // Rested again, as the wait would leave them (a bar still filling changes between two reads).
            P.AddStamina(P.GetMaxStamina());
            P.AddEitr(P.GetMaxEitr());
        }

        // HUD-03 / MAG-04: a fireball charged with the wand shows on the spell card, then its cooldown.
        [Fact]
        public void TarjetaDelHechizoAlLanzarConLaVarita()
        {
            var antes = Empezar(1);
            try
            {
                _mundo.Ejecutar("mt_learn bola_fuego", "/equip MT_VaritaAprendiz", "/frames 20");
                string s = _mundo.Ejecutar("/hold Mouse0", "/frames 10", "/screen");
                Assert.Contains("UI Text HUD_SpellPanel/HUD_SpellName: Fireball", s);
                Assert.Contains("UI Text HUD_SpellPanel/HUD_SpellSchool: Fire · Beginner", s);
                Assert.Contains("UI Text HUD_SpellPanel/HUD_SpellStatus: Charging ×", s);
                Assert.Contains("UI Text HUD_SpellDetails/HUD_SpellDamage: Estimated damage: ", s);
                Assert.Contains("UI Bar HUD_ReticleBar/HUD_ReticleBarFill", s);
                Assert.DoesNotContain("magia_", s);
                Assert.Contains("Fireball charged ×", _mundo.Ejecutar("/release Mouse0"));
                // The bolt leaves at the swing's trigger; then the card counts the cooldown down.
                for (int i = 0; i < 12 && !s.Contains("HUD_SpellStatus: Cooldown · "); i++) s = _mundo.Ejecutar("/frames 5", "/screen");
                // The loop tries at most 12 times at 5 frames each, 60 frames in all. If the
                // cooldown never showed, this assert reports the last screen.
                Assert.Contains("UI Text HUD_SpellPanel/HUD_SpellStatus: Cooldown · ", s);
            }
            finally { Restaurar(antes, "MT_VaritaAprendiz"); }
        }

        // Air Slash dragged from the arts window (P) onto the bar's first slot, with a sword in hand.
        private void AirSlashEnLaBarra()
        {
            _mundo.Ejecutar("mt_style_rank sword 3", "/equip SwordIron", "/wait 1");
            // P opens the arts window and the pointer goes to Air Slash. Mouse0 is held while the
            // pointer moves to "+#1" and let go there, then Escape shuts the window.
            _mundo.Ejecutar("/key P", "/frames 2", "/mouse Air Slash", "/hold Mouse0", "/mouse +#1", "/release Mouse0", "/key Escape");
        }

        // HUD-01: profile 0's skill row shows the slot of an art put on the bar (a slot is drawn only with the art's icon).
        [Fact]
        public void ArteEnLaBarraSeVeEnLaFilaDelPerfil0()
        {
            var antes = Empezar(0);
            try
            {
                AirSlashEnLaBarra();
                string s = _mundo.Ejecutar("/frames 20", "/screen");
                Assert.Contains("UI Text MT_Skill_1/binding: 1", s);
                Assert.Contains("UI Bar MT_Skill_1/MT_Cooldown [0.00]", s);
            }
            finally { Restaurar(antes, "SwordIron"); }
        }

        // HUD-01 / HUD-03: a sword technique put on the bar, charged with its key and let go on an attack, darkens its slot while it cools down.
        [Fact]
        public void ArteDeEspadaEnLaBarraMuestraSuEspera()
        {
            var antes = Empezar(2);
            try
            {
                AirSlashEnLaBarra();
                // Before use, the slot's cooldown fill reads 0.00.
                Assert.Contains("UI Bar HUD_HotbarSlot_1/HUD_CooldownFill [0.00]", _mundo.Ejecutar("/frames 10", "/screen"));
                string s = _mundo.Ejecutar("/key Alpha1", "/frames 10", "/screen");
                Assert.Contains("UI Text HUD_ChargedCard/HUD_ChargedName: Air Slash", s);
                // The charged art is spent on this attack, and the spawned skeleton must die of
                // it.
                Assert.Contains("it died", _mundo.Ejecutar("/spawn Skeleton 2", "/attack"));
                s = _mundo.Ejecutar("/frames 5", "/screen");
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(s, @"HUD_HotbarSlot_1/HUD_CooldownFill \[([0-9.]+)\]");
                Assert.True(m.Success, s);
                // Parsed with the invariant culture, so "0.45" reads the same under a
                // comma-decimal locale. It is checked against a range because how far the cooldown
                // has run depends on the frames taken.
                Assert.InRange(float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 0.3f, 1f);
                Assert.DoesNotContain("HUD_ChargedCard", s);
                // Pressing the key again while the art cools down answers with the wait instead of
                // charging.
                Assert.Matches(@"Air Slash: ready in \d+ s\.", _mundo.Ejecutar("/key Alpha1"));
            }
            finally { Restaurar(antes, "SwordIron"); }
        }
    }
}
