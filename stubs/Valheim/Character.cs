// Stand-in for Valheim's Character (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Character : MonoBehaviour
{
}
