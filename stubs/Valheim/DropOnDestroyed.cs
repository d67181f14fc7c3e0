// Stand-in for Valheim's DropOnDestroyed (assembly_valheim): what a breakable thing drops when it is destroyed.
using UnityEngine;

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;

    // Called by the thing that breaks (Destructible) as it goes.
    public void OnDestroyed()
    {
        foreach (GameObject item in m_dropWhenDestroyed.GetDropList())
        {
            if (item == null) continue;
            Vector2 off = Random.insideUnitCircle * 0.5f;
            Object.Instantiate(item, transform.position + new Vector3(off.x, m_spawnYOffset, off.y), Quaternion.identity);
        }
    }
}
