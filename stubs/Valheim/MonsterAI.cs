// Stand-in for Valheim's MonsterAI (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class MonsterAI : BaseAI
{
}
