// Stand-in for Valheim's PieceTable (assembly_valheim): the pieces a build tool (the hammer...) can place.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}
