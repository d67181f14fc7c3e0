// Stand-in for Valheim's CharacterAnimEvent (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
}
