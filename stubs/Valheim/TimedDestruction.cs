// Stand-in for Valheim's TimedDestruction (assembly_valheim): an effect object that removes itself after a while.
using UnityEngine;

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    private void Start()
    {
        Invoke(nameof(DestroyNow), m_timeout);
    }

    public void DestroyNow()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            if (nview.IsOwner())
                nview.Destroy();
            return;
        }
        Object.Destroy(gameObject);
    }
}
