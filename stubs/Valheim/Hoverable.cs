// Stand-in for Valheim's Hoverable (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public interface Hoverable
{
}
