// Stand-in for Valheim's CharacterDrop (assembly_valheim): the type the project names (Ragdoll.Setup takes one).
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
}
