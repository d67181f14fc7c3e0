// Stand-in for Valheim's MineRock (assembly_valheim): a rock to mine; hits take its health (kept in the ZDO) until it breaks.
using UnityEngine;

public class MineRock : MonoBehaviour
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
        if (!SaludZdo.Golpear(m_nview, m_health, hit))
            return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        m_nview.Destroy();
    }
}
