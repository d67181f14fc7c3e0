// Stand-in for Valheim's ZNetScene (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
}
