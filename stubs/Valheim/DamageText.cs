// Stand-in for Valheim's DamageText (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }
}
