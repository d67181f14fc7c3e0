// Stand-in for Valheim's TreeBase (assembly_valheim): a standing tree; hits of its tool tier take its health (kept in the ZDO),
// through its damage modifiers, until it falls into its log.
using UnityEngine;

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_destroyedEffect = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (!SaludZdo.Golpear(m_nview, m_health, m_minToolTier, m_damageModifiers, hit))
            return;
        SpawnLog(hit.m_dir);
        SaludZdo.Romper(m_nview, m_destroyedEffect);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public GameObject m_logPrefab;

    // The felled trunk takes the tree's place, falling the way it was hit.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SpawnLog(Vector3 hitDir)
    {
        if (m_logPrefab == null) return;
        GameObject log = Instantiate(m_logPrefab, transform.position, transform.rotation);
        Rigidbody cuerpo = log.GetComponent<Rigidbody>();
        if (cuerpo != null) cuerpo.linearVelocity = hitDir * 2f;
    }
}
