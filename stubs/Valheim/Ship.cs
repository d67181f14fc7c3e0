// Stand-in for Valheim's Ship (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Ship : MonoBehaviour
{
}
