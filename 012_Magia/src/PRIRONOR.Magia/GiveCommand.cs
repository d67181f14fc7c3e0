/*
 * Registers a cheat console command that drops copies of a mod prefab in front of the local
 * player, chosen by a friendly English name. Run looks the name up in Items, clamps the amount,
 * fetches the prefab from ZNetScene and instantiates each copy. The same keys feed the help text
 * and the option list, so an entry added to Items is exposed everywhere.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Magia;

// consola cheat: dar ítems del mod por su nombre (en inglés) — `mt_give <item> [cantidad]`; sin argumentos, la ayuda con la lista.
public class GiveCommand : ConsoleCommand
{
    // nombre bonito → prefab.
    public static readonly Dictionary<string, string> Items = new()
    {
        // ropa: `outfit`, `coat` y `strap_coat` dan el pecho de correas
        { "outfit", Ropa.Correas.Pecho }, { "coat", Ropa.Correas.Pecho }, { "strap_coat", Ropa.Correas.Pecho },
        { "strap_legs", Ropa.Correas.Piernas },
        { "mage_robe", Ropa.Mago.Pecho }, { "mage_legs", Ropa.Mago.Piernas }, { "mage_cape", Ropa.Mago.Capa },
        { "mk2_armor", "MT_ArmaduraMk2" }, { "mk1_armor", "MT_ArmaduraMk1" },
        { "mk1_shield", "MT_EscudoMk1" }, { "mk1_cannon", "MT_CanonMk1" },
        { "mk1_helmet", "MT_CascoMk1" }, { "mk1_core", "MT_CorazaMk1" }, { "mk1_greaves", "MT_GrebasMk1" },
        { "apprentice_wand", "MT_VaritaAprendiz" }, { "apprentice_staff", "MT_BastonAprendiz" },
        { "adept_staff", "MT_BastonAdepto" }, { "master_staff", "MT_BastonMaestro" },
        { "archmage_staff", "MT_BastonArchimago" },
        { "water_staff", "MT_BastonAgua" }, { "rock_staff", "MT_BastonRudeus" },
        { "sylph_staff", "MT_BastonSilfide" }, { "tempest_staff", "MT_BastonTempestad" },
        { "aqua_heartia", "MT_BastonAquaHeartia" }, { "azurith", "MT_BastonAzurith" },
        { "ignivar", "MT_BastonIgnivar" }, { "aurelia", "MT_BastonAurelia" },
        { "nihilum", "MT_BastonNihilum" }, { "zefiria", "MT_BastonZefiria" },
        { "magic_scroll", "MT_PergaminoMagiaRara" }, { "gravity_scroll", "MT_PergaminoGravedad" },
        { "runic_grimoire", "MT_GrimorioRunico" }, { "grand_grimoire", "MT_GranGrimorio" },
        { "foresight_eye", "MT_OjoPrevision" }, { "farsight_eye", "MT_OjoVistaLejana" }, { "identification_eye", "MT_OjoIdentificacion" },
    };

    public override string Name => "mt_give";
    public override string Help => "[cheat] mt_give <item> [amount] — give a mod item by its English name. No arguments: list. Items: " + string.Join(", ", Items.Keys);
    public override bool IsCheat => true;

    /// <summary>
    /// Suggestions are the dictionary keys, so every alias is offered, including the three that
    /// give the strap chest.
    /// </summary>
    public override List<string> CommandOptionList() => Items.Keys.ToList();

    public override void Run(string[] args)
    {
        var p = Player.m_localPlayer;
        // The typed name is lowercased before lookup, so keys must stay lowercase. A missing
        // player, no arguments or an unknown name all print Help.
        if (p == null || args.Length == 0 || !Items.TryGetValue(args[0].ToLowerInvariant(), out var prefab))
        {
            Console.instance.Print(Help);
            return;
        }
        // Amount defaults to 1 when absent or not a number and is clamped to 1–100: "mt_give
        // azurith 250" gives 100, while "0" gives 1.
        int n = args.Length > 1 && int.TryParse(args[1], out int q) ? Mathf.Clamp(q, 1, 100) : 1;
        // Without a ZNetScene the prefab counts as not found and nothing is spawned.
        var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (go == null) { Console.instance.Print("Item not found: " + prefab); return; }
        // Copies appear 1.5 units ahead of the player, each 0.2 higher than the last (heights 1.0,
        // 1.2, 1.4 …).
        for (int i = 0; i < n; i++)
            Object.Instantiate(go, p.transform.position + p.transform.forward * 1.5f + Vector3.up * (1f + 0.2f * i), Quaternion.identity);
        Console.instance.Print($"Given {n} × {args[0]} ({prefab})");
    }
}
