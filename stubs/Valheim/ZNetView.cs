// Stand-in for Valheim's ZNetView (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
}
