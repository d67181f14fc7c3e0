/*
 * Sets up the Mk-I armor add-on when BepInEx loads it. Awake first loads translations from the
 * plugin's folder and moves the "Mk-I Armor" section out of the magia plugin's config into this
 * plugin's own config, then binds the settings. It then hooks armor registration to Jotunn's
 * vanilla-prefab event and publishes armor and cannon state through MkPuente and Topes delegates.
 * Last, it adds the runtime components, registers the console commands and applies the Harmony
 * patches, so patched code runs only after the delegates and config fields exist.
 */
using System.IO;
using BepInEx;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using PRIRONOR.Magia;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace PRIRONOR.Mk
{
    /// <summary>
    /// The version strings in BepInDependency are minimum versions. Jotunn's NetworkCompatibility
    /// with Minor strictness makes server and clients refuse to play together unless both have this
    /// mod at the same major and minor version.
    /// </summary>
    [BepInPlugin(Guid, "MT Mk", Version)]
    [BepInDependency("mushokutensei.core", "2.99.87")]
    [BepInDependency("mushokutensei.magia", "3.19.7")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class MTMkPlugin : BaseUnityPlugin
    {
        public const string Guid = "mushokutensei.mk";
        public const string Version = "1.1.4";

        private void Awake()
        {
            // Info.Location is the plugin's DLL path, so dir is its folder; it is used both for
            // translations and by MkPuente.
            string dir = Path.GetDirectoryName(Info.Location);
            MkPuente.Dir = dir;
            Tr.Load(typeof(MTMkPlugin).Assembly, dir);

            // Only runs when the magia plugin is loaded and has an instance. It comes before
            // MkConfig.Enlazar, so anything moved into Config is already there when the entries
            // are bound.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("mushokutensei.magia",
                    out BepInEx.PluginInfo magiaInfo) && magiaInfo.Instance != null)
                ConfigMigracion.Mover(((BaseUnityPlugin)magiaInfo.Instance).Config, Config, MkConfig.Seccion);

            MkConfig.Enlazar(Config);

            // Registration waits for Jotunn's event because it needs the game's own prefabs, which
            // don't exist yet during Awake.
            PrefabManager.OnVanillaPrefabsAvailable += ArmaduraMk1.Register;
            // True for a player only while the armor is powered and that same player is wearing
            // it.
            Topes.Mk1Encendida = p => ArmaduraMk1.Powered && ArmaduraMk1.Worn(p);

            MkPuente.Puesta = ArmaduraMk1.Worn;
            MkPuente.Canon = ArmaduraMk1.HoldsCanon;
            MkPuente.Expulsion = ExpulsionMk.Activa;
            MkPuente.CanonCalor = Mk1Canon.Nivel;
            // A lambda rather than a method group, so each call reads the current overheated flag.
            MkPuente.CanonRecalentado = () => Mk1Canon.Recalentado;

            gameObject.AddComponent<ArmaduraMk1Ctrl>();
            gameObject.AddComponent<MkToukiRegen>();

            // AliasCommand gives the wrapped command this name and help text.
            CommandManager.Instance.AddConsoleCommand(new Core.Commands.AliasCommand("mt_mk1_reload", "Reload the Mk-I model and textures from Models/ without restarting the game", new Mk1RecargarCommand()));
            CommandManager.Instance.AddConsoleCommand(new Mk1ReiniciarCommand());
            CommandManager.Instance.AddConsoleCommand(new Mk1EscudoModeloCommand());
            CommandManager.Instance.AddConsoleCommand(new Mk1CascoCommand());
            CommandManager.Instance.AddConsoleCommand(new Core.Commands.AliasCommand("mt_mk1_shake",
                "mt_mk1_shake <step> [fall] — Mk-I camera shake (0 = none; default 0.8 and 0.6)",
                new Mk1TemblorCommand()));
            CommandManager.Instance.AddConsoleCommand(new Core.Commands.AliasCommand("mt_mk1_arms",
                "mt_mk1_arms <degrees> — close (+) or open (−) the Mk-I arms; 0 = as the model", new Mk1BrazosCommand()));
            CommandManager.Instance.AddConsoleCommand(new Core.Commands.AliasCommand("mt_mk1_cannon",
                "mt_mk1_cannon <size> [x y z] [rotX rotY rotZ] — Mk-I cannon on the forearm (x: out of the arm, y: to the elbow, z: forward; default 1 0.1 0.05 0 0 0 0)",
                new Mk1CanonCommand()));
            CommandManager.Instance.AddConsoleCommand(new Core.Commands.AliasCommand("mt_mk1_shield",
                "mt_mk1_shield <size> [offset] [flip 0|1] [rotX rotY rotZ] [height] — Mk-I shield in hand (default 1.2 -0.09 1 15 0 0 0)",
                new Mk1EscudoCommand()));
            CommandManager.Instance.AddConsoleCommand(new Core.Commands.AliasCommand("mt_mk1_camera",
                "mt_mk1_camera <factor> — camera height/distance with the Mk-I (1 = as without armor; default 1.45)",
                new Mk1CamaraCommand()));

            Parches.Aplicar(Guid, GetType().Assembly, Logger);
            Logger.LogInfo($"MT Mk {Version} cargado");
        }
    }
}
