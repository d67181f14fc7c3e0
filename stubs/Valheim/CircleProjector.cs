// Stand-in for Valheim's CircleProjector (assembly_valheim): the ring of markers drawn on the ground around a ward;
// it places m_nrOfSegments copies of m_prefab on the circle.
using System.Collections.Generic;
using UnityEngine;

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
    public LayerMask m_mask;

    private readonly List<GameObject> m_segments = new List<GameObject>();

    private void Start()
    {
        CreateSegments();
    }

    private void Update()
    {
        if (m_segments.Count != m_nrOfSegments)
            CreateSegments();
        for (int i = 0; i < m_segments.Count; i++)
        {
            float a = (float)i / m_segments.Count * Mathf.PI * 2f;
            // Segments keep the object's own height and m_mask is never read, whereas Valheim's
            // CircleProjector raycasts each segment down onto the ground through that mask.
            Vector3 p = transform.position + new Vector3(Mathf.Sin(a) * m_radius, 0f, Mathf.Cos(a) * m_radius);
            m_segments[i].transform.position = p;
        }
    }

    private void OnDestroy()
    {
        foreach (GameObject go in m_segments)
            if (go != null)
                Object.Destroy(go);
        m_segments.Clear();
    }

    private void CreateSegments()
    {
        foreach (GameObject go in m_segments)
            if (go != null)
                Object.Destroy(go);
        m_segments.Clear();
        if (m_prefab == null)
            return;
        for (int i = 0; i < m_nrOfSegments; i++)
            m_segments.Add(Object.Instantiate(m_prefab, transform.position, Quaternion.identity, transform));
    }
}
