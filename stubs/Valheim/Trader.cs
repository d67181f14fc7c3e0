// Stand-in for Valheim's Trader (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Trader : MonoBehaviour
{
    [System.Serializable]
    public class TradeItem
    {
    }
}
