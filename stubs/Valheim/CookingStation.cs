// Stand-in for Valheim's CookingStation (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class CookingStation : MonoBehaviour
{
}
