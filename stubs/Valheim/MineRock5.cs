// Stand-in for Valheim's MineRock5 (assembly_valheim): a big rock made of minable parts; hits of its tool tier take its health (kept in the ZDO),
// through its damage modifiers, until it breaks into its drops.
using UnityEngine;

public class MineRock5 : MonoBehaviour, IDestructible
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
        // One health here; the game keeps each part's own.
        if (SaludZdo.Golpear(m_nview, m_health, m_minToolTier, m_damageModifiers, hit))
            SaludZdo.Romper(m_nview, m_destroyedEffect);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;
}
