// Stand-in for Valheim's Hud (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Hud : MonoBehaviour
{
}
