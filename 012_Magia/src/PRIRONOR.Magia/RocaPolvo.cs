using UnityEngine;

namespace PRIRONOR.Magia;

/// <summary>Polvareda de tierra cada vez que le pegan y cuando la rompen, igual que
/// una roca normal.</summary>
public class RocaPolvo : MonoBehaviour
{
    private void Start()
    {
        var dest = GetComponent<Destructible>();
        if (dest == null) return;
        dest.m_onDamaged += () =>
        {
            // The puff rises half the rock's height, up to 1.5. A height of 2 gives 1; a height of
            // 4 gives 1.5.
            Particulas.Tierra(transform.position + Vector3.up * Mathf.Min(1.5f, transform.localScale.y * 0.5f), 0.6f, 0.6f);
        };
        dest.m_onDestroyed += () =>
        {
            Particulas.Tierra(transform.position, 1.2f, 1.8f);
        };
    }
}
