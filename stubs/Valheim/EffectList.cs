// Stand-in for Valheim's EffectList (assembly_valheim): the effect prefabs (sounds, particles) a thing spawns;
// Create instantiates each enabled one at the point.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class EffectList
{
    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_randomRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> creados = new List<GameObject>();
        for (int i = 0; i < m_effectPrefabs.Length; i++)
        {
            EffectData e = m_effectPrefabs[i];
            if (e == null || !e.m_enabled || e.m_prefab == null)
                continue;
            if (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)
                continue;
            Quaternion giro = e.m_randomRotation ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) : baseRot;
            GameObject go = Object.Instantiate(e.m_prefab, basePos, giro);
            if (e.m_scale)
                go.transform.localScale = go.transform.localScale * scale;
            if (e.m_attach && baseParent != null)
                go.transform.SetParent(baseParent, true);
            creados.Add(go);
        }
        return creados.ToArray();
    }

    public bool HasEffects()
    {
        foreach (EffectData e in m_effectPrefabs)
            if (e != null && e.m_enabled && e.m_prefab != null) return true;
        return false;
    }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, int seed)
    {
        return Create(basePos, baseRot, baseParent, scale, variant);
    }
}
