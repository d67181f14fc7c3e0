// Stand-in for Valheim's Projectile (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Projectile : MonoBehaviour
{
}
