// Stand-in for Valheim's Game (assembly_valheim): the running game session; spawns the local player.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public GameObject m_playerPrefab;

    private bool m_shuttingDown;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void OnApplicationQuit()
    {
        m_shuttingDown = true;
    }

    public bool IsShuttingDown() => m_shuttingDown;

    // The character's ID from its profile (the game makes a random one when the character is created).
    private const long IdPerfil = 1000001L;

    // Puts the local player into the world at the spawn point.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        player.SetPlayerID(IdPerfil, player.GetPlayerName());
        player.OnSpawned(false);
        return player;
    }
}
