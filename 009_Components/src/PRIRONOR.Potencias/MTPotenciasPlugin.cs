/*
 * MT Potencias: Orsted, Aleksander Kalman y el monumento de las Siete Grandes Potencias.
 */

using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Potencias.Components;
using PRIRONOR.Potencias.Creatures;

namespace PRIRONOR.Potencias
{
    /// <summary>
    /// Jotunn's NetworkCompatibility attribute, with VersionStrictness.Minor, makes every client
    /// need this mod at a matching minor version, so Version takes part in the multiplayer
    /// handshake.
    /// </summary>
    [BepInPlugin(Guid, "MT Potencias", Version)]
    [BepInDependency("mushokutensei.core")]
    [BepInDependency("elriren.mushoku.dialogos")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class MTPotenciasPlugin : BaseUnityPlugin
    {
        public const string Guid = "elriren.mushoku.potencias";
        public const string Version = "1.0.0";

        /// <summary>Clave del mundo que despierta a Orsted.</summary>
        public static ConfigEntry<string> OrstedJefe;
        public static ConfigEntry<float> OrstedProbCamino;
        public static ConfigEntry<float> OrstedDamageMult;
        public static ConfigEntry<float> OrstedHealth;

        private void Awake()
        {
            // Translations are loaded from the folder that holds the plugin assembly, because
            // Info.Location is the DLL's path.
            PRIRONOR.Core.I18n.Tr.Load(typeof(MTPotenciasPlugin).Assembly, Path.GetDirectoryName(Info.Location));
            OrstedJefe = Config.Bind("Orsted", "WorldKey", "defeated_goblinking",
                "World key that lets Orsted appear (rumour first, then at night).");
            // AcceptableValueRange keeps the road chance a probability from 0 to 1, even when the
            // config file is hand-edited.
            OrstedProbCamino = Config.Bind("Orsted", "RoadChance", 0.02f,
                new ConfigDescription("Chance, every 5 s on Mountain/Plains/Mistlands, that Orsted appears on the road.",
                    new AcceptableValueRange<float>(0f, 1f)));
            OrstedDamageMult = Config.Bind("Orsted", "DamageMultiplier", 1f,
                new ConfigDescription("Multiplier of Orsted's techniques.", new AcceptableValueRange<float>(0.1f, 10f)));
            OrstedHealth = Config.Bind("Orsted", "Health", 6000f,
                new ConfigDescription("Orsted's health.", new AcceptableValueRange<float>(100f, 100000f)));

            // The server-side "potencia" operation has to exist from startup, so that claims sent
            // later through RegistroMundo.Pedir are recorded.
            Ranking.RankingPotencias.Registrar();
            PRIRONOR.Core.Parches.Aplicar(Guid, typeof(MTPotenciasPlugin).Assembly, Logger);
            // Orsted, Kalman and the monument are registered only after Jotunn reports the vanilla
            // prefabs as available.
            PrefabManager.OnVanillaPrefabsAvailable += OnPrefabsAvailable;
            OrstedVfx.Registrar();
            // These components sit on the plugin's own GameObject, so they live for as long as the
            // plugin does.
            gameObject.AddComponent<PRIRONOR.Potencias.Core.PotenciaPool>();
            gameObject.AddComponent<VentanaMonumento>();
            gameObject.AddComponent<EncuentrosOrsted>();
            gameObject.AddComponent<ColocadorMonolitos>();
            PRIRONOR.Dialogos.Rueda.ConversacionNpc.Registrar(PotenciaBrain.Conversacion, 40);
            UnityEngine.Debug.Log($"[PRIRONOR.Potencias] MT Potencias v{Version} cargado.");
        }

        private void OnPrefabsAvailable()
        {
            // Unsubscribing first keeps the three Register calls from running again if the event
            // is raised more than once.
            PrefabManager.OnVanillaPrefabsAvailable -= OnPrefabsAvailable;
            OrstedCreature.Register();
            AleksanderKalman.Register();
            MonumentoPotencias.Register();
        }
    }
}
