/*
 * BepInEx entry point of the teleport plugin. Awake binds three settings, loads translations from
 * the plugin's folder, and attaches the teleport components to the plugin's game object. It also
 * registers the nearby-circle finder, applies the Harmony patches and adds the two console
 * commands. Circle pieces and the scroll are registered later, once vanilla prefabs exist, because
 * the scroll is cloned from Resin.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.Viaje;
using UnityEngine;

namespace PRIRONOR.Teletransporte
{
    /// <summary>
    /// Every client and the server must run the mod, with versions matching down to the minor
    /// number.
    /// </summary>
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [BepInPlugin(Guid, "PRIRONOR Teletransporte", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("mushokutensei.core", "2.99.67")]
    public class MTTeletransportePlugin : BaseUnityPlugin
    {
        public const string Guid = "mushokutensei.teletransporte";
        public const string Name = "PRIRONOR Teletransporte";
        public const string Version = "1.5.11";

        public static ConfigEntry<bool> CirculoConstruible;
        public static ConfigEntry<bool> CirculosEnElMundo;
        public static ConfigEntry<int> PrecioPergamino;

        private void Awake()
        {
            CirculoConstruible = Config.Bind("Circles", "Buildable", true,
                "Teleport circle in the hammer (testing). false = only the ancient circles of the world and guild camps. Restart to apply.");
            CirculosEnElMundo = Config.Bind("Circles", "AncientCirclesInWorld", true,
                "Place ancient teleport circles across the world (dry flat land only, never sea or water). Server decides.");
            PrecioPergamino = Config.Bind("Scroll", "TraderPrice", 60,
                new ConfigDescription("Gold price of the teleport scroll at Valheim traders (Haldor, Hildir...).",
                    new AcceptableValueRange<int>(1, 999)));
            PRIRONOR.Core.I18n.Tr.Load(typeof(MTTeletransportePlugin).Assembly, Path.GetDirectoryName(Info.Location));

            gameObject.AddComponent<VacioTeleport>();
            gameObject.AddComponent<VentanaDestinosCirculo>();
            // Added on every instance, but it acts only where ZNet reports a server.
            gameObject.AddComponent<ColocadorCirculos>();
            Circulos.RegistrarBuscador(CirculoTeletransporte.Cercano);
            PRIRONOR.Core.Parches.Aplicar(Guid, typeof(MTTeletransportePlugin).Assembly, Logger);
            PrefabManager.OnVanillaPrefabsAvailable += OnPrefabsAvailable;
            CommandManager.Instance.AddConsoleCommand(new CirculoTpCommand());
            CommandManager.Instance.AddConsoleCommand(new CirculosCommand());
            UnityEngine.Debug.Log($"[PRIRONOR.Teletransporte] {Name} v{Version} cargado.");
        }

        private void OnPrefabsAvailable()
        {
            // Unsubscribing first makes the registration run only once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnPrefabsAvailable;
            // The Buildable setting is read only here, which is why changing it needs a restart.
            RegistroCirculos.Registrar(CirculoConstruible.Value);
            PergaminoTeletransporte.Register();
        }
    }
}
