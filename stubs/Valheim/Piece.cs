// Stand-in for Valheim's Piece (assembly_valheim): a buildable piece: its name, category, cost, creator, and
// the list of every piece in the world.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Max = 5, All = 100 }

    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // What it costs to make the item at that quality: the first level costs m_amount, each upgrade m_amountPerLevel.
        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1)
                return m_amount;
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();
    private static int s_ghostLayer = -1;

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    private ZNetView m_nview;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    // Every placed piece within radius of the point (placement ghosts left out).
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        if (s_ghostLayer < 0)
            s_ghostLayer = LayerMask.NameToLayer("ghost");
        foreach (Piece piece in s_allPieces)
        {
            if (piece == null || piece.gameObject.layer == s_ghostLayer)
                continue;
            if (Vector3.Distance(p, piece.transform.position) < radius)
                pieces.Add(piece);
        }
    }

    public long GetCreator()
    {
        if (m_nview == null || m_nview.GetZDO() == null)
            return 0L;
        return m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsOwner())
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool CanBeRemoved()
    {
        return m_canBeRemoved;
    }

    public void OnPlaced()
    {
        m_placeEffect.Create(transform.position, transform.rotation, transform);
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    // A destroyed piece gives back the resources it cost (those that are recovered).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement r in m_resources)
        {
            if (r == null || r.m_resItem == null || !r.m_recover) continue;
            for (int i = 0; i < r.m_amount; i++)
            {
                Vector2 off = Random.insideUnitCircle * 0.5f;
                Instantiate(r.m_resItem.gameObject, transform.position + new Vector3(off.x, 0.5f, off.y), Quaternion.identity);
            }
        }
    }

    // Placement rules of the piece (kept as set; the stand-in's placement does not test them).
    public bool m_groundOnly;
    public bool m_notOnFloor;
    public bool m_inCeilingOnly;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_noInWater;
    public bool m_clipEverything;
}
