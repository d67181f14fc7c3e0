// Stand-in for Valheim's Door (assembly_valheim): a door piece.
using UnityEngine;

public class Door : MonoBehaviour
{
    public string m_name = "door";
}
