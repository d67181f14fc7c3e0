// Stand-in for Valheim's Ragdoll (assembly_valheim): the members the project calls or patches.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Setup gives the body its velocity and, when drops are enabled, a drop list; after m_ttl seconds
/// DestroyNow spawns that loot above where it lies and destroys the body.
/// </summary>
public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public bool m_dropItems = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        InvokeRepeating("DestroyNow", m_ttl, 1f);
    }

    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop, int level, bool dropItems)
    {
        m_dropItems = dropItems;
        if (characterDrop != null)
        {
            if (dropItems) m_drops = characterDrop.GenerateDropList();
            characterDrop.SetDropsEnabled(false);
        }
        Rigidbody cuerpo = GetComponent<Rigidbody>();
        if (cuerpo != null) cuerpo.linearVelocity = velocity;
    }

    private void DestroyNow()
    {
        CancelInvoke("DestroyNow");
        if (m_dropItems) SpawnLoot(transform.position);
        Destroy(gameObject);
    }

    private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> m_drops;

    // The body's loot falls where it lay when it fades.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SpawnLoot(Vector3 center)
    {
        if (m_drops != null && m_drops.Count > 0) CharacterDrop.DropItems(m_drops, center + Vector3.up * 0.75f, 0.5f);
        m_drops = null;
    }
}
