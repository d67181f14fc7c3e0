/*
 * Sets up the sword mod when the plugin loads. Awake first migrates old config keys and loads
 * translations. It then binds the settings that other classes read through the static ConfigEntry
 * fields. After that it registers status effects, weapon data, attack-speed bonuses, controller
 * components, bar, HUD and journal pieces, console commands, NPC powers, Harmony patches and
 * networked effects. Icon lazily loads technique sprites from the Icons folder next to the plugin
 * DLL, so it relies on Awake having set that folder. The three command classes act only on the
 * local player and print to the in-game console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Core;
using PRIRONOR.Core.Commands;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// MT Espada — los tres estilos de la espada (Espada, Agua y Norte):
    /// configuración, componentes, técnicas en la barra y comandos de consola.
    /// </summary>
    [BepInPlugin("mushokutensei.espada", "MT Espada", "2.25.9")]
    [BepInDependency("mushokutensei.core", "2.99.87")]
    [BepInDependency("com.jotunn.jotunn")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class MTEspadaPlugin : BaseUnityPlugin
    {
        public const string Guid = "mushokutensei.espada";
        public const string Version = "2.25.9";

        public static ConfigEntry<float> SupersonicaAlcance;
        public static ConfigEntry<bool> EfectosTajo;
        public static ConfigEntry<bool> TajosManto;
        public static ConfigEntry<bool> AtajosTecnicas, HudTecnicas, SonidoRemolino, SonidosHabilidades;
        public static ConfigEntry<float> ProbDobleGolpe, ProbTripleGolpe;
        public static ConfigEntry<float> DurabilidadMaxAhorro, DurabilidadReparar;
        public static ConfigEntry<bool> ContraataqueAgua;
        public static ConfigEntry<bool> TrianguloEscuelas;
        /// <summary>
        /// Maestria.Award reads Experiencia.Value on every award, so a changed XP multiplier
        /// applies from the next award on.
        /// </summary>
        public static ConfigEntry<float> Experiencia;
        public static ConfigEntry<float> ProbFlujoTotal;
        public static ConfigEntry<bool> EvasionSilueta;
        private static string _iconDir;
        /// <summary>
        /// Keyed by icon name without extension. A missing file is stored as null, so later calls
        /// skip the disk check and keep returning null.
        /// </summary>
        private static readonly Dictionary<string, Sprite> IconCache = new Dictionary<string, Sprite>();

        public static Sprite Icon(string name)
        {
            Sprite cached;
            if (IconCache.TryGetValue(name, out cached)) return cached;
            // _iconDir is only assigned in Awake, so this lookup depends on the plugin having
            // loaded first.
            string path = Path.Combine(_iconDir, name + ".png");
            Sprite sprite = File.Exists(path) ? AssetUtils.LoadSpriteFromFile(path) : null;
            IconCache[name] = sprite;
            return sprite;
        }

        private void Awake()
        {
            // Runs before every Config.Bind in this method, so keys renamed through the migration
            // table are moved before the entries are created.
            ConfigMigracion.Migrar(Config, ConfigNombres.Tabla);
            // Loads translations from the plugin's own assembly and folder; the commands below
            // rely on this through Tr.Get.
            Tr.Load(typeof(MTEspadaPlugin).Assembly, Path.GetDirectoryName(Info.Location));
            _iconDir = Path.Combine(Path.GetDirectoryName(Info.Location), "Icons");
            // Each Bind creates the entry with its section, key, default and description, or
            // returns the stored value if the key already exists in the config file.
            EvasionSilueta = Config.Bind("Interface", "DodgeSilhouette", true, "Character silhouette shattered into lines when dodging. Disable to reduce visual motion and graphics cost.");
            // Marked admin-only through ConfigurationManagerAttributes, so the configuration
            // manager UI only lets an admin change it.
            TrianguloEscuelas = Config.Bind("PvP", "SchoolTriangle", true,
                new ConfigDescription("PvP only: Water beats Sword, North beats Water and Sword beats North. Sword techniques deal up to +18 % to whoever trained the school they beat and up to −18 % to whoever trained the one that beats them (3 % per rank). false = no triangle.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ContraataqueAgua = Config.Bind("Combat", "WaterCounter", true, "Water God: blocking an attack can unleash a counter slash (block 15–55 %, perfect parry 40–90 %, rises with skill and Water rank).");
            // AcceptableValueRange clamps out-of-range values to the nearest bound, so a
            // configured 0 still gives a 5 % base chance.
            ProbFlujoTotal = Config.Bind("Combat", "FullFlowChance", 0.2f, new ConfigDescription("Base chance for a perfect parry to unleash Full Flow. Rises with Block/Weapon skill and Water God rank.", new AcceptableValueRange<float>(0.05f, 1f)));
            // Clamped to 0.25–5, so a multiplier of 0 cannot switch off practice XP and reads as
            // 0.25.
            Experiencia = Config.Bind("Progression", "XpMultiplier", 1f, new ConfigDescription("Practice XP per style.", new AcceptableValueRange<float>(0.25f, 5f)));
            ProbDobleGolpe = Config.Bind("Mastery", "DoubleHitChance", 0.25f, "Emperor in any style: chance for a hit to count as 2 (the extra deals 40 %).");
            ProbTripleGolpe = Config.Bind("Mastery", "TripleHitChance", 0.30f, "God in any style: chance for a hit to count as 3 (the extras deal 50 %).");
            DurabilidadMaxAhorro = Config.Bind("Mastery", "DurabilitySavingMaxV2", 0.70f, "Max weapon wear saved with mastery (weapon skill + style rank), capped at 70%.");
            DurabilidadReparar = Config.Bind("Mastery", "RepairOnHit", 1f, "Multiplier of how much the weapon repairs when hitting an enemy (0.25 % durability per style rank; 0 = none).");
            TajosManto = Config.Bind("Interface", "MantleSlashes", true, "With the tōki mantle on, weapon trails when attacking become orange light (wider and longer, with a light at the tip).");
            SupersonicaAlcance = Config.Bind("Techniques", "SupersonicReach", 1.0f, "Range multiplier for the Supersonic Sword cut (22 m base at Saint; grows with rank, skill and mantle).");
            EfectosTajo = Config.Bind("Interface", "SlashEffects", true, "Visible slashes (custom shader) on sword techniques and school slashes.");
            SonidoRemolino = Config.Bind("Interface", "WhirlSound", true, "North Whirlwind: a burst of sword swings (several slashes) when it goes off.");
            SonidosHabilidades = Config.Bind("Interface", "AbilitySounds", true, "Play spatial sounds for sword utilities and elemental techniques.");
            AtajosTecnicas = Config.Bind("Techniques", "AltShortcuts", true, "(Unused: the Alt + 1–9 technique shortcuts were removed; techniques go in skill groups.)");
            HudTecnicas = Config.Bind("Techniques", "ShowShortcuts", true, "With a weapon in hand, always show charged techniques and their cooldown.");

            // These registrations are not wrapped in try/catch, so an exception here stops the
            // rest of Awake, unlike the guarded registrations further down.
            SE_Estilos.Register();
            SE_Tecnicas.Register();
            SE_Armas.Registrar();
            ArmasLegendarias.Init(Config);
            // El rango de Espada y la postura supersónica aceleran el ataque con espada.
            VelocidadAtaque.Bonus.Add(p =>
            {
                // Returns 0 unless the current weapon uses the Swords skill. Otherwise the
                // Sword-style rank gives 0.025 per rank through MaestriaRules.Speed; rank 4 gives
                // 0.10, and the supersonic posture adds 0.25 for a total of 0.35.
                var w = p.GetCurrentWeapon();
                if (w == null || w.m_shared.m_skillType != Skills.SkillType.Swords) return 0f;
                float v = Maestria.Speed(Estilos.Rank(p, Estilo.Espada));
                // The SEMan null check keeps the bonus at the rank value alone when the player has
                // no status-effect manager.
                if (p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(SE_PosturaSupersonica.Hash)) v += 0.25f;
                return v;
            });
            VelocidadAtaque.Bonus.Add(p => EcoTecnica.BonusVelocidad(p));
            // The controllers live on the plugin's own GameObject, so their Unity lifetime and
            // update calls follow the plugin object.
            gameObject.AddComponent<EspadaController>();
            gameObject.AddComponent<EstelaToki>();
            gameObject.AddComponent<TecnicasController>();
            gameObject.AddComponent<ArcoController>();
            gameObject.AddComponent<ArmasController>();
            gameObject.AddComponent<UtilidadesController>();
            gameObject.AddComponent<TrianguloJcJ>();
            gameObject.AddComponent<VoluntadAcero>();
            // Each optional registration sits in its own try/catch that logs and carries on. A
            // failure in the guide, bar, HUD or journal therefore leaves the other features and
            // the console commands below working.
            try
            {
                // The guide step counts as done once the player knows at least one technique in
                // Tecnicas.Todas; Orden 30 sets its place among the guide steps.
                PRIRONOR.Core.Diario.GuiaInicio.Registrar(new PRIRONOR.Core.Diario.PasoGuia
                {
                    Orden = 30, TituloKey = "guia_sword", TextoKey = "guia_sword_d",
                    Hecho = p => Array.Exists(Tecnicas.Todas, d => Tecnicas.Conoce(p, d))
                });
            }
            catch (Exception e) { Logger.LogError("MT Espada: guía: " + e); }

            try { new KitTecnicas().Registrar(); }
            catch (Exception e) { Logger.LogError("MT Espada: técnicas en la barra y la rueda: " + e); }
            try { BarraArco.Registrar(); }
            catch (Exception e) { Logger.LogError("MT Espada: arco: " + e); }
            try { BarraArmas.Registrar(); }
            catch (Exception e) { Logger.LogError("MT Espada: armas: " + e); }
            try { HudEspada.Registrar(); }
            catch (Exception e) { Logger.LogError("MT Espada: HUD: " + e); }
            try { UtilidadesEspada.Registrar(); }
            catch (Exception e) { Logger.LogError("MT Espada: utilidades: " + e); }
            try { DiarioEspada.Registrar(); DiarioTecnicas.Registrar(); }
            catch (Exception e) { Logger.LogError("MT Espada: diario: " + e); }
            CommandManager.Instance.AddConsoleCommand(new AliasCommand("mt_styles", "Show your sword styles, ranks and secret arts", new EstilosCommand()));
            CommandManager.Instance.AddConsoleCommand(new AliasCommand("mt_art", "mt_art <1-5> — learn a Water God secret art (King: 1, Emperor: 2, God: 3)", new ArteCommand()));
            CommandManager.Instance.AddConsoleCommand(new AliasCommand("mt_style_rank", "[cheat] mt_style_rank <sword|water|north> <0-6> — set a style rank (0 Beginner … 6 God)", new EstiloRangoCommand()));
            CommandManager.Instance.AddConsoleCommand(new AliasCommand("mt_sword_test", "[cheat] mt_sword_test <0-6|restore> — try the three styles keeping a backup of your progress. Does not change Toki or bosses.", new EspadaPruebaCommand()));
            CommandManager.Instance.AddConsoleCommand(new AliasCommand("mt_evasion_preview", "Show your silhouette with the line-scan dodge effect, without moving or spending stamina", new EvasionPreviewCommand()));
            PoderesNpc.Registrar(new TecnicasNpcEspada());
            Parches.Aplicar(Guid, GetType().Assembly, Logger);
            RedVfxEspada.Registrar();
            Logger.LogInfo("MT Espada " + Version + " cargado");
        }
    }

    /// <summary>
    /// Prints a progress report for the local player and does nothing when no local player exists,
    /// as in the main menu.
    /// </summary>
    public class EstilosCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_styles"; } }
        public override string Help { get { return "Show your sword styles, ranks and secret arts"; } }
        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            var sb = new StringBuilder();
            // For each style, prints the rank name, XP against the next threshold, and each
            // required feat's count against the amount needed for the next rank.
            foreach (var e in Estilos.All)
            {
                int rango = Estilos.Rank(p, e);
                sb.AppendLine(Estilos.Name(e) + ": " + Tr.Get("espada_rank") + " " + Estilos.RankNames[rango]);
                // Below God the target is the next rank's threshold: rank 2 with 4000 XP shows
                // 4000 / 6000. At rank 6 it shows the God threshold 160000 itself.
                sb.AppendLine("    " + Tr.Get("espada_experience") + $": {Maestria.XP(p, e)} / {(rango < 6 ? Maestria.Umbrales[rango + 1] : Maestria.Umbrales[6])} " + Tr.Get("espada_alternative_feats"));
                // Clamped to the last index of Logros.Needed so rank 6 cannot index past the
                // table; at rank 6 the feat target is not printed anyway.
                int siguiente = Math.Min(rango + 1, Logros.Needed.Length - 1);
                foreach (Logro l in Logros.Required[(int)e])
                    sb.AppendLine($"    {Logros.Name(l)}: {Logros.Count(p, l)}" + (rango < 6 ? $" / {Logros.Needed[siguiente]} " + Tr.Get("espada_for") + " " + Estilos.RankNames[siguiente] : ""));
            }
            sb.AppendLine(Tr.Get("espada_cap_from_requirements_toki") + ": " + Estilos.RankNames[Estilos.RequirementCap(p)]);
            sb.AppendLine(Tr.Get("espada_title") + ": " + Estilos.Title(p));
            // Speed prints as a whole percentage, so rank 4 gives 0.10, shown as 10 percent. Reach
            // prints with two decimals, such as 0.36 at rank 6 without the mantle.
            string velocidad = Maestria.Speed(Estilos.Rank(p, Estilo.Espada)).ToString("P0");
            string alcance = Maestria.Reach(p).ToString("F2");
            string manto = Manto.Active ? Tr.Get("espada_active") : Tr.Get("espada_inactive");
            sb.AppendLine(Tr.Get("espada_sword_speed_reach_m_t", new object[] { velocidad, alcance, manto }));
            var artes = Artes.Learned(p);
            // Shows learned arts against available slots, or the translated "none" text when the
            // list is empty.
            sb.Append(Tr.Get("espada_secret_arts") + $" ({artes.Count}/{Artes.Slots(p)}): {(artes.Count == 0 ? Tr.Get("espada_none") : string.Join(", ", artes.Select(Artes.Name)))}");
            if (Artes.HasPrivacion(p)) sb.Append("\n" + Tr.Get("espada_master_sword_deprivation"));
            Console.instance.Print(sb.ToString());
        }
    }

    /// <summary>
    /// Checks only that the argument is an integer from 1 to 5 before casting it to Arte. Whether
    /// the player may learn that art is left to Artes.Learn, whose returned message is printed.
    /// </summary>
    public class ArteCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_art"; } }
        public override string Help { get { return "mt_art <1-5> — learn a Water God secret art (King: 1, Emperor: 2, God: 3)"; } }
        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            int n;
            // Missing, non-numeric or out-of-range input prints the help plus the name of every
            // Arte value instead of learning anything.
            if (args.Length < 1 || !int.TryParse(args[0], out n) || n < 1 || n > 5)
            {
                Console.instance.Print(Help);
                foreach (Arte a in Enum.GetValues(typeof(Arte))) Console.instance.Print("  " + Artes.Name(a));
                return;
            }
            Console.instance.Print(Artes.Learn(p, (Arte)n));
        }
    }

    /// <summary>Comando de consola DEL MOD: /mt_style_rank &lt;sword|water|north&gt; &lt;0-6&gt;.</summary>
    public class EstiloRangoCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_style_rank"; } }
        public override string Help { get { return "[cheat] mt_style_rank <sword|water|north> <0-6> — set a style rank (0 Beginner … 6 God)"; } }
        /// <summary>
        /// Flagged as a cheat, so the console only runs it when cheat commands are enabled.
        /// </summary>
        public override bool IsCheat { get { return true; } }
        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            Estilo estilo;
            int rango;
            // Any failure prints the help: no local player, fewer than two arguments, an unknown
            // style or a non-integer rank. Enum.IsDefined is needed because Enum.TryParse also
            // accepts numeric strings such as "9", which parse to an undefined Estilo.
            if (p == null || args.Length < 2 || !Enum.TryParse(StyleArg(args[0]), true, out estilo) || !Enum.IsDefined(typeof(Estilo), estilo) || !int.TryParse(args[1], out rango))
            {
                Console.instance.Print(Help);
                return;
            }
            // Out-of-range ranks are clamped rather than rejected, so 9 becomes 6 and -1 becomes
            // 0.
            rango = UnityEngine.Mathf.Clamp(rango, 0, 6);
            Estilos.SetRank(p, estilo, rango);
            // Los logros requeridos del estilo se fijan también al mínimo del rango.
            foreach (Logro l in Logros.Required[(int)estilo]) Logros.Set(p, l, Logros.Needed[rango]);
            Console.instance.Print(Estilos.Name(estilo) + " = " + Estilos.RankNames[rango]);
        }
        /// <summary>
        /// Maps the English argument names to the enum's names. Anything else passes through
        /// lowercased, so the Spanish names also work because TryParse ignores case.
        /// </summary>
        private static string StyleArg(string a)
        {
            a = a.ToLowerInvariant();
            if (a == "sword") return "espada";
            if (a == "water") return "agua";
            if (a == "north") return "norte";
            return a;
        }
    }
}
