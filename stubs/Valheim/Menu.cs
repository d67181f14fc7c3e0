// Stand-in for Valheim's Menu (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Menu : MonoBehaviour
{
}
