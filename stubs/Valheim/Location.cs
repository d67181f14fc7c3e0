// Stand-in for Valheim's Location (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Location : MonoBehaviour
{
}
