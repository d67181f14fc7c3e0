// Stand-in for Valheim's BaseAI (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
}
