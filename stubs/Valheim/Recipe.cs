// Stand-in for Valheim's Recipe (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Recipe : ScriptableObject
{
}
