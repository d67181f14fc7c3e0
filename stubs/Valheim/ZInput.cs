// Stand-in for Valheim's ZInput (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class ZInput
{
}
