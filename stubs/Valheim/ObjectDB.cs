// Stand-in for Valheim's ObjectDB (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
}
