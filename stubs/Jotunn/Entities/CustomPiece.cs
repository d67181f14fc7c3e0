// Stand-in for Jotunn's CustomPiece.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; set; }
        public PieceConfig Config { get; }

        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (PiecePrefab == null)
                return;
            Piece = PiecePrefab.GetComponent<Piece>();
            Config = pieceConfig;
            PieceTable = pieceConfig?.PieceTable;
            pieceConfig?.Apply(PiecePrefab);
        }

        public override string ToString() => PiecePrefab != null ? PiecePrefab.name : "<null>";
    }
}
