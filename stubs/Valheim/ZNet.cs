// Stand-in for Valheim's ZNet (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class ZNet : MonoBehaviour
{
}
