// Stand-in for Valheim's WorldGenerator (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class WorldGenerator
{
}
