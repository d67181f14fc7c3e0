// Stand-in for Valheim's Tameable (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_startsTamed;

    private Character m_character;
    private MonsterAI m_monsterAI;
    private float m_ultimaComida = -99999f;
    private float m_tiempoRestante = -1f;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
        GetComponent<ZNetView>()?.Register("AddSaddle", RPC_AddSaddle);
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_monsterAI != null) m_monsterAI.m_onConsumedItem += OnConsumedItem;
    }

    private void Start()
    {
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_monsterAI == null)
        {
            m_monsterAI = GetComponent<MonsterAI>();
            if (m_monsterAI != null) m_monsterAI.m_onConsumedItem += OnConsumedItem;
        }
        if (m_startsTamed && m_character != null) m_character.SetTamed(true);
        if (m_tiempoRestante < 0f) m_tiempoRestante = m_tamingTime;
    }

    public bool IsHungry() => Time.time - m_ultimaComida > m_fedDuration;

    // Fed and with a player near, the animal grows tame; when the time runs out it is tamed.
    private void Update()
    {
        if (m_character == null || m_character.IsTamed() || m_character.IsDead() || IsHungry()) return;
        Player cerca = null;
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && Vector3.Distance(p.transform.position, transform.position) < 30f) { cerca = p; break; }
        if (cerca == null) return;
        m_tiempoRestante -= Time.deltaTime;
        if (m_tiempoRestante <= 0f) Tame();
    }

    private void OnConsumedItem(ItemDrop item)
    {
        m_ultimaComida = Time.time;
    }

    public void Tame()
    {
        if (m_character == null || m_character.IsTamed()) return;
        m_character.SetTamed(true);
        if (m_monsterAI != null) m_monsterAI.SetFollowTarget(null);
    }

    public Sadle m_saddle;
    public GameObject m_saddleItem;
    public bool m_dropSaddleOnDeath = true;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);

    private bool m_ensillado;

    public bool HaveSaddle() => m_saddle != null && m_ensillado;

    public void SetSaddle(bool enabled)
    {
        m_ensillado = enabled;
        if (m_saddle != null) m_saddle.gameObject.SetActive(enabled);
    }

    // On death a saddled mount drops its saddle (unless told not to).
    private void OnDeath()
    {
        if (m_dropSaddleOnDeath) DropSaddle(Vector3.zero);
    }

    // The saddle item falls beside the mount and the mount is no longer saddled.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        SetSaddle(false);
        if (m_saddleItem != null) Instantiate(m_saddleItem, transform.position + m_dropSaddleOffset, Quaternion.identity);
        return true;
    }

    private void RPC_AddSaddle(long sender)
    {
        if (!HaveSaddle()) SetSaddle(true);
    }
}
