// Stand-in for Valheim's CircleProjector (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class CircleProjector : MonoBehaviour
{
}
