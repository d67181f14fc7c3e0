// Stand-in for Valheim's Fireplace (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Fireplace : MonoBehaviour
{
}
