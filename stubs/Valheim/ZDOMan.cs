// Stand-in for Valheim's ZDOMan (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class ZDOMan
{
}
