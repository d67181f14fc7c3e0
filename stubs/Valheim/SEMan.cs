// Stand-in for Valheim's SEMan (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class SEMan
{
}
