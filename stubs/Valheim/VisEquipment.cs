// Stand-in for Valheim's VisEquipment (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
}
