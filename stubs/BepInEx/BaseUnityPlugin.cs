// Stand-in for BepInEx's BaseUnityPlugin (small working replacement).
using UnityEngine;
namespace BepInEx
{
    public class BaseUnityPlugin : MonoBehaviour
    {
    }
}
