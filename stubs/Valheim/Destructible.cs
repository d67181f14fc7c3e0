// Stand-in for Valheim's Destructible (assembly_valheim): a breakable thing (bush, stump, pot...); hits take its health (kept in the ZDO) until it breaks.
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // A hit on a copy this client does not own is dropped here, whereas Valheim's Destructible
        // sends every hit to the owner by an RPC.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        if (hit.m_toolTier < m_minToolTier)
            return;
        hit.ApplyResistance(m_damages, out _);
        float vida = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - SaludZdo.Danio(hit);
        m_nview.GetZDO().Set(ZDOVars.s_health, vida);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        m_onDamaged?.Invoke();
        if (vida > 0f)
            return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        m_onDestroyed?.Invoke();
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        m_nview.Destroy();
    }

    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public HitData.DamageModifiers m_damages;
    public EffectList m_hitEffect = new EffectList();
    public System.Action m_onDamaged;
    public System.Action m_onDestroyed;

    public DestructibleType GetDestructibleType() => m_destructibleType;
}
