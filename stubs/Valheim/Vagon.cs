// Stand-in for Valheim's Vagon (assembly_valheim): a cart, and who is pulling it.
using System.Collections.Generic;
using UnityEngine;

public class Vagon : MonoBehaviour
{
    private static List<Vagon> m_instances = new List<Vagon>();

    private Character m_attachedTo;

    private void Awake()
    {
        m_instances.Add(this);
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public bool IsAttached(Character character) => character != null && m_attachedTo == character;
}
