// Stand-in for Valheim's Sadle (assembly_valheim): the saddle of a tamed mount, which a player rides.
using UnityEngine;

public class Sadle : MonoBehaviour
{
    private Player m_user;

    // Whether someone is riding it now.
    public bool HaveValidUser() => m_user != null && !m_user.IsDead();
}
