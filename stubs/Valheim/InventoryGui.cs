// Stand-in for Valheim's InventoryGui (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
}
