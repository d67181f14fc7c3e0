// Stand-in for Valheim's Game (assembly_valheim): the running game session; spawns the local player.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public GameObject m_playerPrefab;

    // The player profile this session plays: its id and name go to the spawned character.
    public long m_profileID = 1L;
    public string m_profileName = "Player";

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public bool IsShuttingDown() => false;

    // Puts the local player into the world at the spawn point.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        player.SetPlayerID(m_profileID, m_profileName);
        player.OnSpawned(false);
        return player;
    }

    public static float m_durabilityRate = 1f;

    // The session starts (the game registers its routed RPCs here; the mods' postfixes register theirs).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    // ---- Sleeping ----

    private float m_sleepTimer;

    private void Update()
    {
        UpdateSleeping(Time.deltaTime);
    }

    // At night a player lying in bed falls asleep after a moment; the night is skipped and the sleeper wakes in the morning.
    private void UpdateSleeping(float dt)
    {
        Player p = Player.m_localPlayer;
        if (p == null || !p.InBed())
        {
            m_sleepTimer = 0f;
            return;
        }
        m_sleepTimer += dt;
        if (!p.IsSleeping())
        {
            if (!EnvMan.IsNight()) m_sleepTimer = 0f;
            else if (m_sleepTimer >= 2f)
            {
                p.SetSleeping(true);
                m_sleepTimer = 0f;
            }
            return;
        }
        if (m_sleepTimer < 3f) return;
        m_sleepTimer = 0f;
        EnvMan.instance?.SkipToMorning();
        p.SetSleeping(false);
    }
}
