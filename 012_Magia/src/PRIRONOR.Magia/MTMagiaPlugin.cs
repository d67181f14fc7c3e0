/*
 * Starts the magic plugin. The BepInEx entry class declares its Jotunn network rules and binds
 * every setting it owns into public static ConfigEntry fields. It then wires up schools, spells,
 * effects, input, prefabs, components, guide steps, console commands and NPC powers in one Awake
 * pass. All shared state is static: the bound settings, the logger, folder paths and an icon
 * cache, so readers of these members must run after Awake. Order matters inside Awake: paths and
 * config migration come before binding, binding comes before the registrations, and
 * prefab-dependent registrations are deferred to Jotunn's vanilla-prefab event.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.I18n;
using UnityEngine;
using Tr = PRIRONOR.Core.I18n.Tr;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// Jotunn refuses a connection unless every peer has this mod with the same major and minor
    /// Version; the patch number may differ. Entries flagged IsAdminOnly, meaning those bound with
    /// the shared admin attribute in Awake, are kept under server control. The core dependency is
    /// hard: BepInEx will not load this plugin when mushokutensei.core is absent or older than
    /// 2.99.53.
    /// </summary>
    [BepInPlugin(Guid, "MT Magia", Version)]
    [BepInDependency("mushokutensei.core", "2.99.53")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class MTMagiaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The plugin id is reused at the end of Awake, where PRIRONOR.Core.Parches.Aplicar
        /// receives it with this assembly. Changing it also changes the id that other plugins must
        /// name to depend on this one.
        /// </summary>
        public const string Guid = "mushokutensei.magia";
        /// <summary>
        /// Appears in the BepInPlugin attribute and in the final load message. Under the Minor
        /// strictness above, changing either of the first two numbers makes peers running the older
        /// build incompatible.
        /// </summary>
        public const string Version = "3.19.29";

        /// <summary>
        /// Set to the plugin's own logger at the start of Awake and null before that, so static
        /// helpers that log through it must not run earlier.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Each ConfigEntry field bound in Awake stays null until Awake reaches its Bind call.
        /// Entries bound with the admin attribute are server-controlled; those bound with a plain
        /// string description are per-player.
        /// </summary>
        public static ConfigEntry<bool> AllowDestruction;
        public static ConfigEntry<float> BaseProtectionRadius;
        public static ConfigEntry<float> DistanciaSinBotin;
        public static ConfigEntry<bool> ShowHud;
        public static ConfigEntry<float> HudScale;
        public static ConfigEntry<float> HudX;
        public static ConfigEntry<float> HudY;
        public static ConfigEntry<bool> HudHelp;
        public static ConfigEntry<bool> HudFavorites;
        public static ConfigEntry<bool> FavoriteShortcuts;
        /// <summary>
        /// The three cast modes for a spell's skill key, chosen through BarraModo. BepInEx saves an
        /// enum entry by member name, so renaming a member makes a saved choice unreadable.
        /// </summary>
        public enum ModoBarra { Automatico, SiempreAlInstante, SiempreConClic }
        public static ConfigEntry<ModoBarra> BarraModo;
        public static ConfigEntry<bool> InstantaneoAlRecitar;
        public static ConfigEntry<float> CosteInstantaneoAlRecitar;
        public static ConfigEntry<float> CosteSinRecitar;
        public static ConfigEntry<float> BonusRecitado;
        public static ConfigEntry<float> VentanaSinRecitar;
        public static ConfigEntry<bool> SinRecitarActivo;
        public static ConfigEntry<string> VaritaModelo;
        public static ConfigEntry<bool> BastonesGrimorio;
        public static ConfigEntry<bool> BastonesVanilla;
        public static ConfigEntry<float> LuzPunta;
        public static ConfigEntry<float> OrigenAltura;
        public static ConfigEntry<float> OrigenAdelante;
        public static ConfigEntry<float> FuegoContraEsqueletos;
        public static ConfigEntry<bool> EfectosPropios;
        public static ConfigEntry<bool> DanaConstrucciones;
        /// <summary>
        /// Typed by the MurmulloMagia.Voz enum, so the file accepts only that enum's member names;
        /// Awake binds it with Auto as the default.
        /// </summary>
        public static ConfigEntry<MurmulloMagia.Voz> VozMurmullo;
        public static ConfigEntry<float> VolumenMurmullo;
        public static ConfigEntry<float> ProyectilesObrasMundo;
        public static ConfigEntry<float> ProyectilesObrasOtros;
        public static ConfigEntry<float> ProyectilesObrasPropias;
        public static ConfigEntry<float> VolumenDisparoPiedra;
        public static ConfigEntry<float> AlturaFuego;
        public static ConfigEntry<float> TiempoProyectiles;
        public static ConfigEntry<float> InclinacionMax;
        public static ConfigEntry<float> CapaFirme;
        public static ConfigEntry<float> CapaReparto;
        public static ConfigEntry<float> CapaInercia;
        public static ConfigEntry<int> CapaFrecuencia;
        public static ConfigEntry<int> ZumbidoTipo;
        public static ConfigEntry<int> ZumbidoFuego;
        public static ConfigEntry<int> SonidoFuego;
        public static ConfigEntry<int> SonidoHielo;
        public static ConfigEntry<int> SonidoPiedra;
        public static ConfigEntry<int> SonidoOtros;
        public static ConfigEntry<float> ZumbidoVolumen;
        public static ConfigEntry<float> GestoClimaSegundos;
        public static ConfigEntry<string> GestoClimaNombre;
        public static ConfigEntry<bool> EstelasProyectiles;
        public static ConfigEntry<bool> DepurarProyectiles;
        public static ConfigEntry<bool> FogonazoFuego;
        public static ConfigEntry<bool> CapaAnimFisica;
        public static ConfigEntry<bool> CapaInclinacionFija;
        public static ConfigEntry<bool> CapaSinChoques;
        public static ConfigEntry<bool> CapaQuieta;
        public static ConfigEntry<bool> CapaLimpiar;
        public static ConfigEntry<bool> EspirituWispJuego;
        public static ConfigEntry<float> EspirituTamano;
        public static ConfigEntry<float> EspirituOpacidad;
        public static ConfigEntry<float> BalaPiedraTamano;
        public static ConfigEntry<float> LevitarCosto;
        public static ConfigEntry<float> LevitarCostoCorrer;
        public static ConfigEntry<float> CofreGravedad;
        public static ConfigEntry<float> AnimFundido;
        public static ConfigEntry<bool> LevitarAnimaciones;
        public static ConfigEntry<int> LevitarFlotarAnimacion;
        public static ConfigEntry<int> Mk1EscudoModelo;
        public static ConfigEntry<float> RopaTalla;
        public static ConfigEntry<float> RopaSeparacion;
        public static ConfigEntry<float> Mk1CascoEscala;
        /// <summary>
        /// Bound in Awake with KeyCode.U as the default and saved in the file by key name.
        /// </summary>
        public static ConfigEntry<KeyCode> ExpulsionTecla;
        public static ConfigEntry<string> AnimDespegue;
        public static ConfigEntry<string> AnimVuelo;
        public static ConfigEntry<string> AnimAterrizaje;
        public static ConfigEntry<string> AnimSubir;
        public static ConfigEntry<string> AnimPilar;
        public static ConfigEntry<string> AnimFlotar;
        public static ConfigEntry<string> AnimBajar;
        public static ConfigEntry<string> AnimCaida;
        public static ConfigEntry<float> VaritaEscala;
        public static ConfigEntry<float> Mk1Armadura;
        public static ConfigEntry<float> Mk1ManaSegundo;
        public static ConfigEntry<float> Mk1ManaDisparo;
        public static ConfigEntry<float> Mk1DanoBala;
        public static ConfigEntry<float> Mk1Reduccion;
        public static ConfigEntry<float> Mk1Escala;
        public static ConfigEntry<float> Mk1BloqueoEscudo;
        public static ConfigEntry<float> Mk1DesgasteGolpe;
        public static ConfigEntry<float> Mk1CalorBalas;
        public static ConfigEntry<float> Mk1CalorEspera;
        public static ConfigEntry<float> Mk1MasDano;
        public static ConfigEntry<float> Mk1VidaPorPieza;
        public static ConfigEntry<float> Mk1DanoCaida;
        public static ConfigEntry<float> Mk1Cadencia;
        public static ConfigEntry<float> MuroVida;
        public static ConfigEntry<float> Mk1EscudoManoEscala;
        public static ConfigEntry<float> Mk1EscudoManoSeparacion;
        public static ConfigEntry<float> Mk1EscudoManoAltura;
        public static ConfigEntry<float> Mk1ConArmaduraEscala;
        public static ConfigEntry<float> Mk1Tamano;
        public static ConfigEntry<float> Mk1Salto;
        public static ConfigEntry<float> Mk1Carrera;
        public static ConfigEntry<float> Mk1VelocidadBala;
        public static ConfigEntry<float> Mk1TamanoBala;
        public static ConfigEntry<float> Mk1Metal;
        public static ConfigEntry<float> Mk1Brillo;
        public static ConfigEntry<float> Mk1EscudoEscala;
        public static ConfigEntry<float> Mk1CanonEscala;
        public static ConfigEntry<bool> Mk1Esqueleto;
        public static ConfigEntry<bool> Mk1Temblor;
        public static ConfigEntry<bool> Mk1EsqueletoPropio;
        public static ConfigEntry<bool> Mk1PoseBase;
        public static ConfigEntry<float> Mk1Volumen;
        public static ConfigEntry<float> Mk1TemblorPaso;
        public static ConfigEntry<float> Mk1TemblorCaida;
        public static ConfigEntry<float> Mk1BrazosGrados;
        public static ConfigEntry<float> Mk1CaidaMinima;
        public static ConfigEntry<float> Mk1RegenVida;
        public static ConfigEntry<float> Mk1Nado;
        public static ConfigEntry<float> Mk1DisrupcionEspera;
        public static ConfigEntry<float> Mk1DisrupcionMana;
        public static ConfigEntry<float> Mk1DisrupcionDesgaste;
        public static ConfigEntry<float> Mk1Durabilidad;
        public static ConfigEntry<float> Mk1DesgasteSegundo;
        public static ConfigEntry<float> Mk1CanonDurabilidad;
        public static ConfigEntry<float> Mk1CanonDesgaste;
        public static ConfigEntry<float> Mk1Camara;
        public static ConfigEntry<bool> RocaEfectoTierra;
        public static ConfigEntry<int> FortalezaPisos;
        public static ConfigEntry<int> MuroPisosMax;
        public static ConfigEntry<int> MuroPisos;
        public static ConfigEntry<int> PrecioPergamino;
        /// <summary>
        /// Stored as plain text rather than numbers. The default holds seven comma-separated counts
        /// starting at 0, and Awake replaces one specific older default with the current one.
        /// </summary>
        public static ConfigEntry<string> LanzamientosPorRango;
        /// <summary>
        /// Stored as plain text; its slot format is fixed by the default string bound in Awake.
        /// </summary>
        public static ConfigEntry<string> JefesPorRango;
        public static ConfigEntry<float> PracticaPrimera;
        public static ConfigEntry<float> PracticaCada;
        public static ConfigEntry<float> PergaminoProbMult;
        public static ConfigEntry<float> LaplaceCaminoReserva;
        public static ConfigEntry<int> LaplaceCaminoHechizos;
        public static ConfigEntry<int> LaplaceCaminoRunas;
        public static ConfigEntry<int> LaplaceCaminoRango;
        public static ConfigEntry<int> GranReservaRango;
        public static ConfigEntry<float> GranReservaReserva;
        public static ConfigEntry<bool> LaplaceCaminoActivo;
        public static ConfigEntry<bool> AprenderVarita;
        public static ConfigEntry<bool> AprenderRango;
        public static ConfigEntry<bool> Mk1EscudoManoVoltear;
        public static ConfigEntry<bool> Mk1CanonVolumen;
        public static ConfigEntry<float> MagiaDanoMult;
        public static ConfigEntry<float> CargaMantenerCosto;
        public static ConfigEntry<float> CargaMantenerMax;
        public static ConfigEntry<float> CargaVelocidadMovimiento;
        public static ConfigEntry<float> CargaMana;
        public static ConfigEntry<float> CargaExponente;
        public static ConfigEntry<float> CargaVelocidad;
        public static ConfigEntry<float> ResistenciaEstadoMax;
        public static ConfigEntry<float> CargaVistaAltura;
        public static ConfigEntry<float> CargaVistaDistancia;
        public static ConfigEntry<float> CargaVistaLado;
        /// <summary>
        /// Vector3 and Color entries rely on BepInEx's built-in converters for those Unity types;
        /// Awake binds the wand's hand and belt offsets this way.
        /// </summary>
        public static ConfigEntry<Vector3> Mk1EscudoManoGiro;
        public static ConfigEntry<Vector3> Mk1EscudoGiro;
        public static ConfigEntry<Vector3> Mk1EscudoPos;
        public static ConfigEntry<Vector3> Mk1CanonGiro;
        public static ConfigEntry<Vector3> Mk1CanonPos;
        public static ConfigEntry<Color> Mk1Tinte;
        public static ConfigEntry<bool> VaritaModeloPropio;
        public static ConfigEntry<Vector3> VaritaRotacion;
        public static ConfigEntry<Vector3> VaritaPosicion;
        public static ConfigEntry<Vector3> VaritaCinturaPosicion;
        public static ConfigEntry<Vector3> VaritaCinturaRotacion;
        public static ConfigEntry<bool> VaritaEnCintura;
        /// <summary>
        /// Absolute path of the Models folder next to the plugin DLL, filled in Awake and null
        /// before it runs.
        /// </summary>
        public static string ModelDir;

        /// <summary>
        /// Maps an icon name to its loaded Sprite and also stores null for names that have no file.
        /// Each name therefore touches the disk at most once for the life of the process.
        /// </summary>
        static readonly Dictionary<string, Sprite> IconCache = new Dictionary<string, Sprite>();
        /// <summary>
        /// The folder Icon searches first, set in Awake to the Icons folder beside the plugin DLL.
        /// </summary>
        static string _iconDir;

        /// <summary>Las rocas de tierra conservan el color de la piedra del juego (sin el efecto de tierra).</summary>
        public static bool KeepStones() => RocaEfectoTierra != null && !RocaEfectoTierra.Value;

        /// <summary>
        /// Finds a PNG by bare name, without extension, and returns the cached Sprite on later
        /// calls. Must run after Awake has set _iconDir, because System.IO.Path.Combine throws on a
        /// null path. A missing icon is returned and cached as null, so a file added later is not
        /// found until restart.
        /// </summary>
        public static Sprite Icon(string name)
        {
            if (IconCache.TryGetValue(name, out Sprite cached)) return cached;
            string file = System.IO.Path.Combine(_iconDir, name + ".png");
            // When the plugin's own Icons folder lacks the file and MkPuente.Dir is set, the same
            // name is tried in the Icons subfolder of that directory. Example: "Fireball", with no
            // Icons/Fireball.png here, resolves to <MkPuente.Dir>/Icons/Fireball.png.
            if (!System.IO.File.Exists(file) && MkPuente.Dir != null)  // MT.Mk's own icons
                file = System.IO.Path.Combine(System.IO.Path.Combine(MkPuente.Dir, "Icons"), name + ".png");
            // The existence check is repeated because the fallback path may also be missing.
            // Jotunn's AssetUtils.LoadSpriteFromFile is called only for an existing file;
            // otherwise null is cached.
            Sprite s = System.IO.File.Exists(file) ? AssetUtils.LoadSpriteFromFile(file) : null;
            // The indexer assigns rather than adds, so storing the result cannot throw on a key
            // already present.
            IconCache[name] = s;
            return s;
        }

        /// <summary>
        /// Unity calls this once when BepInEx creates the plugin component. An exception from an
        /// unguarded call stops the rest of Awake, while the calls wrapped in try blocks only log
        /// the error and let setup continue.
        /// </summary>
        void Awake()
        {
            // Migration runs on the raw ConfigFile before any Bind below, so whatever it changes
            // is what those Bind calls read. Tr.Load then gets this assembly and the plugin
            // folder, the same folder the asset paths below are built from.
            PRIRONOR.Core.ConfigMigracion.Migrar(Config, ConfigNombres.Tabla); Tr.Load(typeof(MTMagiaPlugin).Assembly, System.IO.Path.GetDirectoryName(Info.Location));
            Log = Logger;
            // All asset folders hang off the DLL's directory. Example: with the DLL at
            // plugins/Magia/PRIRONOR.Magia.dll, icons come from plugins/Magia/Icons, VFX from
            // plugins/Magia/VFX and models from plugins/Magia/Models.
            _iconDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "Icons");
            Vfx.Dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "VFX");
            ModelDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "Models");
            // Two GetDirectoryName calls climb to the folder that holds the plugin's folder, so
            // MkPuente.Dir points at a sibling named MT.Mk. In the example above that is
            // plugins/MT.Mk. It is set before anything here calls Icon, which uses it for the
            // fallback.
            MkPuente.Dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(Info.Location)), "MT.Mk");
            LevitarAnim.Load(System.IO.Path.GetDirectoryName(Info.Location));
            // Agarre receives the ConfigFile itself, before any of the settings below are bound.
            Agarre.Init(Config);

            // One attribute object is shared by every admin-only entry. Passing it inside a
            // ConfigDescription is what flags an entry for Jotunn's server synchronisation.
            // Entries bound with a plain string description carry no flag and stay local to each
            // player.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            // Bind returns the saved value when the section and key already exist in the file and
            // writes the default otherwise. Changing a section or key string therefore leaves the
            // old saved value behind, and the default is used instead.
            AllowDestruction = Config.Bind("Destruction", "Allowed", true, new ConfigDescription("Destructive magic can make craters and knock down trees (never buildings).", null, admin));
            // Distances in the Destruction section are in meters and have no range attribute, so
            // any float in the file, negative included, loads unchanged.
            DistanciaSinBotin = Config.Bind("Destruction", "NoLootDistance", 40f, new ConfigDescription("Performance: trees, rocks, breakables and buildings that magic breaks more than this many meters from the caster break without logs or loot (mobs always drop). 0 = always drop.", null, admin));
            BaseProtectionRadius = Config.Bind("Destruction", "BaseProtectionRadius", 20f, new ConfigDescription("Meters around player buildings where magic does not destroy.", null, admin));
            // A chance rather than a count: the default 0.05 is about one eligible chest in
            // twenty.
            CofreGravedad = Config.Bind("Balance", "GravityScrollInChests", 0.05f, new ConfigDescription("Chance of a Gravity Scroll in mountain, plains, mist and ash chests.", null, admin));
            LevitarAnimaciones = Config.Bind("Levitation", "CustomAnimations", true, "Use the Mixamo animations (Bundles/mt_anim) when levitating.");
            LevitarFlotarAnimacion = Config.Bind("Levitation", "FloatAnimation", 0, "When levitating without moving (floating): 0 = soft fall (like Feather Cape), 1 = standing pose. Command: mt_levitar_anim.");
            AnimFundido = Config.Bind("Levitation", "SmoothFade", 0.5f, "Seconds of smooth transition between animations (higher = smoother).");
            AnimDespegue = Config.Bind("Levitation", "TakeoffAnim", "", "Animation on takeoff (empty = straight to flight with a fade, looks more natural): Jumping, Jumping_1, Stand_To_Freehang.");
            AnimFlotar = Config.Bind("Levitation", "FloatAnim", "Floating", "Animation when levitating still (floating, looking around). If not in the bundle, the flight one is used. Mixamo: «Floating».");
            AnimBajar = Config.Bind("Levitation", "DescendAnim", "Falling_To_Landing", "Animation when going down (Ctrl). Mixamo: «Falling Idle».");
            AnimCaida = Config.Bind("Levitation", "FallAnim", "Falling_To_Landing", "Animation when landing (K) from high up, while falling.");
            AnimPilar = Config.Bind("Levitation", "PillarAnim", "Stand_To_Freehang", "Animation while rising on the Earth Pillar (arms up). Others: Jumping_1, Flying.");
            AnimSubir = Config.Bind("Levitation", "AscendAnim", "Stand_To_Freehang", "Animation when rising (Space) without moving: arms up. Others: Jumping_1, Flying.");
            // The Shift multiplier is bound without the admin attribute, while the base
            // mana-per-second cost a few lines below is admin-only, so each player sets this
            // factor locally.
            LevitarCostoCorrer = Config.Bind("Balance", "LevitateBoostCost", 2f, "Accelerated levitation (Shift) multiplies mana cost by this.");
            AnimVuelo = Config.Bind("Levitation", "Flight", "Flying", "Looping animation while levitating.");
            AnimAterrizaje = Config.Bind("Levitation", "Landing", "Landing", "Landing animation: Landing, Hard_Landing, Falling_To_Landing.");
            LevitarCosto = Config.Bind("Balance", "LevitateManaPerSecond", 3f, new ConfigDescription("Mana per second while levitating (before discounts).", null, admin));
            // Size entries in Interface are factors of the original size: the default 0.55 makes
            // the Stone Bullet just over half size.
            BalaPiedraTamano = Config.Bind("Interface", "StoneBulletSize", 0.55f, "Size of the Stone Bullet, when charging and when cast (1 = original).");
            EspirituWispJuego = Config.Bind("Interface", "GuideSpiritVanillaWisp", true, "Guide Spirit with Valheim's wisp ball (Wisplight). false = the custom Io-style model.");
            EspirituTamano = Config.Bind("Interface", "GuideSpiritSize", 0.45f, "Guide Spirit size (1 = base size; the spirit is deliberately discreet).");
            EspirituOpacidad = Config.Bind("Interface", "GuideSpiritOpacity", 0.45f, "Guide Spirit opacity (1 = opaque; lower = more transparent).");
            DanaConstrucciones = Config.Bind("Destruction", "MagicDamagesBuildings", true, "Earthquake, Hurricane, Tornado and Fire Whirl also damage buildings (not inside other players' ward stones).");
            // Projectile damage to structures is split by owner: world structures, other players'
            // builds and the caster's own builds each have a separate admin-only fraction.
            ProyectilesObrasMundo = Config.Bind("Destruction", "ProjectilesHitWorldStructures", 1f, new ConfigDescription("Part of magic projectile damage that reaches world structures (goblin villages, draugr houses, camps…): 0 = none, 1 = all. When broken they drop minimal loot (one of each).", null, admin));
            ProyectilesObrasOtros = Config.Bind("Destruction", "ProjectilesHitOtherPlayersBuildings", 0.2f, new ConfigDescription("Part of magic projectile damage that reaches what ANOTHER player built (ward stones still protect).", null, admin));
            ProyectilesObrasPropias = Config.Bind("Destruction", "ProjectilesHitOwnBuildings", 0f, new ConfigDescription("Part of magic projectile damage that reaches what YOU built (0 = a miss never breaks your house).", null, admin));
            VozMurmullo = Config.Bind("Interface", "ChantMurmur", MurmulloMagia.Voz.Auto, "Murmur while chanting or channeling (other players' too): Auto = male or female voice by the character's body; Hombre / Mujer = always that one; Apagado = no murmur.");
            // AcceptableValueRange makes BepInEx clamp values into 0–1 whenever the value is set,
            // including when it is read from the file.
            VolumenMurmullo = Config.Bind("Interface", "MurmurVolume", 0.35f, new ConfigDescription("Chanting murmur volume (0–1).", new AcceptableValueRange<float>(0f, 1f)));
            EfectosPropios = Config.Bind("Interface", "CustomEffects", true, "Custom healing (crosses and sparkles) and electrocution effects.");
            InclinacionMax = Config.Bind("Interface", "AimTilt", 40f, new ConfigDescription("Max degrees the torso leans toward the aim when casting (more makes the cape clip into the body).", new AcceptableValueRange<float>(0f, 60f)));
            // The Cape options carry numbered descriptions from 1 to 7; NoCollisions and Still are
            // unnumbered and both default to true.
            CapaAnimFisica = Config.Bind("Cape", "PhysicsAnimation", false, "1) While casting, the animator runs at physics rate (AnimatePhysics), like the cloth.");
            CapaInclinacionFija = Config.Bind("Cape", "FixedTilt", false, "2) The lean is computed at physics rate and the same value is reapplied every frame.");
            CapaFirme = Config.Bind("Cape", "Stiffness", 0f, new ConfigDescription("3) While casting, the cloth becomes firmer and damped (0 = normal, 1 = very firm).", new AcceptableValueRange<float>(0f, 1f)));
            CapaSinChoques = Config.Bind("Cape", "NoCollisions", true, "While casting, the cape does not collide with the leaning body.");
            CapaQuieta = Config.Bind("Cape", "Still", true, "While casting, the cape stops waving and stays against the body like an armor piece (no jitter). It moves again when done.");
            CapaReparto = Config.Bind("Cape", "SpineDistribution", 0.75f, new ConfigDescription("4) Part of the lean on the spine (the rest on the chest). 0 = all on the chest, 1 = all on the spine.", new AcceptableValueRange<float>(0f, 1f)));
            CapaInercia = Config.Bind("Cape", "Inertia", 1f, new ConfigDescription("5) While casting, how much the cloth reacts to body movement (1 = normal, 0 = none).", new AcceptableValueRange<float>(0f, 1f)));
            // The int range clamps the cloth solver rate to 0–600, so a value of 1000 written in
            // the file loads as 600.
            CapaFrecuencia = Config.Bind("Cape", "Frequency", 0, new ConfigDescription("6) While casting, cloth solver steps per second (0 = game default; more = smoother and costlier, e.g. 240).", new AcceptableValueRange<int>(0, 600)));
            CapaLimpiar = Config.Bind("Cape", "CleanMotion", false, "7) While casting, every frame the cloth forgets body motion (ClearTransformMotion).");
            // The range allows only 0 or 1, so any larger saved number is clamped to 1.
            ZumbidoTipo = Config.Bind("Sound", "ChargeHum", 1, new ConfigDescription("Sound when charging the Stone Bullet: 0 = none, 1 = spinning air (whoo-whoo).", new AcceptableValueRange<int>(0, 1)));
            EstelasProyectiles = Config.Bind("Visual", "ProjectileTrails", true, "Projectile trails: air streaks on stone and ice, fire trail with embers on fire (longer when charged).");
            DepurarProyectiles = Config.Bind("Debug", "Projectiles", false, "Log every spell projectile: where it spawns, who cast it and what it hits.");
            FogonazoFuego = Config.Bind("Visual", "FireCastFlash", false, "Embers and flash in the hand when casting fire (it looked like an explosion at your spot).");
            // FireHeight is clamped to 0–2 m and ProjectileLifetime on the next line to 2–30 s, so
            // a saved lifetime of 60 loads as 30.
            AlturaFuego = Config.Bind("Combat", "FireHeight", 0.6f, new ConfigDescription("Meters above the hand where the Fireball and fire projectiles spawn (and their orb while charging).", new AcceptableValueRange<float>(0f, 2f)));
            TiempoProyectiles = Config.Bind("Combat", "ProjectileLifetime", 12f, new ConfigDescription("Seconds a spell projectile flies without hitting before vanishing (fast ones reach very far).", new AcceptableValueRange<float>(2f, 30f)));
            ZumbidoFuego = Config.Bind("Sound", "FireHum", 5, new ConfigDescription("Sound when charging the Fireball: 0 = none, 1 = roar, 2 = crackle, 3 = blowtorch, 4 = magic hum, 5 = game campfire.", new AcceptableValueRange<int>(0, 5)));
            ZumbidoVolumen = Config.Bind("Sound", "HumVolume", 1f, new ConfigDescription("Charge sound volume (1 = normal).", new AcceptableValueRange<float>(0f, 2f)));
            // The four shot-sound entries share one 0–15 numbering and the same range, so an index
            // means the same sound in each. Their defaults differ: fire 15, ice 3, stone 9, others
            // 1.
            SonidoFuego = Config.Bind("Sound", "FireShot", 15, new ConfigDescription("Sound when firing Fireball and fire projectiles: 0 = none, 1 = fire staff, 2 = «whoosh», 3 = ice staff, 4 = lightning staff, 5 = flare, 6 = ice (chimes), 7 = deep thump, 8 = spark, 9 = deep whoosh, 10 = short whoosh, 11 = double whoosh, 12 = pure whistle, 13 = thrown spear (game), 14 = troll rock (game), 15 = receding fire (game campfire attached to the projectile). The staff sound always plays separately.", new AcceptableValueRange<int>(0, 15)));
            SonidoHielo = Config.Bind("Sound", "IceShot", 3, new ConfigDescription("Sound when firing ice shards and ice projectiles: 0 = none, 1 = fire staff, 2 = «whoosh», 3 = ice staff, 4 = lightning staff, 5 = flare, 6 = ice (chimes), 7 = deep thump, 8 = spark, 9 = deep whoosh, 10 = short whoosh, 11 = double whoosh, 12 = pure whistle, 13 = thrown spear (game), 14 = troll rock (game), 15 = receding fire (game campfire attached to the projectile). The staff sound always plays separately.", new AcceptableValueRange<int>(0, 15)));
            SonidoPiedra = Config.Bind("Sound", "StoneShot", 9, new ConfigDescription("Sound when firing the Stone Bullet: 0 = none, 1 = fire staff, 2 = «whoosh», 3 = ice staff, 4 = lightning staff, 5 = flare, 6 = ice (chimes), 7 = deep thump, 8 = spark, 9 = deep whoosh, 10 = short whoosh, 11 = double whoosh, 12 = pure whistle, 13 = thrown spear (game), 14 = troll rock (game), 15 = receding fire (game campfire attached to the projectile). The staff sound always plays separately.", new AcceptableValueRange<int>(0, 15)));
            VolumenDisparoPiedra = Config.Bind("Sound", "StoneShotVolume", 0.6f, new ConfigDescription("Stone Bullet shot volume (1 = like the others).", new AcceptableValueRange<float>(0f, 2f)));
            SonidoOtros = Config.Bind("Sound", "OtherShots", 1, new ConfigDescription("Sound when firing other projectiles: 0 = none, 1 = fire staff, 2 = «whoosh», 3 = ice staff, 4 = lightning staff, 5 = flare, 6 = ice (chimes), 7 = deep thump, 8 = spark, 9 = deep whoosh, 10 = short whoosh, 11 = double whoosh, 12 = pure whistle, 13 = thrown spear (game), 14 = troll rock (game), 15 = receding fire (game campfire attached to the projectile). The staff sound always plays separately.", new AcceptableValueRange<int>(0, 15)));
            // Runs after Bind has loaded the saved values, so a stored 1 becomes 5 on every start;
            // the next line does the same for the fire shot, turning 1 into 15. Assigning Value
            // goes through the entry's setter, so the range still applies and the new number is
            // what the rest of the session reads.
            if (ZumbidoFuego.Value == 1) ZumbidoFuego.Value = 5;
            if (SonidoFuego.Value == 1) SonidoFuego.Value = 15;
            // The emote name is free text with no check at bind time; the cut-off time on the next
            // line is clamped to 0.2–5 seconds.
            GestoClimaNombre = Config.Bind("Animation", "WeatherGesture", "toast", "Game emote when finishing a weather spell (Deluge, Blizzard…): toast, cheer, challenge, point… Empty = none.");
            GestoClimaSegundos = Config.Bind("Animation", "WeatherGestureSeconds", 1.1f, new ConfigDescription("The emote is cut after X seconds (with toast: only the raised hand, no drinking).", new AcceptableValueRange<float>(0.2f, 5f)));
            FuegoContraEsqueletos = Config.Bind("Balance", "FireVsSkeletons", 0.4f, new ConfigDescription("Fire damage taken by skeletons and charred (0.4 = −60 %).", null, admin));
            LuzPunta = Config.Bind("Effects", "StaffTipLight", 1f, new ConfigDescription("Glow at the gem of staves and wands (element color; tip fallback for unknown models): 0 = off, 1 = normal, 2 = double.", new AcceptableValueRange<float>(0f, 2f)));
            BastonesVanilla = Config.Bind("Casting", "VanillaStavesAsFocus", false, "Vanilla staves as MT focus. false (default) = Valheim staves work exactly as vanilla and are not touched by the mod (only MT wands and staves cast MT spells). true = they also act as MT focus.");
            BastonesGrimorio = Config.Bind("Casting", "StavesCastGrimoire", true, "With a Valheim staff (if VanillaStavesAsFocus is true), left click casts the grimoire spell (false = the staff's original attack).");
            // OriginHeight and OriginForward have no range, so any float in the file is used
            // exactly as written.
            OrigenAltura = Config.Bind("Casting", "OriginHeight", 1.5f, "Height (m) from the feet where magic comes out: 1.5 ≈ shoulders.");
            OrigenAdelante = Config.Bind("Casting", "OriginForward", 0.9f, "Distance (m) in front of the chest where magic comes out.");
            // The Earth entries mix a health value with floor counts; the floor counts are plain
            // ints with no range attribute.
            MuroVida = Config.Bind("Earth", "WallHealth", 600f, "Earth Wall health (× spell power). Hits, arrows and spells break it.");
            MuroPisosMax = Config.Bind("Earth", "WallFloorsMax", 3, "Max floors of charged walls (no longer used: Wall and Fortress have fixed floors).");
            // KeepStones reads this entry: it returns true only once the entry is bound and set to
            // false, and false while the field is still null.
            RocaEfectoTierra = Config.Bind("Earth", "PillarEarthEffect", true, "When mining the Earth Pillar and Spears: true = dirt dust and sound; false = the game's rock effects. Requires restart.");
            MuroPisos = Config.Bind("Earth", "WallFloorsBase", 2, "Floors of the three C-shaped walls of the Stone Wall (2 m each); +1 from Earth King rank. No charge or chant.");
            // The Channeling entries carry no admin attribute, so charge speed, mana cost and
            // power exponent come from each player's own file.
            CargaMana = Config.Bind("Channeling", "ManaPerCharge", 6f, "Extra mana per ×1 of charge, in multiples of the spell cost (6 = charging to ×3 costs 12 times more).");
            CargaExponente = Config.Bind("Channeling", "PowerExponent", 1.25f, "Power = charge^this. With 1.25: ×2 → ×2.4, ×3 → ×3.9, ×5 (God) → ×7.5.");
            // Bound per-player without the admin attribute, unlike admin-only balance values such
            // as FireVsSkeletons.
            MagiaDanoMult = Config.Bind("Channeling", "DamageMultiplier", 1f, "Multiplies all magic damage (1 = a bit stronger than arrows of the same stage).");
            // HoldCost and HoldMax together limit a held maximum charge. With the defaults, a
            // charge held for the full 6 s at 0.25× the spell cost per second drains 1.5× the
            // spell cost in total.
            CargaMantenerCosto = Config.Bind("Channeling", "HoldCost", 0.25f, "At max charge, mana per second in multiples of the spell cost. Without mana, the spell fires by itself.");
            CargaMantenerMax = Config.Bind("Channeling", "HoldMax", 6f, "Seconds you can hold max charge before the spell fires by itself.");
            CargaVelocidadMovimiento = Config.Bind("Channeling", "MoveSpeed", 0.65f, "Movement speed while channeling (no running).");
            CargaVistaAltura = Config.Bind("Channeling", "ViewHeight", 1.85f, "Height (m) at which the stone or orb you channel is shown (and where the projectile comes from).");
            // Either earlier height, 2.1 or 1.6, is moved to 1.85; any other saved height is left
            // as the player set it.
            if (Mathf.Approximately(CargaVistaAltura.Value, 2.1f) || Mathf.Approximately(CargaVistaAltura.Value, 1.6f)) CargaVistaAltura.Value = 1.85f; // migration on change: old values
            CargaVistaLado = Config.Bind("Channeling", "ViewSide", 0.7f, "Meters to the right (staff side) where what you channel is shown, so the character does not cover it.");
            CargaVistaDistancia = Config.Bind("Channeling", "ViewDistance", 1.8f, "Distance (m) in front of you where what you channel is shown.");
            CargaVelocidad = Config.Bind("Channeling", "Speed", 0.4f, "How much charge rises per second while holding click (0.4: ×3 in 5 s, ×5 in 10 s).");
            ResistenciaEstadoMax = Config.Bind("Channeling", "StatusResistMax", 0.6f, "Max reduction a player gets against paralysis and seals from tōki (4 %/level) and magic (5 %/rank).");
            FortalezaPisos = Config.Bind("Earth", "FortressFloors", 2, "Floors of the Stone Fortress (2 m each); +1 at Earth God rank. No charge or chant.");
            // A KeyCode entry that BepInEx saves by key name, so the file shows U by default.
            ExpulsionTecla = Config.Bind("Mk-I Armor", "EjectKey", KeyCode.U, "With the Mk-I or Mk-II on: turn automatic ejection on/off (off by default). If the armor breaks, it launches you into the air with Wind Impulse (no fall damage). None = no key.");
            Mk1CascoEscala = Config.Bind("Mk-I Armor", "HelmetExtraScale", 1f, "Extra size of the Mk-I helmet (1 = as the model; the model already has the smaller helmet). Change in game with mt_mk1_helmet.");
            RopaTalla = Config.Bind("Clothing", "Size", 1f, "Traveler clothes size relative to your body (1 = your size). Change in game with mt_clothes.");
            RopaSeparacion = Config.Bind("Clothing", "Offset", 0f, "Centimeters the clothes are pushed out from the body (so skin does not clip through).");
            // The Mk-I entries bound here cover its key, helmet scale, skeleton mode, base-pose
            // alignment, size, arm angle and material. All of them are per-player, since none uses
            // the admin attribute.
            Mk1EsqueletoPropio = Config.Bind("Mk-I Armor", "CustomSkeleton", true, "The Mk-I uses its own skeleton (its proportions) and copies only the player's rotations. false = it sticks to the player's bones (squashes).");
            Mk1PoseBase = Config.Bind("Mk-I Armor", "AlignWithBasePose", true, "The Mk-I (in T-pose) aligns with the player's base pose: it can be equipped while moving. false = aligns with the current pose (equip standing still).");
            Mk1Volumen = Config.Bind("Mk-I Armor", "Volume", 1f, "Mk-I size relative to your height (1 = your height; more = bigger than you).");
            Mk1BrazosGrados = Config.Bind("Mk-I Armor", "ArmsDegrees", 0f, "Degrees the arm plates rotate toward the body (+) or outward (−). Console: mt_mk1_arms <degrees>.");
            Mk1Metal = Config.Bind("Mk-I Armor", "Metallic", 0.25f, "How metallic it shines (0 = none, 1 = polished steel).");
            Mk1Brillo = Config.Bind("Mk-I Armor", "Glossiness", 0.35f, "Surface smoothness/gloss (0 = matte, 1 = polished).");
            Mk1Tinte = Config.Bind("Mk-I Armor", "Tint", new Color(0.95f, 0.85f, 0.7f, 1f), "Color that multiplies the texture (earth tone).");
            AprenderVarita = Config.Bind("Learning", "OnCraftWand", true, "No effect since Magia 1.10: the wand awakens magic and the first spell comes from a runestone.");
            LaplaceCaminoActivo = Config.Bind("Mage Path", "Enabled", true, "Discover the Laplace Factor by following the mage's path (meditate at night next to a runestone).");
            // With the defaults, the numeric Mage Path gates are reserve 30, 6 known spells and 5
            // runestones read, plus MagicRank 6 bound a few lines below.
            LaplaceCaminoReserva = Config.Bind("Mage Path", "Reserve", 30f, "Reserve level needed to open the mage's path.");
            LaplaceCaminoHechizos = Config.Bind("Mage Path", "Spells", 6, "Known spells needed to open the mage's path.");
            LaplaceCaminoRunas = Config.Bind("Mage Path", "RuneStones", 5, "Runestones read needed to open the mage's path.");
            GranReservaRango = Config.Bind("Mage Path", "GreatReserveRank", 3, "Magic rank (best school) that earns the Great reserve (mana ×1.5) for those born without talent: 3 = Saint. 0 = off.");
            GranReservaReserva = Config.Bind("Mage Path", "GreatReserveAmount", 50f, "Reserve level also needed to earn the Great reserve.");
            LaplaceCaminoRango = Config.Bind("Mage Path", "MagicRank", 6, "Magic rank (best school) needed to open the mage's path: 6 = God (default), 0 = no rank needed.");
            // These count casts but are floats. Reading "added to the first" with the defaults,
            // the first reveal comes at 25 useful casts and the next at 25 + 40 = 65.
            PracticaPrimera = Config.Bind("Learning", "FirstPractice", 25f, "Useful casts of a school for practice to reveal the first new spell.");
            PracticaCada = Config.Bind("Learning", "PracticeEvery", 40f, "Useful casts for each next reveal (added to the first).");
            PergaminoProbMult = Config.Bind("Learning", "ScrollChance", 0.5f, "Multiplies the chance of magic scrolls dropping (0.5 = half; runestones are the main source).");
            // In the default list, the thresholds after the leading 0 are 80, 250, 800, 1800, 4000
            // and 9000, one for each rank from Intermediate to God.
            LanzamientosPorRango = Config.Bind("Ranks", "CastsPerRank", "0,80,250,800,1800,4000,9000", "Useful casts (damaging an enemy, healing someone hurt, blocking a hit; utility counts half) of the previous rank for Intermediate, Advanced, Saint, King, Emperor and God.");
            // Spaces are stripped before comparing, so the old default is recognised even when
            // written as "0, 40, 100, …". Only that exact list is replaced; any other custom list
            // is kept.
            if (LanzamientosPorRango.Value.Replace(" ", "") == "0,40,100,200,350,500,800") LanzamientosPorRango.Value = "0,80,250,800,1800,4000,9000"; // migration: old default
            // The default splits on ';' into seven slots, Beginner to God. Beginner, Intermediate
            // and Advanced are empty; Saint takes defeated_gdking or defeated_bonemass through the
            // '|'; King takes defeated_dragon; Emperor and God are empty.
            JefesPorRango = Config.Bind("Ranks", "BossesPerRank", ";;;defeated_gdking|defeated_bonemass;defeated_dragon;;", "Boss required for each rank (Beginner;Intermediate;Advanced;Saint;King;Emperor;God). «a|b» = either. Empty = none. Intermediate also needs 25 enemies defeated with that school (only Fire, Water, Wind and Earth). Moder (defeated_dragon) removes the limiter.");
            AprenderRango = Config.Bind("Learning", "OnRankUp", true, "When you rank up in a school you learn only one spell of that school that your rank allows.");
            PrecioPergamino = Config.Bind("Learning", "ScrollPrice", 150, "Coins a magic Scroll costs at the trader Haldor (0 = not sold).");
            // Holds a game prefab name such as StaffGreenRoots. Game prefabs only become available
            // with Jotunn's OnVanillaPrefabsAvailable event, which is where Varita.Register is
            // hooked further down.
            VaritaModelo = Config.Bind("Wand", "Model", "StaffGreenRoots", "Game model for the wand (e.g. StaffGreenRoots, StaffFireball, Club).");
            VaritaModeloPropio = Config.Bind("Wand", "CustomModel", true, "Use the model made in Blender (Models/varita_aprendiz.obj).");
            VaritaRotacion = Config.Bind("Wand", "HandRotation", new Vector3(0f, 0f, 0f), "Rotation of the custom model in hand (degrees X, Y, Z), in case it looks crooked.");
            VaritaPosicion = Config.Bind("Wand", "HandPosition", new Vector3(0f, 0f, 0f), "Offset of the custom model in hand (meters).");
            VaritaEscala = Config.Bind("Wand", "Scale", 0.6f, "Wand model size.");
            VaritaEnCintura = Config.Bind("Wand", "OnBelt", true, "When sheathed (hide weapons), the wand hangs from the waist instead of the back.");
            // Uses the hip's axes: the default X of −0.2 hangs the wand 20 cm to the left, 5 cm up
            // and 5 cm forward.
            VaritaCinturaPosicion = Config.Bind("Wand", "BeltPosition", new Vector3(-0.2f, 0.05f, 0.05f), "Position at the waist from the hip (meters: X right, Y up, Z forward). Negative X = left side.");
            VaritaCinturaRotacion = Config.Bind("Wand", "BeltRotation", new Vector3(165f, 0f, 0f), "Wand rotation at the waist (degrees X, Y, Z). X≈180 = tip down.");

            // The HUD settings are per-player; none is bound with the admin attribute.
            ShowHud = Config.Bind("Interface", "ShowGrimoire", true, "Show the selected spell on screen.");
            // Scale is clamped to 0.75–1.5 and the X and Y fractions to 0–1, so a saved position
            // can only hold a fraction between 0 and 1 on each axis.
            HudScale = Config.Bind("Interface", "GrimoireScale", 1f, new ConfigDescription("Scale of the magic HUD only.", new AcceptableValueRange<float>(0.75f, 1.5f)));
            HudX = Config.Bind("Interface", "GrimoireX", 1f, new ConfigDescription("Horizontal position: 0 left, 1 right. Kept inside the screen.", new AcceptableValueRange<float>(0f, 1f)));
            HudY = Config.Bind("Interface", "GrimoireY", 0.72f, new ConfigDescription("Vertical position: 0 top, 1 bottom.", new AcceptableValueRange<float>(0f, 1f)));
            HudHelp = Config.Bind("Interface", "ShowGrimoireHelp", true, "Show the controls under the spell.");
            HudFavorites = Config.Bind("Interface", "ShowFavorites", true, "(Unused since Magia 2.13: favorites were removed.)");
            FavoriteShortcuts = Config.Bind("Interface", "FavoriteShortcuts", true, "(Unused since Magia 2.13: the Alt + 1–9 favorites were removed.)");
            // Every Chanting entry is admin-only, so the server decides whether instant and
            // chantless casts are allowed and what they cost.
            InstantaneoAlRecitar = Config.Bind("Chanting", "InstantOnChant", true, new ConfigDescription("While chanting a channeled spell, an instant DEFENSIVE or SUPPORT spell (shield, heal, Flash, Back Step…) can be cast without breaking the chant. Offensive ones can't.", null, admin));
            CosteInstantaneoAlRecitar = Config.Bind("Chanting", "InstantOnChantCost", 1.5f, new ConfigDescription("Mana cost multiplier of that second spell (instant or held) cast while another is in progress (1.5 = +50 %).", null, admin));
            SinRecitarActivo = Config.Bind("Chanting", "Silent", true, new ConfigDescription("Chantless casting: channeled spells up to King rank can be cast without chanting when your school is 2 ranks higher (Saint spells at Emperor, King spells at God). Tap the key = chantless; hold it = full chant.", null, admin));
            CosteSinRecitar = Config.Bind("Chanting", "SilentCost", 1.3f, new ConfigDescription("Mana cost multiplier when casting without chanting (1.3 = +30 %).", null, admin));
            BonusRecitado = Config.Bind("Chanting", "ChantBonus", 1.25f, new ConfigDescription("Power multiplier of a channeled spell when the full chant is finished (1.25 = +25 %).", null, admin));
            // In seconds: with the default 0.3, a key released after 0.2 s counts as a tap and one
            // held for 0.5 s counts as a full chant.
            VentanaSinRecitar = Config.Bind("Chanting", "TapWindow", 0.3f, new ConfigDescription("Releasing the key within these seconds counts as a tap (chantless).", null, admin));
            // Bound last among the settings and without the admin attribute, so each player
            // chooses the bar mode.
            BarraModo = Config.Bind("Interface", "ArtsBar", ModoBarra.Automatico, "What a spell's skill key does. Automatico: defensive, support and utility spells cast INSTANTLY (shield, heal, Back Step…); offensive ones are SELECTED and cast with click (to aim and charge). SiempreAlInstante: all cast on press. SiempreConClic: the key only selects. Sustained ones (Lightning…) are always selected. Each power's cast mode can also be changed in the P window.");

            // Schools are registered before spells and effects. This call,
            // MagicEffects.RegisterAll, SpellBook.Build and Caster.RegisterInput are not wrapped
            // in try, so a failure in any of them ends Awake and skips every later hook.
            Escuelas.Register();
            // The bar/wheel kit and the HUD each have their own try, so a failure in one only logs
            // an error and Awake continues.
            try { Caster.RegistrarKit(); } catch (System.Exception e) { Logger.LogError("MT Magia: hechizos en la barra y la rueda: " + e); }
            try { Caster.RegistrarHud(); } catch (System.Exception e) { Logger.LogError("MT Magia: HUD: " + e); }
            try
            {
                // Four guide steps, ordered 20–23, whose Hecho predicates receive the player. The
                // wand step is done when magic is awake or the wand was crafted; the runestone
                // step uses Runas.AlgunaLeida as its predicate; paper and ink are done once
                // crafted. All four share one try, so an exception in any Registrar call skips the
                // steps after it.
                PRIRONOR.Core.Diario.GuiaInicio.Registrar(new PRIRONOR.Core.Diario.PasoGuia { Orden = 20, TituloKey = "guia_wand", TextoKey = "guia_wand_d", Receta = "MT_VaritaAprendiz", Hecho = p => Aprendizaje.MagiaDespierta(p) || PRIRONOR.Core.Diario.GuiaInicio.Fabricado(p, "MT_VaritaAprendiz") });
                PRIRONOR.Core.Diario.GuiaInicio.Registrar(new PRIRONOR.Core.Diario.PasoGuia { Orden = 21, TituloKey = "guia_runestone", TextoKey = "guia_runestone_d", Hecho = Runas.AlgunaLeida });
                PRIRONOR.Core.Diario.GuiaInicio.Registrar(new PRIRONOR.Core.Diario.PasoGuia { Orden = 22, TituloKey = "guia_paper", TextoKey = "guia_paper_d", Receta = "MT_PapelPergamino", Hecho = p => PRIRONOR.Core.Diario.GuiaInicio.Fabricado(p, "MT_PapelPergamino") });
                PRIRONOR.Core.Diario.GuiaInicio.Registrar(new PRIRONOR.Core.Diario.PasoGuia { Orden = 23, TituloKey = "guia_ink", TextoKey = "guia_ink_d", Receta = "MT_TintaMagica", Hecho = p => PRIRONOR.Core.Diario.GuiaInicio.Fabricado(p, "MT_TintaMagica") });
            }
            catch (System.Exception e) { Logger.LogError("MT Magia: guía: " + e); }
            // The diary registration has its own try, separate from the guide block above, so a
            // failure there does not undo the guide steps.
            try { DiarioMagia.Registrar(); } catch (System.Exception e) { Logger.LogError("MT Magia: diario: " + e); }
            MagicEffects.RegisterAll();
            // The spell count printed in the final log line is read from SpellBook.All after this
            // call.
            SpellBook.Build();
            Caster.RegisterInput();

            // These six registrations are deferred: Jotunn invokes them from
            // OnVanillaPrefabsAvailable once the game's prefabs exist, not during Awake.
            // Subscribers to a C# event run in the order they were added, so the wand registers
            // first and the magic rock last.
            PrefabManager.OnVanillaPrefabsAvailable += Varita.Register;
            PrefabManager.OnVanillaPrefabsAvailable += Bastones.Register;
            PrefabManager.OnVanillaPrefabsAvailable += MkReserva.Registrar;
            PrefabManager.OnVanillaPrefabsAvailable += Ropa.Register;
            PrefabManager.OnVanillaPrefabsAvailable += StoneBullet.Register;
            PrefabManager.OnVanillaPrefabsAvailable += RocaMagia.Register;

            // Components go on the plugin's own GameObject, so Unity drives their lifecycle
            // methods while that object exists. Caster is attached before the core hooks below
            // that refer to Caster's static members.
            gameObject.AddComponent<Caster>();
            gameObject.AddComponent<LuzPunta>();
            gameObject.AddComponent<InclinarLanzamiento>();
            // The next statement adds a player predicate to OcupadoAProposito. It is true when a
            // grimoire cast is active with a focus that casts it, when Caster.BloqueoAtaque is
            // set, when MkPuente.Canon(p) holds, or when the player has the MT_Paralisis status,
            // looked up by its stable hash.
            PRIRONOR.Core.AtaqueSeguro.Reiniciar += Caster.Reiniciar;
            // A spell in progress (or the paralysis status) blocks weapon attacks.
            PRIRONOR.Core.AtaqueSeguro.OcupadoAProposito.Add(p => (Caster.IsActiveCasting && Focus.CastsGrimoire(p)) || Caster.BloqueoAtaque || MkPuente.Canon(p) || p.GetSEMan().HaveStatusEffect("MT_Paralisis".GetStableHashCode()));
            // The remaining components attach to the same GameObject as those above and share its
            // lifetime.
            gameObject.AddComponent<SinBotinLejano>();
            gameObject.AddComponent<BeberRapido>();
            gameObject.AddComponent<MurmulloMagia>();
            gameObject.AddComponent<CaminoMago>();
            gameObject.AddComponent<SpellRunner>();
            gameObject.AddComponent<RecitarLetras>();
            gameObject.AddComponent<AuraHechizos>();

            // Console commands are registered with Jotunn's CommandManager. Each AliasCommand
            // entry is built from a name, a help line and the inner command object: mt_magic,
            // mt_spell, mt_school_rank, mt_learn and mt_grab.
            CommandManager.Instance.AddConsoleCommand(new GiveCommand());
            CommandManager.Instance.AddConsoleCommand(new JefesCommand());
            CommandManager.Instance.AddConsoleCommand(new CuerpoDumpCommand());
            CommandManager.Instance.AddConsoleCommand(new PruebaCommand());
            CommandManager.Instance.AddConsoleCommand(new PRIRONOR.Core.Commands.AliasCommand("mt_magic", "Show your magic schools, ranks and spells", new MagiaCommand()));
            CommandManager.Instance.AddConsoleCommand(new RopaAjusteCommand());
            CommandManager.Instance.AddConsoleCommand(new PRIRONOR.Core.Commands.AliasCommand("mt_spell", "mt_spell <name|all> <on|off> — show or hide spells in the grimoire. No arguments: list.", new HechizoCommand()));
            // The help text lists nine schools and a rank from 0 to 6, matching the seven rank
            // slots in CastsPerRank and BossesPerRank.
            CommandManager.Instance.AddConsoleCommand(new PRIRONOR.Core.Commands.AliasCommand("mt_school_rank", "[cheat] mt_school_rank <fire|water|wind|earth|gravity|healing|detox|barrier|summoning> <0-6>", new EscuelaRangoCommand()));
            CommandManager.Instance.AddConsoleCommand(new PRIRONOR.Core.Commands.AliasCommand("mt_learn", "[cheat] mt_learn <id|school|all|master|forget> — learn without scrolls. school: all of that school · master: everything + every school at God (to cast them) · forget: remove them", new AprenderCommand()));
            CommandManager.Instance.AddConsoleCommand(new PRIRONOR.Core.Commands.AliasCommand("mt_grab", "mt_grab [rotX rotY rotZ] [posX posY posZ] — adjust how you hold the wand or staff in your hand (saved per item). mt_grab scale 0.7: size. No numbers: show values. mt_grab reset: rotation and position to 0.", new AgarreCommand()));
            CommandManager.Instance.AddConsoleCommand(new LevitarAnimCommand());

            // Hands the core's PoderesNpc registry one new HechizosNpcMagia instance.
            PoderesNpc.Registrar(new HechizosNpcMagia());

            // Near the end of Awake, the core's Parches.Aplicar receives this plugin's Guid, its
            // assembly and the logger.
            PRIRONOR.Core.Parches.Aplicar(Guid, GetType().Assembly, Logger);
            RedVfxMagia.Registrar();
            // Reports Version and the number of entries in SpellBook.All; reaching this line means
            // no unguarded step above threw.
            Log.LogInfo($"MT Magia {Version} cargado: {SpellBook.All.Count} hechizos");
        }
    }
}
