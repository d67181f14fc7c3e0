// Stand-in for Valheim's PrivateArea (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
}
