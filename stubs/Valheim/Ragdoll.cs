// Stand-in for Valheim's Ragdoll (assembly_valheim): the members the project calls or patches.
using System.Runtime.CompilerServices;
using UnityEngine;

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
        Rigidbody cuerpo = GetComponent<Rigidbody>();
        if (cuerpo != null) cuerpo.linearVelocity = velocity;
    }

    private void DestroyNow()
    {
        CancelInvoke("DestroyNow");
        Destroy(gameObject);
    }
}
