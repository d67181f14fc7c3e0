// Stand-in for Valheim's EnemyHud (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
}
