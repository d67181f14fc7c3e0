// Stand-in for Valheim's Inventory (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Inventory
{
}
