/*
 * Registers the HUD plugin. Awake migrates old config keys, loads translations, and binds every
 * Interface setting into static entries that the rest of the HUD reads. It then flags the core HUD
 * as active, adds the VisualizadorHud component and applies the Harmony patches. The key table
 * below feeds the migration step. A Harmony postfix on KeyHints.UpdateHints reads three of the
 * bound entries to decide whether to hide Valheim's combat key hints.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using PRIRONOR.Core;
using PRIRONOR.Core.Interfaz;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Hud;

// Cada clave que se renombra en estas listas obliga a
// actualizar ConfigMigracion en el mismo cambio.
internal static class ConfigNombres
{
    /// <summary>
    /// Flat array read in rows of four strings: a section and key, then the section and key that
    /// Awake binds. All ten rows end in an Interface key bound in Awake, so a row and its Bind call
    /// have to change together.
    /// </summary>
    public static readonly string[] Tabla =
    {
        "Interfaz", "MostrarHud", "Interface", "ShowHud",
        "Interfaz", "ReemplazarValheim", "Interface", "ReplaceValheim",
        "Interfaz", "HudCompleta", "Interface", "FullHud",
        "Interfaz", "NumerosEnBarras", "Interface", "NumbersOnBars",
        "Interfaz", "Escala", "Interface", "Scale",
        "Interfaz", "EscalaBarra", "Interface", "BarScale",
        "Interfaz", "EscalaEstados", "Interface", "StatusScale",
        "Interfaz", "Esquineras", "Interface", "Corners",
        "Interfaz", "EstiloBarrasV2", "Interface", "BarStyleV2",
        "Interfaz", "OcultarAyudasCombate", "Interface", "HideCombatHints",
    };
}

[BepInPlugin(Guid, "MT HUD", Version)]
[BepInDependency("mushokutensei.core", "2.88.0")]
[BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
public sealed class MTHudPlugin : BaseUnityPlugin
{
    public const string Guid = "mushokutensei.hud";
    public const string Version = "1.7.17";

    /// <summary>
    /// Assigned in Awake only after the migration call, so anything logging through it earlier
    /// finds null.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// These static entries are shared with the other HUD classes; each stays null until Awake
    /// binds it.
    /// </summary>
    internal static ConfigEntry<string> EstiloBarras;
    internal static ConfigEntry<bool> Esquineras;
    internal static ConfigEntry<bool> ReemplazarValheim;
    internal static ConfigEntry<bool> HudCompleta;
    internal static ConfigEntry<bool> Numeros;
    internal static ConfigEntry<bool> OcultarAyudasCombate;
    internal static ConfigEntry<bool> Mostrar;
    internal static ConfigEntry<float> Escala;
    internal static ConfigEntry<float> EscalaBarra;
    internal static ConfigEntry<float> EscalaEstados;

    private void Awake()
    {
        // Called before the first Bind and before Log is assigned, with the rename table above.
        ConfigMigracion.Migrar(Config, ConfigNombres.Tabla);
        Log = Logger;
        PRIRONOR.Core.I18n.Tr.Load(typeof(MTHudPlugin).Assembly, System.IO.Path.GetDirectoryName(Info.Location));
        Mostrar = Config.Bind("Interface", "ShowHud", true,
            "Show the Mushoku Tensei HUD. false = only Valheim's own HUD: no skill row, tōki bar or slot marks (skills still work with 1–8, the Q wheel and the P window). Live: mt_cfg set ShowHud false");
        ReemplazarValheim = Config.Bind("Interface", "ReplaceValheim", false,
            "true = Mushoku Tensei's own health, stamina, mana and tōki bars replace Valheim's (the rest of the HUD stays like Valheim). false = Valheim's bars.");
        HudCompleta = Config.Bind("Interface", "FullHud", false,
            "«Full» profile: also hides Valheim's food, status and hotbar and draws Mushoku Tensei's own (skill bar with items, hands, Step and Mantle cards).");
        Numeros = Config.Bind("Interface", "NumbersOnBars", true, "Show the numbers (current / max) inside the resource bars.");
        // The 0.5–2 range is attached to the entry itself; StatusScale below uses 0.6–2.5 with a
        // default of 1.4.
        Escala = Config.Bind("Interface", "Scale", 1f,
            new ConfigDescription("HUD size (on top of the resolution scaling).", new AcceptableValueRange<float>(0.5f, 2f)));
        EscalaBarra = Config.Bind("Interface", "BarScale", 1f,
            new ConfigDescription("Size of the top-left skill bar (1–8, Alt items, hands, Step and Mantle). 1 = fill the space up to the compass; lower = smaller. Live: mt_cfg set BarScale 0.8", new AcceptableValueRange<float>(0.5f, 2f)));
        EscalaEstados = Config.Bind("Interface", "StatusScale", 1.4f,
            new ConfigDescription("Size of the active status icons (top right), on top of Scale. 1 = as before.", new AcceptableValueRange<float>(0.6f, 2.5f)));
        Esquineras = Config.Bind("Interface", "Corners", false, "Show the carved wooden corner pieces at the bottom corners. Live: mt_cfg set Corners true");
        EstiloBarras = Config.Bind("Interface", "BarStyleV2", "Simple",
            new ConfigDescription("Frame of the health/stamina/mana/tōki bars: Simple (painted fill and particles in a plain dark rectangle), Piedra (Nordic stone) or Bronce (bronze). Restart the game to apply.",
                new AcceptableValueList<string>("Simple", "Piedra", "Bronce")));
        OcultarAyudasCombate = Config.Bind("Interface", "HideCombatHints", true,
            "With own bars (ReplaceValheim) or the full profile, hide Valheim's combat key hints at the bottom («Attack Mouse-1…»), which cover the 1–8 bar.");
        // Raised only after every entry is bound and cleared again in OnDestroy, so the core sees
        // the HUD as present for the plugin's lifetime.
        PRIRONOR.Core.Interfaz.Hud.Activo = true;
        // The visualizer sits on the plugin's own GameObject, so Unity destroys it together with
        // the plugin.
        gameObject.AddComponent<VisualizadorHud>();
        Parches.Aplicar(Guid, typeof(MTHudPlugin).Assembly, Logger);
        Logger.LogInfo($"MT HUD {Version} cargado");
    }

    private void OnDestroy() => PRIRONOR.Core.Interfaz.Hud.Activo = false;
}

// Con HUD propia y en cualquier perfil con barras propias, las ayudas de
// combate («Attack Mouse-1 · Magic RMB · I-frames Alt») tapan el bajo del HUD
// (contra la 1–8 con la barra pegada, contra la Q-wheel con ella amplia).
[HarmonyPatch(typeof(KeyHints), "UpdateHints")]
internal static class OcultarAyudasCombatePatch
{
    /// <summary>
    /// Accessor to the private m_combatHints field, resolved once and reused on every UpdateHints
    /// call.
    /// </summary>
    private static readonly AccessTools.FieldRef<KeyHints, GameObject> Combate =
        AccessTools.FieldRefAccess<KeyHints, GameObject>("m_combatHints");

    /// <summary>
    /// Runs after each UpdateHints and acts only when FullHud or ReplaceValheim is on and
    /// HideCombatHints is true. For example, ReplaceValheim true with HideCombatHints false leaves
    /// the hints as Valheim set them.
    /// </summary>
    private static void Postfix(KeyHints __instance)
    {
        if (!MTHudPlugin.HudCompleta.Value && !MTHudPlugin.ReemplazarValheim.Value) return;
        if (!MTHudPlugin.OcultarAyudasCombate.Value) return;
        var go = Combate(__instance);
        // A null field value is skipped, and the activeSelf check avoids calling SetActive when
        // the hints are already hidden.
        if (go != null && go.activeSelf) go.SetActive(false);
    }
}
