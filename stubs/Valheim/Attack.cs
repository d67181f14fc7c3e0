// Stand-in for Valheim's Attack (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Attack
{
}
