// Stand-in for Valheim's CharacterDrop (assembly_valheim): a creature's loot table, rolled and dropped when it dies.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    // One line of a creature's loot: that many of the item, with that chance (both scaled by the creature's stars).
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();

    private bool m_dropsEnabled = true;
    private Character m_character;

    private void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character != null)
            m_character.m_onDeath += OnDeath;
    }

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    private void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), m_character.GetCenterPoint() + transform.TransformVector(m_spawnOffset), 0.5f);
    }

    // What falls this time: each line by its chance, amounts ×2 per star above the first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int factor = m_character != null ? Mathf.Max(1, (int)Mathf.Pow(2f, m_character.GetLevel() - 1)) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null) continue;
            float chance = drop.m_chance;
            if (drop.m_levelMultiplier) chance *= factor;
            if (UnityEngine.Random.value > chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= factor;
            if (drop.m_onePerPlayer) amount = Player.GetAllPlayers().Count;
            if (amount > 100) amount = 100;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    // Each item of the list is put in the world around the point, with a small hop.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            for (int i = 0; i < drop.Value; i++)
            {
                Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
                Vector3 desvio = UnityEngine.Random.insideUnitSphere * dropArea;
                GameObject go = Instantiate(drop.Key, centerPos + desvio, rotation);
                Rigidbody body = go.GetComponent<Rigidbody>();
                if (body != null)
                {
                    Vector3 salto = UnityEngine.Random.insideUnitSphere;
                    if (salto.y < 0f) salto.y = -salto.y;
                    body.AddForce(salto * 5f, ForceMode.VelocityChange);
                }
            }
        }
    }
}
