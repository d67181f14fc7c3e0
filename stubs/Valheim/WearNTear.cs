// Stand-in for Valheim's WearNTear (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class WearNTear : MonoBehaviour
{
}
