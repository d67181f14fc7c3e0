// Stand-in for Valheim's Bed (assembly_valheim): a bed and the point a sleeper lies at.
using UnityEngine;

public class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;
}
