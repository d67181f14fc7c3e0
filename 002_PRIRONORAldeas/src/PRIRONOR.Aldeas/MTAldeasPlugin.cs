/*
 * Plugin entry point. Awake loads translations from the plugin's folder, binds the client map
 * option and applies patches, then starts world villages and villager rumors. The villager
 * creature is registered only when Jotunn is loaded, and the registration waits until vanilla
 * prefabs are available.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using PRIRONOR.Aldeas.Creatures;
using PRIRONOR.Aldeas.Dialogos;
using PRIRONOR.Aldeas.Mundo;
using PRIRONOR.Core;

namespace PRIRONOR.Aldeas
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("mushokutensei.core", "2.99.36")]
    [BepInDependency("elriren.mushoku.dialogos",
        BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class MTAldeasPlugin : BaseUnityPlugin
    {
        public const string Guid = "elriren.mushoku.aldeas";
        public const string Name = "MT Aldeas";
        public const string Version = "1.2.2";

        public static ManualLogSource Log;

        // Config de cliente (cosmético).
        public static ConfigEntry<bool> MostrarEnMapa;

        private void Awake()
        {
            Log = Logger;
            PRIRONOR.Core.I18n.Tr.Load(typeof(MTAldeasPlugin).Assembly,
                Path.GetDirectoryName(Info.Location));
            // Bind before AldeasEnMundo.Init, which reads this value once to decide whether to add
            // the map spotter; changing it later does not add or remove the spotter.
            MostrarEnMapa = Config.Bind("Map", "ShowVillages", false,
                "Mark villages on the map when you get close. " +
                "Off: only teleport circles are marked.");

            Parches.Aplicar(Guid, typeof(MTAldeasPlugin).Assembly, Logger);
            // Jotunn is only a soft dependency, so its presence is checked before any Jotunn code
            // runs.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Jotunn.Main.ModGuid))
                RegistrarCriaturas();
            AldeasEnMundo.Init();   // planos embebidos + generador + avistador
            RumoresAldea.Init();    // opción "hablar" → rumor/chisme
            Log.LogInfo($"{Name} v{Version} cargado correctamente.");
        }

        /// <summary>
        /// NoInlining keeps the Jotunn reference inside this method, so Awake itself does not touch
        /// Jotunn types when Jotunn is not loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegistrarCriaturas()
        {
            // Register removes itself from this event on its first call, so the villager prefab is
            // built only once.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += AldeanoCreature.Register;
        }
    }
}
