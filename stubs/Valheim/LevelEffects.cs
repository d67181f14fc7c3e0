// Stand-in for Valheim's LevelEffects (assembly_valheim): a creature's per-level looks.
using UnityEngine;

public class LevelEffects : MonoBehaviour
{
}
