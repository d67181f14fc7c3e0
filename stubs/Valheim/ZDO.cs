// Stand-in for Valheim's ZDO (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class ZDO
{
}
