// Stand-in for Valheim's ArmorStand (assembly_valheim): the armour stand piece, its slots and the mannequin's VisEquipment.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ArmorStand : MonoBehaviour
{
    [Serializable]
    public class ArmorStandSlot
    {
        [NonSerialized] public string m_visualName = "";
        [NonSerialized] public int m_visualHash;
    }

    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    public VisEquipment m_visEquipment;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_visEquipment == null) m_visEquipment = GetComponentInChildren<VisEquipment>();
    }
}
