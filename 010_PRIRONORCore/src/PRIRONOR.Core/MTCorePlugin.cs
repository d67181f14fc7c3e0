/*
 * Entry point of the MT Core plugin. Awake wires every system in a fixed order: it migrates the
 * old config, loads translations, binds config and keys, then registers icons, status effects and
 * MonoBehaviour components on the plugin's GameObject. Windows and HUD parts are added only when
 * the game is not headless, while console commands and the game logic are added either way. It
 * ends with Harmony patches, client-only visual hooks and a compatibility report. Start then tells
 * Modulos that loading is over, and Update drives the NPC rest tick each frame.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Core.Barra;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Commands;
using PRIRONOR.Core.Compat;
using PRIRONOR.Core.Especialidades;
using PRIRONOR.Core.Mana;
using PRIRONOR.Core.Mapa;
using PRIRONOR.Core.Modelos;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Planos;
using PRIRONOR.Core.Rueda;
using PRIRONOR.Core.Touki;
using PRIRONOR.Core.Vfx;

namespace PRIRONOR.Core;

/// MT Core – Mushoku Tensei para Valheim.
[BepInPlugin(MTCorePlugin.Guid, "MT Core", MTCorePlugin.Version)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInDependency("zenox.betterui", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("MK_BetterUI", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("neobotics.valheim_mod.hudcompass", BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
[SynchronizationMode(AdminOnlyStrictness.Always)]
public class MTCorePlugin : BaseUnityPlugin
{
    /// <summary>
    /// Also passed to Parches.Aplicar as the patch id, so the attribute and the patches share one
    /// identifier.
    /// </summary>
    public const string Guid = "mushokutensei.core";
    /// <summary>
    /// Shown in the load message and in the Modulos.Informar line. With VersionStrictness.Minor,
    /// Jotunn requires connected peers to agree up to the minor part of this string.
    /// </summary>
    public const string Version = "2.99.102";

    /// <summary>
    /// Stays null until Awake assigns it, which is why other classes reach it through Log?.
    /// </summary>
    public static ManualLogSource Log;

    /// Un sistema que falla no se lleva al resto: cada paso se aísla aquí.
    private static void Paso(string que, Action accion)
    {
        // The exception is logged and swallowed, so Awake goes on to the next step. A throw from a
        // line not wrapped in Paso still ends Awake at that point.
        try { accion(); }
        catch (Exception e) { Log.LogError("MT Core: falló «" + que + "» al cargar (el resto sigue): " + e); }
    }

    void Awake()
    {
        // Los valores que quedaron en la config antigua se aplican a la nueva.
        ConfigMigracion.Migrar(Config, ConfigNombres.Tabla);

        // Idioma de la interfaz: lo primero, para que todo lo de debajo ya hable
        // con el texto adecuado al crearse.
        I18n.Tr.Load(typeof(MTCorePlugin).Assembly, Path.GetDirectoryName(this.Info.Location));

        // Assigned only after config migration and the translation load, so those two steps run
        // while Log is still null.
        Log = Logger;
        CoreConfig.Bind(Config);
        MTKeys.Bind(Config);

        // El HUD-proveedor de MT Core.
        Interfaz.HudCoreProveedor.Registrar();

        // The plugin DLL's folder, which is the same path computed for I18n and MTBundle.Load.
        var dir = Path.GetDirectoryName(this.Info.Location);

        // Carpeta de iconos del Core.
        var icons = Path.Combine(dir, "Icons");
        // Set before MTSkills and the status effects register, since they take icons from this
        // same folder.
        PRIRONOR.Core.Diario.Arte.Dir = icons;

        MTSkills.Register(icons);
        // If the first icon cannot be loaded (LoadIcon gives null), the older touki_pasivo icon is
        // used instead.
        SE_ToukiPasivo.Register(MTSkills.LoadIcon(icons, "insignia_toki_despierto") ?? MTSkills.LoadIcon(icons, "touki_pasivo"));
        SE_Talento.Register(icons);
        SE_MenteEnCalma.Register(MTSkills.LoadIcon(icons, "mente_en_calma"));
        SE_Agotamiento.Register(MTSkills.LoadIcon(icons, "agotamiento"));

        // El grueso va en un try/catch aparte: si un sistema falla, que el resto
        // siga (nada de una clase que no carga y deja sin controles a todo).
        bool grafico = !GUIManager.IsHeadless();
        // The grafico flag gates only GUI pieces; logic components such as RugidoToki and
        // TercerOjo below are added on a headless server too.
        Paso("Alt sin bloqueo", AltSinBloqueo.Aplicar);
        Paso("tecla de meditar", Meditacion.RegisterInput);
        gameObject.AddComponent<RugidoToki>();
        gameObject.AddComponent<TercerOjo>();
        SE_Sobrecogido.Register(); // statuseffect del Sobrecogimiento
        gameObject.AddComponent<DesatascarAtaque>();

        // Bound on every instance, so the key entry exists in the config file even when the window
        // itself is never created.
        VentanaGrupo.Tecla = Config.Bind("0. Keys", "PartyManagement", KeyCode.N,
            "Open party management. None disables the key.");
        // On a headless server the party window and panel are skipped.
        if (grafico)
        {
            Paso("icono de listas vacías", EstadoListaVacia.Precargar);
            gameObject.AddComponent<VentanaGrupo>();
            gameObject.AddComponent<PanelGrupo>();
        }
        gameObject.AddComponent<TransicionViaje>();
        gameObject.AddComponent<Meditacion>();            // tecla de meditar
        gameObject.AddComponent<EspecialidadesController>(); // progreso y rangos de especialidades
        gameObject.AddComponent<NadoController>();
        gameObject.AddComponent<ProgresoFisico>();
        gameObject.AddComponent<DescansoNocturno>();
        gameObject.AddComponent<TeclasValheim>();        // teclas configurables
        if (grafico)
        {
            gameObject.AddComponent<ObjetivoMira>();
        }

        // Falls back to the agotamiento icon when trasnochado is missing.
        PRIRONOR.Core.Touki.SE_Trasnochado.Register(
            MTSkills.LoadIcon(icons, "trasnochado") ?? MTSkills.LoadIcon(icons, "agotamiento"));

        // Assets embebidos: efectos visuales empaquetados en un AssetBundle.
        MTBundle.Load(Path.GetDirectoryName(this.Info.Location));
        // Added after MTBundle.Load and only with graphics. The Toki components below are added
        // either way.
        if (grafico) gameObject.AddComponent<RendimientoController>();
        gameObject.AddComponent<ToukiAura>();
        gameObject.AddComponent<ToukiManos>();
        gameObject.AddComponent<ToukiPunos>();
        gameObject.AddComponent<ToukiCuerpo>();

        // Páginas del diario y, con gráficos, su ventana.
        Paso("diario", () =>
        {
            PRIRONOR.Core.Diario.PaginasCore.Registrar();
            PRIRONOR.Core.Diario.PaginaCamino.Registrar();
            PRIRONOR.Core.Diario.PaginaModulos.Registrar();
            PRIRONOR.Core.Diario.GuiaInicio.RegistrarPagina();
            // The pages are registered even without graphics. If one Registrar throws, the
            // following pages and the window in this lambda are skipped, because they share one
            // Paso.
            if (!grafico) return;
            gameObject.AddComponent<PRIRONOR.Core.Diario.PreguntaCamino>();
            gameObject.AddComponent<PRIRONOR.Core.Diario.DiarioVentana>();
            // Hands VentanasEsc a check for whether the diary is open together with the action to
            // run for it. The wheel, the packs window and the plans window are registered the same
            // way.
            VentanasEsc.Registrar(
                () => PRIRONOR.Core.Diario.DiarioVentana.Abierto,
                () => PRIRONOR.Core.Diario.DiarioVentana.Abrir(false));
        });

        // La interfaz de la rueda y la barra va DETRÁS del motor.
        if (grafico)
        {
            // The wheel and the skill bar are wrapped in separate Paso calls, so a failure in one
            // does not stop the other from loading.
            Paso("rueda de habilidades", () =>
            {
                gameObject.AddComponent<PRIRONOR.Core.Rueda.RuedaHabilidades>();
                VentanasEsc.Registrar(
                    () => PRIRONOR.Core.Rueda.RuedaHabilidades.Abierta,
                    PRIRONOR.Core.Rueda.RuedaHabilidades.Cerrar);
            });
            Paso("barra de artes", () =>
            {
                gameObject.AddComponent<PRIRONOR.Core.Barra.BarraArtesHud>();
                gameObject.AddComponent<PRIRONOR.Core.Barra.BarraArtesBotones>();
                gameObject.AddComponent<PRIRONOR.Core.Barra.VentanaPacks>();
                VentanasEsc.Registrar(
                    () => PRIRONOR.Core.Barra.VentanaPacks.Abierta,
                    PRIRONOR.Core.Barra.VentanaPacks.CerrarConEsc);
            });
            gameObject.AddComponent<MapaCompaneros>();   // quién va en el grupo sobre el mapa
            gameObject.AddComponent<MarcasLugares>();
            gameObject.AddComponent<EnemigosMapa>();
            gameObject.AddComponent<BloqueoClic>();
            gameObject.AddComponent<AyudaTeclas>();
        }

        // Commands are registered on servers and clients alike, because they sit outside every
        // grafico check.
        CommandManager.Instance.AddConsoleCommand(new PerfCommand());
        CommandManager.Instance.AddConsoleCommand(new DesatascarCommand());

        // Grupo de MT Core.
        CommandManager.Instance.AddConsoleCommand(new PRIRONOR.Core.Npc.GrupoCommand());
        CommandManager.Instance.AddConsoleCommand(new ModeloVerCommand());
        CommandManager.Instance.AddConsoleCommand(new PlanoGuardarCommand());
        CommandManager.Instance.AddConsoleCommand(new PlanoColocarCommand());
        CommandManager.Instance.AddConsoleCommand(new PlanosListaCommand());
        // Inventario de estructuras
        CommandManager.Instance.AddConsoleCommand(new InventarioPiezasCommand());
        // Started right after its command is added and before the world registry and its news and
        // treasure parts.
        InventarioPiezas.Iniciar();
        PRIRONOR.Core.Registro.RegistroMundo.Iniciar();
        PRIRONOR.Core.Registro.Noticias.Registrar();
        PRIRONOR.Core.Registro.TesoroGremio.Registrar();
        CommandManager.Instance.AddConsoleCommand(new PlanoVerCommand());
        if (grafico)
        {
            gameObject.AddComponent<VentanaPlanos>();
            VentanasEsc.Registrar(() => VentanaPlanos.Abierta, () => VentanaPlanos.Abrir(false));
        }
        CommandManager.Instance.AddConsoleCommand(new EscudoCommand());
        Paso("escudo del Gremio", EscudoRegistro.Iniciar);

        // Config editor in-game.
        CommandManager.Instance.AddConsoleCommand(new ConfigCommand());

        // Read-only state commands.
        CommandManager.Instance.AddConsoleCommand(new AliasCommand("mt_status", "Show mana, Body Level and Toki", new EstadoCommand()));
        // AliasCommand takes the console name, the help text and the command instance that does
        // the work.
        CommandManager.Instance.AddConsoleCommand(new AliasCommand("mt_specialties", "Show your specialties, ranks and the Guild", new EspecialidadesCommand()));

        // Mutating debug/cheat commands.
        CommandManager.Instance.AddConsoleCommand(new AliasCommand("mt_awaken", "[cheat] Awaken your Toki now", new DespertarCommand()));
        CommandManager.Instance.AddConsoleCommand(new AliasCommand("mt_sleep", "[cheat] Put your Toki back to sleep (to test the awakening again)", new DormirCommand()));
        CommandManager.Instance.AddConsoleCommand(new AliasCommand("mt_level", "[cheat] mt_level <reserve|control|mastery|meditation> <0-100>", new NivelCommand()));
        CommandManager.Instance.AddConsoleCommand(new AliasCommand("mt_boss", "[cheat] mt_boss <key> — register a defeated boss (e.g. defeated_eikthyr)", new JefeCommand()));
        CommandManager.Instance.AddConsoleCommand(new AliasCommand("mt_milestone", "[cheat] mt_milestone <reflex|natural|mastery> — complete a milestone achievement (still needs the Toki level)", new HitoCommand()));
        CommandManager.Instance.AddConsoleCommand(new AliasCommand("mt_talent", "[cheat] mt_talent <normal|greatreserve|laplace> — change your birth talent", new TalentoCommand()));
        CommandManager.Instance.AddConsoleCommand(new ManaCommand());
        CommandManager.Instance.AddConsoleCommand(new HabilidadesCommand());
        // HabilidadesCommand is added twice, once under its own name and once under the
        // mt_abilities alias, each time as a separate instance.
        CommandManager.Instance.AddConsoleCommand(new AliasCommand("mt_abilities", "mt_abilities [text] — list every ability of the installed MT mods (* = known)", new HabilidadesCommand()));
        CommandManager.Instance.AddConsoleCommand(new SleepTrainCommand());
        CommandManager.Instance.AddConsoleCommand(new JournalSizeCommand());
        CommandManager.Instance.AddConsoleCommand(new JournalFillCommand());
        CommandManager.Instance.AddConsoleCommand(new AliasCommand(
            "mt_dragon_god",
            "[cheat] mt_dragon_god <on|off> — force the Dragon God caps (1000 health, stamina and mana) for testing",
            new DiosDragonCommand()));

        // Applied after every registration, using Guid as the id and scanning this assembly for
        // patches.
        Parches.Aplicar(Guid, GetType().Assembly, Logger);
        // Los efectos visuales son solo para cliente.
        RedVfx.Visual(typeof(RugidoToki), nameof(RugidoToki.EstallarColor));
        // Each call names a type and one of its methods by string, and nameof keeps the name in
        // step with the method.
        RedVfx.Visual(typeof(OndaRadial), nameof(OndaRadial.Emitir));
        RedVfx.Visual(typeof(TercerOjo), nameof(TercerOjo.Pulso));
        RedVfx.Visual(typeof(LlegadaNpc), nameof(LlegadaNpc.Efecto));
        HambreNpc.Enganchar();
        ModCompat.Report();

        Log.LogInfo("MT Core " + Version + " cargado");
    }

    void Start()
    {
        Modulos.CargaTerminada();
        Modulos.Informar(Log);   // línea con lo instalado
    }

    void Update()
    {
        // Npc.Descanso.Tick is called once per frame, with no interval of its own.
        Npc.Descanso.Tick();
    }
}
