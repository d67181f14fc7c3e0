// Stand-in for Valheim's CharacterDrop (assembly_valheim): the loot a creature drops when it dies (Ragdoll.Setup takes one).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset = Vector3.zero;

    private Character m_character;

    private void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    private bool m_dropsEnabled = true;

    // A ragdoll that takes the loot turns the creature's own drop off.
    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    private void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), transform.position + m_spawnOffset, 0.5f);
    }

    // Each drop by its chance, with its amount (times the creature's level when it says so).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var lista = new List<KeyValuePair<GameObject, int>>();
        int nivel = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop d in m_drops)
        {
            if (d == null || d.m_prefab == null || Random.value > d.m_chance) continue;
            int n = Random.Range(d.m_amountMin, Mathf.Max(d.m_amountMin, d.m_amountMax) + 1);
            if (d.m_levelMultiplier) n *= nivel;
            if (n > 0) lista.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n));
        }
        return lista;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var par in drops)
            for (int i = 0; i < par.Value; i++)
            {
                Vector2 off = Random.insideUnitCircle * dropArea;
                Object.Instantiate(par.Key, centerPos + new Vector3(off.x, 0.5f, off.y), Quaternion.identity);
            }
    }
}
