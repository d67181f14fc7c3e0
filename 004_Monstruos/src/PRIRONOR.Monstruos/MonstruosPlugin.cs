/*
 * Plugin entry point. On Awake it loads translations from the plugin's folder, moves the "Mini
 * Bosses" section out of the core mod's config when that mod is loaded with a live instance, and
 * binds this mod's settings. It then adds the NivelPoderPublicador component to the plugin's
 * GameObject and applies this assembly's patches under its GUID.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace PRIRONOR.Monstruos
{
    [BepInPlugin(Guid, "MT Monstruos", Version)]
    [Jotunn.Utils.NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("mushokutensei.core", "2.99.26")]
    public sealed class MTMonstruosPlugin : BaseUnityPlugin
    {
        public const string Guid = "mushokutensei.monstruos";
        public const string Version = "1.1.0";

        void Awake()
        {
            PRIRONOR.Core.I18n.Tr.Load(typeof(MTMonstruosPlugin).Assembly, Path.GetDirectoryName(Info.Location));
            // Trae la sección de este mod desde la configuración del núcleo, si está cargado.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("mushokutensei.core", out var core) && core.Instance != null)
                PRIRONOR.Core.ConfigMigracion.Mover(core.Instance.Config, Config, "Mini Bosses");
            // Runs after the migration step and before patching, so the static config entries are
            // assigned before any patch is applied.
            MonstruosConfig.Bind(Config);
            gameObject.AddComponent<NivelPoderPublicador>();
            PRIRONOR.Core.Parches.Aplicar(Guid, typeof(MTMonstruosPlugin).Assembly, Logger);
            Logger.LogInfo("MT Monstruos " + Version + " cargado");
        }
    }
}
