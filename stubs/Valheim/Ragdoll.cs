// Stand-in for Valheim's Ragdoll (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
}
