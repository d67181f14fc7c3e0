// Stand-in for Jotunn's PieceManager.
using System.Collections.Generic;
using Jotunn.Entities;
namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager _instance;
        public static PieceManager Instance => _instance ?? (_instance = new PieceManager());

        private readonly List<CustomPiece> _piezas = new List<CustomPiece>();
        private readonly List<CustomPiece> _pendientes = new List<CustomPiece>();

        private PieceManager()
        {
            PrefabManager.OnVanillaPrefabsAvailable += RegistrarPendientes;
        }

        /// <summary>
        /// This stub hooks each piece into its piece table once, either at once when ZNetScene and
        /// ObjectDB already exist or when OnVanillaPrefabsAvailable first fires after it is added.
        /// Jotunn instead adds its custom pieces to their piece tables again each time ObjectDB
        /// wakes.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null)
                return false;
            foreach (CustomPiece p in _piezas)
            {
                if (p.PiecePrefab.name == customPiece.PiecePrefab.name)
                {
                    Logger.LogWarning("Custom piece " + customPiece + " already exists");
                    return false;
                }
            }
            _piezas.Add(customPiece);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, true));
            if (ZNetScene.instance != null && ObjectDB.instance != null)
                Registrar(customPiece);
            else
                _pendientes.Add(customPiece);
            return true;
        }

        private void RegistrarPendientes()
        {
            foreach (CustomPiece p in _pendientes)
                Registrar(p);
            _pendientes.Clear();
        }

        private static void Registrar(CustomPiece customPiece)
        {
            if (customPiece.Config != null && customPiece.Piece != null)
            {
                var requisitos = new List<Piece.Requirement>();
                foreach (var r in customPiece.Config.Requirements)
                {
                    UnityEngine.GameObject res = r == null ? null : PrefabManager.Instance.GetPrefab(r.Item);
                    ItemDrop drop = res != null ? res.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        Logger.LogWarning("Requirement " + r?.Item + " of " + customPiece + " not found");
                        continue;
                    }
                    requisitos.Add(new Piece.Requirement { m_resItem = drop, m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover });
                }
                customPiece.Piece.m_resources = requisitos.ToArray();
            }
            if (string.IsNullOrEmpty(customPiece.PieceTable))
                return;
            UnityEngine.GameObject tablaGo = ZNetScene.instance.GetPrefab(customPiece.PieceTable);
            PieceTable tabla = tablaGo != null ? tablaGo.GetComponent<PieceTable>() : null;
            if (tabla == null)
            {
                Logger.LogWarning("Piece table " + customPiece.PieceTable + " not found for " + customPiece);
                return;
            }
            if (!tabla.m_pieces.Contains(customPiece.PiecePrefab))
                tabla.m_pieces.Add(customPiece.PiecePrefab);
        }
    }
}
