// Stand-in for Valheim's StaticTarget (assembly_valheim): the AI target type the project names (Humanoid.EquipBestWeapon takes one).
using UnityEngine;

/// <summary>
/// Empty here; the game's StaticTarget has members.
/// </summary>
public class StaticTarget : MonoBehaviour
{
}
