// Stand-in for Valheim's ZPackage (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class ZPackage
{
}
