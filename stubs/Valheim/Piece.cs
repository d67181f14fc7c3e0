// Stand-in for Valheim's Piece (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Piece : MonoBehaviour
{
}
