/*
 * MT Diálogos: lo que dicen los NPCs (texto sobre la cabeza y charla).
 */

using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Core;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Rueda;
using PRIRONOR.Dialogos.Rueda;
using UnityEngine;
using BindingFlags = System.Reflection.BindingFlags;
using ConsoleCommand = Jotunn.Entities.ConsoleCommand;

namespace PRIRONOR.Dialogos
{
    /// <summary>
    /// Entry point of the dialogue plugin: the dependency attributes make BepInEx load the MT core
    /// plugin (at least 2.99.21) and Jotunn first, and Jotunn checks that client and server
    /// versions match down to the minor number.
    /// </summary>
    [BepInPlugin(Guid, "MT Diálogos", Version)]
    [BepInDependency("mushokutensei.core", "2.99.21")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public sealed class MTDialogosPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Besides naming the plugin, this Guid is handed to Parches.Aplicar at the end of Awake.
        /// </summary>
        public const string Guid = "elriren.mushoku.dialogos";
        public const string Version = "1.18.10";
        /// <summary>
        /// Assigned at the start of Awake; other classes read it as Log?, so a call made before
        /// then logs nothing instead of failing.
        /// </summary>
        internal static ManualLogSource Log;

        // Dialogos — los diálogos de los NPCs anuncian lo que les pasa
        internal static ConfigEntry<bool> Activo;
        internal static ConfigEntry<bool> EnChat;
        internal static ConfigEntry<bool> Grande;

        // Dialogos → LargeUrgent — el tamaño se elige por gravedad
        internal static ConfigEntry<bool> GrandeUrgente;

        // Dialogos → UrgentOnScreen — las urgentes también en la pantalla del líder
        internal static ConfigEntry<bool> UrgenteEnPantalla;
        internal static ConfigEntry<float> Charla;
        internal static ConfigEntry<float> Duracion;
        internal static ConfigEntry<float> Distancia;

        void Awake()
        {
            // The text catalog has to load before anything else, because PerfilesDialogo builds
            // its phrase dictionary from the catalog's English keys that start with "dialogo_".
            Log = Logger;
            // Lo primero: el catálogo de textos.
            PRIRONOR.Core.I18n.Tr.Load(typeof(MTDialogosPlugin).Assembly, Path.GetDirectoryName(Info.Location));

            Activo = Config.Bind("Dialogues", "Enabled", true, "Companions and neutral NPCs show lines of text above their heads according to what happens (healing, retreat, asking for help, jokes, greetings). Text only, no audio.");
            // AcceptableValueRange keeps Chattiness between 0 and 2, so code reading it never sees
            // a negative or larger value.
            Charla = Config.Bind("Dialogues", "Chattiness", 0.7f, new ConfigDescription(
                "How much they talk. 0 = only important lines (healing, retreat, help), 0.7 = default (calm, now and then), 1 = chatty, 2 = very chatty.",
                new AcceptableValueRange<float>(0f, 2f)));
            EnChat = Config.Bind("Dialogues", "ShowInChat", false, "Also copy the lines of nearby NPCs to the chat window.");
            Grande = Config.Bind("Dialogues", "LargeText", false, "Large text above the NPC's head. false = the same bubble Valheim's traders use (with the NPC's name on top).");
            // Works together with LargeText: this setting picks the size by urgency, while
            // LargeText sets the size for every line.
            GrandeUrgente = Config.Bind("Dialogues", "LargeUrgent", true, "Urgent lines (healing, retreat, asking for help, a boss…) use large text so they stand out in a fight; the rest use the normal bubble.");
            // The duration multiplier is limited to 0.5–3.
            Duracion = Config.Bind("Dialogues", "TextDuration", 1.2f, new ConfigDescription(
                "How long the text stays above the head, as a multiplier (1 = 3 to 7 seconds depending on length).",
                new AcceptableValueRange<float>(0.5f, 3f)));
            // The visibility distance is limited to 10–80 meters.
            Distancia = Config.Bind("Dialogues", "TextDistance", 25f, new ConfigDescription(
                "Up to how many meters away the text above the head can be seen.",
                new AcceptableValueRange<float>(10f, 80f)));
            UrgenteEnPantalla = Config.Bind("Dialogues", "UrgentOnScreen", false, "Also show urgent lines (healing, retreat, asking for help, a boss…) at the top left of the screen of the NPC's leader. Off by default: only above the head.");

            // The console command is registered and the director is added as a component on the
            // plugin's own GameObject.
            CommandManager.Instance.AddConsoleCommand(new DialogosCommand());
            gameObject.AddComponent<DirectorDialogos>();

            // La rueda de conversación, y las órdenes a los animales en ella.
            gameObject.AddComponent<RuedaConversacion>();
            // Puts the animal orders into the conversation wheel through
            // ConversacionNpc.Registrar, with priority 50.
            OpcionesAnimales.Registrar();

            // El Escape y el ratón de la rueda, en los registros comunes de MT.Core.
            VentanasEsc.Registrar(() => RuedaConversacion.Abierta, RuedaConversacion.Cerrar);
            // The Escape registration above and this mouse-capture registration both check
            // RuedaConversacion.Abierta, so both follow the same open state of the wheel.
            CapturaRaton.Registrar(() => RuedaConversacion.Abierta);

            // Harmony patches are applied last, after the config entries and components are in
            // place, and are tied to this plugin's Guid and assembly.
            Parches.Aplicar(Guid, typeof(MTDialogosPlugin).Assembly, Logger);
            Logger.LogInfo($"MT Diálogos {Version} cargado");
        }
    }
}
