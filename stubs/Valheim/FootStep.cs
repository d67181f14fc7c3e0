// Stand-in for Valheim's FootStep (assembly_valheim): the members the project calls or patches.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FootStep : MonoBehaviour
{
    [Flags]
    public enum MotionType { Jog = 1, Run = 2, Sneak = 4, Climbing = 8, Swimming = 16, Land = 32, Walk = 64 }

    public enum GroundMaterial { None = 0, Default = 1, Water = 2, Stone = 4, Wood = 8, Snow = 16, Mud = 32, Grass = 64, GenericGround = 128, Metal = 256, Tar = 512, Ashlands = 1024, Lava = 2048, Everything = 4095 }

    [Serializable]
    public class StepEffect
    {
        public string m_name = "";
        public MotionType m_motionType = MotionType.Jog;
        public GroundMaterial m_material = GroundMaterial.Default;
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
    public Transform[] m_feet = new Transform[0];
}
