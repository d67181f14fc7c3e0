// Stand-in for Valheim's MeleeWeaponTrail (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class MeleeWeaponTrail : MonoBehaviour
{
    private bool _emit = true;

    // The trail's look, read and written by name (MT Espada recolours and lengthens it).
    private Color[] _colors;
    private float[] _sizes;
    private float _lifeTime = 1f;
    private Transform _tip;
}
