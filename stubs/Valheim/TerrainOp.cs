// Stand-in for Valheim's TerrainOp (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    [System.Serializable]
    public class Settings
    {
    }
}
