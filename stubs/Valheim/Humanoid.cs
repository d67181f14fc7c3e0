// Stand-in for Valheim's Humanoid (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Humanoid : Character
{
}
