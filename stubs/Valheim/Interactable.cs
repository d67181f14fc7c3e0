// Stand-in for Valheim's Interactable (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public interface Interactable
{
}
