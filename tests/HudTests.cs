/*
 * Checks, through the text that /screen lists, what each HUD profile draws: profile 0 has FullHud
 * and ReplaceValheim off, profile 1 turns ReplaceValheim on and profile 2 turns FullHud on. A
 * static constructor registers one arts-bar provider and one HUD provider for the whole class, and
 * they write nothing while the static flags _conArtes and _conHechizo are false. Each test sets
 * the flags inside try, and Restaurar in finally clears them and puts both config keys back to
 * false. Pantalla switches the profile and lets 20 frames pass before reading the screen, and
 * Numero pulls a number out of that text for range checks.
 */
using System;
using System.Linq;
using PRIRONOR.Core.Barra;
using PRIRONOR.Core.Interfaz;
using PRIRONOR.Core.Rueda;
using PRIRONOR.Core.Touki;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT HUD (007): what /screen lists in each profile (HUD-01..04).</summary>
    [Collection("Mundo")]
    public class HudTests
    {
        private readonly Mundo _mundo;
        public HudTests(Mundo mundo) { _mundo = mundo; }

        // The arts bar, the spell panel, the cast queue and the crosshair bar are filled by MT Magia / MT Espada, which this build doesn't load yet: these
        // providers stand in for them, through the same registries, only while a test turns them on.
        private static bool _conArtes, _conHechizo;
        // The spell texts stay from one refresh to the next (MT Magia remakes them only when its spell changes): once off, the texts written here are
        // emptied on the next refresh, so MT Magia writes its own again.
        private static bool _borrarHechizo;
        /// <summary>
        /// Eight 4×4 sprites named arte_prueba_1 to arte_prueba_8, built once so the bar provider
        /// hands back the same icons on every refresh and Hud01 can find them by name.
        /// </summary>
        private static readonly Sprite[] IconosArtes = Enumerable.Range(1, 8).Select(i => Icono("arte_prueba_" + i)).ToArray();

        /// <summary>
        /// Runs once before the class is first used, so each provider is registered a single time
        /// even though xUnit builds a new HudTests for every test.
        /// </summary>
        static HudTests()
        {
            // The bar provider fills slots only while _conArtes is true; Usar always returns
            // false.
            BarraArtes.Registrar(new BarraProveedor
            {
                Id = "prueba_hud", Prioridad = -100, Activo = p => _conArtes,
                Llenar = (p, casillas) =>
                {
                    // At most 8 slots are filled, however many the bar offers, and Espera is i /
                    // 8: slot 1 gets 0, slot 3 gets 0.25 and slot 5 gets 0.5, which Hud01 reads
                    // back as each slot's MT_Cooldown value.
                    for (int i = 0; i < casillas.Length && i < 8; i++)
                        casillas[i] = new RuedaOpcion { Nombre = "Arte " + (i + 1), Icono = IconosArtes[i], Espera = i / 8f };
                },
                Usar = (p, i) => false,
            });
            PRIRONOR.Core.Interfaz.Hud.Registrar(new ProveedorHud
            {
                Id = "prueba_hud", Prioridad = 100,
                Llenar = (p, e) =>
                {
                    HechizoHud h = e.Hechizo;
                    // While off, the provider leaves the spell card alone, apart from one clearing
                    // pass after it has written to it.
                    if (!_conHechizo)
                    {
                        if (_borrarHechizo) { h.Nombre = h.Escuela = h.Coste = h.Estado = null; h.Icono = null; _borrarHechizo = false; }
                        return;
                    }
                    // Set on every refresh while on, so after the flag goes off exactly one
                    // refresh clears the texts and resets it.
                    _borrarHechizo = true;
                    // Progreso 0.5 is what Hud03 reads as HUD_SpellBarFill [0.50].
                    h.Visible = true; h.Nombre = "Fireball"; h.Escuela = "Fire"; h.Coste = "20 mana"; h.Estado = "Reciting"; h.Progreso = 0.5f;
                    h.Icono = Icono("hechizo_prueba");
                    // The queue entry's label "Click" and name "Slash" appear as HUD_QueueLabel
                    // and HUD_ChargedName in Hud03.
                    e.AnadirCola(Icono("corte_prueba"), "Click", Color.white, "Slash");
                    // Read back in Hud03 as HUD_ReticleBarFill [0.25].
                    e.MiraProgreso = 0.25f;
                }
            });
        }

        /// <summary>
        /// Only the sprite's name matters: the screen listing shows images by that name, as in
        /// "MT_Skill_1/icon: arte_prueba_1".
        /// </summary>
        private static Sprite Icono(string nombre)
        {
            Sprite s = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            s.name = nombre;
            return s;
        }

        /// <summary>
        /// Group 1 of the pattern is parsed with the invariant culture, so a "." decimal parses
        /// whatever the machine's locale; with no match the assert fails and prints the pattern and
        /// the whole screen text.
        /// </summary>
        private static float Numero(string pantalla, string patron)
        {
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(pantalla, patron);
            Assert.True(m.Success, "not on screen: " + patron + "\n" + pantalla);
            return float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Profile 0 sets both keys to false, 1 sets only ReplaceValheim and 2 sets only FullHud;
        /// the 20 frames let the HUD rebuild before it is read.
        /// </summary>
        private string Pantalla(int perfil)
        {
            _mundo.Ejecutar("mt_cfg set FullHud " + (perfil == 2 ? "true" : "false"),
                            "mt_cfg set ReplaceValheim " + (perfil == 1 ? "true" : "false"));
            return _mundo.Ejecutar("/frames 20", "/screen");
        }

        private void Restaurar()
        {
            _conArtes = _conHechizo = false;
            _mundo.Ejecutar("mt_cfg set FullHud false", "mt_cfg set ReplaceValheim false", "/frames 20");
        }

        // Tōki awakened and the Mantle lit (key B), so the tōki bar, the Step and the Mantle show.
        private Player ConManto()
        {
            Player p = Player.m_localPlayer;
            // Tōki is awakened directly; B then lights the Mantle and 30 frames let it start.
            ToukiState.Awaken(p);
            _mundo.Ejecutar("/key B", "/frames 30");
            // Asserted here so a Mantle that failed to light stops the test at this point rather
            // than as a missing slot further on.
            Assert.True(Manto.Active);
            return p;
        }

        [Fact]
        public void Hud01_Perfil0_FilaDeArtesPasoMantoYBarraToki()
        {
            try
            {
                Player p = ConManto();
                _conArtes = true;
                string s = Pantalla(0);
                for (int i = 1; i <= 8; i++)
                {
                    Assert.Contains($"UI Image MT_Skill_{i}/icon: arte_prueba_{i}", s);
                    Assert.Contains($"UI Bar MT_Skill_{i}/MT_Cooldown [{(i - 1) / 8f:0.00}]", s);
                }
                Assert.Contains("UI Text MT_Skill_9/binding: F", s);     // Step
                Assert.Contains("UI Text MT_Skill_10/binding: B", s);    // Mantle
                // The bar shows a whole number and the value may move between frames, so a ±2
                // margin is allowed around Manto.Charge; health is checked the same way.
                Assert.InRange(Numero(s, @"UI Text MT_ToukiBar/EitrText: (\d+)"), Manto.Charge - 2f, Manto.Charge + 2f);
                Assert.InRange(Numero(s, @"UI Text healthpanel/HealthText: (\d+)"), p.GetHealth() - 2f, p.GetHealth() + 2f);
                Assert.Contains("UI Text MT_SkillRow/MT_SkillRowHelp: Q · ", s);
                Assert.True(PRIRONOR.Core.Interfaz.Hud.Activo);
            }
            finally { Restaurar(); }
        }

        [Fact]
        public void Hud02_Perfil1_BarrasPropiasYComidas()
        {
            try
            {
                Player p = ConManto();
                // Eating gives the player a food, so profile 1 has a food slot whose timer can be
                // matched.
                _mundo.Ejecutar("/give CookedMeat", "/use CookedMeat");
                Assert.NotEmpty(p.GetFoods());
                string s = Pantalla(1);
                Assert.Contains("UI Text HUD_ResourceRow/HUD_ResourceName: HEALTH", s);
                Assert.InRange(Numero(s, $@"HUD_ResourceLabel: (\d+) / {Mathf.CeilToInt(p.GetMaxHealth())}\b"), p.GetHealth() - 2f, p.GetHealth() + 2f);
                // Only a 0 to max range is checked for stamina; the match itself proves the label
                // uses the rounded-up maximum.
                Assert.InRange(Numero(s, $@"HUD_ResourceLabel: (\d+) / {Mathf.CeilToInt(p.GetMaxStamina())}\b"), 0f, Mathf.CeilToInt(p.GetMaxStamina()));
                Assert.Contains("UI Text HUD_ResourceRow/HUD_ResourceName: MANA", s);
                Assert.Contains("UI Text HUD_ResourceRow/HUD_ResourceName: TŌKI", s);
                Assert.Matches(@"UI Text HUD_FoodSlot/HUD_FoodTimer: \d+:\d\d", s);
                // Valheim's own bars are hidden.
                Assert.DoesNotContain("healthpanel/HealthText", s);
                Assert.DoesNotContain("EitrBar/EitrText", s);
                Assert.False(global::Hud.instance.m_healthPanel.gameObject.activeSelf);
            }
            finally { Restaurar(); }
            // Outside the try, so it runs only after the body passed and Restaurar has put profile
            // 0 back, proving Valheim's health panel returns.
            Assert.True(global::Hud.instance.m_healthPanel.gameObject.activeSelf);
        }

        [Fact]
        public void Hud03_Perfil2_BarraUnificadaTarjetasEstadosYHechizo()
        {
            try
            {
                Player p = ConManto();
                StatusEffect se = p.GetSEMan().GetStatusEffect(SE_ToukiPasivo.Hash);
                Assert.NotNull(se);
                se.m_icon = Icono("toki_pasivo");   // the icon's PNG isn't in the repository
                _conHechizo = true;
                string s = Pantalla(2);
                // Key labels 1 to 8 are checked without _conArtes, so the unified bar draws them
                // with no art provider on.
                for (int i = 1; i <= 8; i++) Assert.Contains($"UI Text HUD_HotbarSlot_{i}/HUD_KeyLabel: {i}", s);
                Assert.Contains("UI Text HUD_DashSlot/HUD_DashName: Step", s);
                Assert.Contains("UI Text HUD_MantleSlot/HUD_MantleName: Mantle", s);
                Assert.Contains("UI Text HUD_Hand/HUD_HandLabel: Right hand", s);
                Assert.Contains("UI Text HUD_StatusRow/HUD_StatusHeading: Active effects", s);
                // Read by the name given to the effect's icon above.
                Assert.Contains("UI Image HUD_StatusSlot/HUD_StatusIcon: toki_pasivo", s);
                Assert.Contains("UI Text HUD_SpellPanel/HUD_SpellName: Fireball", s);
                Assert.Contains("UI Bar HUD_SpellBar/HUD_SpellBarFill [0.50]", s);
                Assert.Contains("UI Text HUD_ChargedCard/HUD_ChargedName: Slash", s);
                Assert.Contains("UI Text HUD_ChargedQueue/HUD_QueueLabel: Click", s);
                Assert.Contains("UI Bar HUD_ReticleBar/HUD_ReticleBarFill [0.25]", s);
                // Valheim's hotbar, food and status list are hidden.
                Assert.DoesNotContain("HotkeyElement(Clone)/binding", s);
                Assert.DoesNotContain("StatusEffectTemplate(Clone)", s);
            }
            finally { Restaurar(); }
        }

        [Fact]
        public void Hud04_AyudasDeCombateOcultasEnPerfiles1y2()
        {
            try
            {
                // Profile 0 still lists Valheim's combat hints.
                Assert.Contains("UI Text CombatHints/Attack", Pantalla(0));
                Assert.DoesNotContain("CombatHints", Pantalla(1));
                // Read after the profile 1 switch: the hints object itself is inactive, not only
                // missing from the listing.
                Assert.False(KeyHints.instance.m_combatHints.activeSelf);
                Assert.DoesNotContain("CombatHints", Pantalla(2));
            }
            finally { Restaurar(); }
        }
    }
}
