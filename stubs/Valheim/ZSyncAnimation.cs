// Stand-in for Valheim's ZSyncAnimation (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
}
