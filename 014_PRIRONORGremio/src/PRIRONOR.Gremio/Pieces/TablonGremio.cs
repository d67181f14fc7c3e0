/*
 * Provides the guild board as a hammer-built piece. Interacting with it opens the board window,
 * and hovering shows the local player's guild rank and points. Register clones the first vanilla
 * prefab that exists out of three candidates, sets its cost and the Misc category, places the
 * board model and attaches this component. Only after that is the piece added to the hammer.
 */
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Configs;

namespace PRIRONOR.Gremio.Pieces;

/// <summary>
/// El Tablón de Encargos del Gremio.
/// Pieza colocada con martillo que actúa como puerta de entrada a Misiones y Rangos.
/// </summary>
public class TablonGremio : MonoBehaviour, Interactable, Hoverable
{
    public const string PrefabName = "MT_TablonGremio";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Non-player users get false, so the interaction does not count.
        if (user is not Player player) return false;
        // A held press is ignored, so holding the key does not reopen the window on every tick.
        if (hold) return false;

        // The alt flag is passed through unchanged. The hover text ties it to Shift plus the use
        // key, labelled as the ranking.
        PRIRONOR.Gremio.Quests.VentanaTablon.Abrir(transform, alt);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText()
    {
        Player player = Player.m_localPlayer;
        string name = Tr.Get("gremio_tablon_name");
        
        // With no local player the text falls back to rank "F" and 0 points.
        string rank = player != null ? Quests.GuildQuestManager.GetPlayerRank(player).ToString() : "F";
        int points = player != null ? Quests.GuildQuestManager.GetPlayerPoints(player) : 0;

        return $"{name} <color=#FFD700>[{Tr.Get("gremio_rank_points", rank, points)}]</color>\n" +
               $"[<color=yellow><b>{TeclasHover.Usar}</b></color>] {Tr.Get("gremio_ui_contracts")}\n" +
               $"[<color=yellow><b>L.Shift + {TeclasHover.Usar}</b></color>] {Tr.Get("gremio_action_ranking")}";
    }

    public string GetHoverName() => Tr.Get("gremio_tablon_name");
    public float GetHoverOffset() => 1.2f;

    public static void Register()
    {
        // The null-coalescing chain takes the first prefab that exists, and returns early if none
        // do.
        GameObject baseVanilla = PrefabManager.Instance.GetPrefab("sign")
            ?? PrefabManager.Instance.GetPrefab("piece_artisanstation")
            ?? PrefabManager.Instance.GetPrefab("wood_floor");

        if (baseVanilla == null) return;

        var pieceConfig = new PieceConfig
        {
            Name = Tr.Token("gremio_tablon_name"),
            Description = Tr.Token("gremio_tablon_desc"),
            Icon = Iconos.Get("tablon_gremio"),
            PieceTable = "_HammerPieceTable",
            Category = Piece.PieceCategory.Misc.ToString()
        };

        pieceConfig.AddRequirement(new RequirementConfig("Wood", 10, 0, true));
        pieceConfig.AddRequirement(new RequirementConfig("Resin", 4, 0, true));

        CustomPiece piece = new CustomPiece(PrefabName, baseVanilla.name, pieceConfig);

        if (piece.PiecePrefab != null)
        {
            // Su propio modelo, encajado.
            ModeloGremio.PonerEnPieza(piece.PiecePrefab, "tablon_gremio", 1f, true);
            // The component is only added if it is missing, so a prefab that already carries one
            // does not end up with a second.
            if (piece.PiecePrefab.GetComponent<TablonGremio>() == null)
                piece.PiecePrefab.AddComponent<TablonGremio>();
            PRIRONOR.Core.Modelos.InteraccionPropia.Dejar<TablonGremio>(piece.PiecePrefab);

            PieceManager.Instance.AddPiece(piece);
            Debug.Log("[PRIRONOR.Gremio] Pieza 'MT_TablonGremio' registrada en el Martillo.");
        }
    }
}
