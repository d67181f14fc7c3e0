// Stand-in for Valheim's DropTable (assembly_valheim): a list of weighted drops, of which between m_dropMin and m_dropMax come out.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class DropTable
{
    [System.Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public DropTable Clone() => new DropTable { m_drops = new List<DropData>(m_drops), m_dropMin = m_dropMin, m_dropMax = m_dropMax, m_dropChance = m_dropChance, m_oneOfEach = m_oneOfEach };

    // By its chance, a number of drops between min and max, each picked by weight, each a stack between its min and max.
    public List<GameObject> GetDropList()
    {
        var lista = new List<GameObject>();
        if (m_drops.Count == 0 || Random.value > m_dropChance) return lista;
        var quedan = new List<DropData>(m_drops);
        int n = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < n && quedan.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in quedan) total += d.m_weight;
            float r = Random.Range(0f, total);
            DropData elegido = quedan[quedan.Count - 1];
            foreach (DropData d in quedan)
            {
                if (r <= d.m_weight) { elegido = d; break; }
                r -= d.m_weight;
            }
            int pila = Random.Range(elegido.m_stackMin, Mathf.Max(elegido.m_stackMin, elegido.m_stackMax) + 1);
            for (int k = 0; k < pila; k++) lista.Add(elegido.m_item);
            if (m_oneOfEach) quedan.Remove(elegido);
        }
        return lista;
    }
}
