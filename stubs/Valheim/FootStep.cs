// Stand-in for Valheim's FootStep (assembly_valheim): the members the project calls or patches.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Unlike Valheim's FootStep, which spawns the matching m_effects on each step, this stub only
/// holds the list.
/// </summary>
public class FootStep : MonoBehaviour
{

    public enum GroundMaterial { None = 0, Default = 1, Water = 2, Stone = 4, Wood = 8, Snow = 16, Mud = 32, Grass = 64, GenericGround = 128, Metal = 256, Tar = 512, Ashlands = 1024, Lava = 2048, Everything = 4095 }

    [Serializable]
    public class StepEffect
    {
        public string m_name = "";
        public GroundMaterial m_material = GroundMaterial.Default;
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
}
