// Stand-in for Valheim's ZDOID (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public struct ZDOID
{
}
