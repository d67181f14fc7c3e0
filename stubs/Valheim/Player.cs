// Stand-in for Valheim's Player (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Player : Humanoid
{
}
