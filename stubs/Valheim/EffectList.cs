// Stand-in for Valheim's EffectList (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class EffectList
{
}
