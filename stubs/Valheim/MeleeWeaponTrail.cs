// Stand-in for Valheim's MeleeWeaponTrail (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class MeleeWeaponTrail : MonoBehaviour
{
    private bool _emit = true;
}
