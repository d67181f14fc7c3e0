// Stand-in for Valheim's CraftingStation (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
}
