// Stand-in for Valheim's Tameable (assembly_valheim): the members the project calls or patches.
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_startsTamed;

    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;
    private float m_ultimaComida = -99999f;
    // How tame it is, 0 (wild) to 1: the part of m_tamingTime gone by; a raise shortens the time left.
    private float m_tameness;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
        m_nview = GetComponent<ZNetView>();
        m_nview?.Register("AddSaddle", RPC_AddSaddle);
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
    }

    public bool IsHungry() => Time.time - m_ultimaComida > m_fedDuration;

    // Fed and with a player near, the animal grows tame; the time left is kept in the ZDO (s_tameTimeLeft) and in m_tameness,
    // whichever says less; when it runs out the animal is tamed.
    private void Update()
    {
        if (m_character == null || m_character.IsTamed() || m_character.IsDead() || m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        float restante = Mathf.Min(zdo.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime), (1f - m_tameness) * m_tamingTime);
        if (!IsHungry() && Player.GetClosestPlayer(transform.position, 30f) != null) restante -= Time.deltaTime;
        zdo.Set(ZDOVars.s_tameTimeLeft, restante);
        m_tameness = 1f - restante / m_tamingTime;
        if (restante <= 0f) Tame();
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
        // The nearest player is told.
        Player.GetClosestPlayer(transform.position, 30f)?.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamedone");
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
