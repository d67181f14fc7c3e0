// Stand-in for Valheim's TeleportWorld (assembly_valheim): the vanilla portal's component, which mods remove from copied portal pieces.
using UnityEngine;

/// <summary>
/// Empty here; the game's portal class has members.
/// </summary>
public class TeleportWorld : MonoBehaviour
{
}
