// Stand-in for Valheim's Minimap (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }
    public enum MapMode { None, Small, Large }

    public class PinData
    {
    }
}
