// Stand-in for Valheim's GameCamera (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
}
