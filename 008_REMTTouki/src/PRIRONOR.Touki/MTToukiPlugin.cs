using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Core.Touki;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Npc;
using PRIRONOR.Paso;

namespace PRIRONOR.Touki
{
    /// <summary>
    /// Keep this version in step with Version. Every player must run the mod with a matching minor
    /// version.
    /// </summary>
    [BepInPlugin("mushokutensei.touki", "MT Touki", "1.2.3")]
    // El Paso (MT Paso) vive dentro de este mod: sus dependencias son las de este.
    [BepInDependency("mushokutensei.core", "2.90.0")]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class MTToukiPlugin : BaseUnityPlugin
    {
        public const string Version = "1.2.3";

        private void Awake()
        {
            // Translations load first, before any of the registrations below can ask for texts.
            PRIRONOR.Core.I18n.Tr.Load(typeof(MTToukiPlugin).Assembly, System.IO.Path.GetDirectoryName(Info.Location));
            MantoController.RegisterInput();
            gameObject.AddComponent<MantoController>();
            // El grito agónico y su revisor.
            GritoAgonico.Registrar();
            gameObject.AddComponent<GritoRevisor>();
            // El Ojo del Titán como arte del tōki: la barra lo resuelve por su id.
            ArteTercerOjo.Registrar();
            // El Paso de Tōki viene dentro de este mod, con su puente hacia los NPC.
            MTPasoPlugin.Iniciar(this);
            PoderesNpc.Registrar(new PasoNpcTouki());
            // Harmony patches go in last, after the components and registrations above exist.
            Parches.Aplicar("mushokutensei.touki", GetType().Assembly, Logger);
            Logger.LogInfo("MT Touki " + Version + " cargado");
        }
    }
}
