// Stand-in for Unity's Animator: keeps its parameters (by name hash), speed and modes; plays nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private readonly Tabla<int, float> m_numeros = new Tabla<int, float>();
        private readonly Tabla<int, int> m_enteros = new Tabla<int, int>();
        private readonly Tabla<int, bool> m_bools = new Tabla<int, bool>();
        private readonly List<int> m_disparos = new List<int>();

        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public AnimatorUpdateMode updateMode { get; set; } = AnimatorUpdateMode.Normal;
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;

        // Back to the controller's start: parameters and pending triggers cleared.
        public void Rebind()
        {
            m_numeros.Clear();
            m_enteros.Clear();
            m_bools.Clear();
            m_disparos.Clear();
        }

        // Advances the state machine by deltaTime: the pending triggers are taken (no clips to play here).
        public void Update(float deltaTime)
        {
            // Every pending trigger is dropped here, whether or not a transition used it; in Unity
            // a trigger stays set until a transition consumes it or ResetTrigger clears it.
            m_disparos.Clear();
        }

        // Humanoide: los huesos del rig (nombres de Mixamo, como el cuerpo de Valheim) bajo el animador.
        private static readonly System.Collections.Generic.Dictionary<HumanBodyBones, string> s_huesos = new System.Collections.Generic.Dictionary<HumanBodyBones, string>
        {
            [HumanBodyBones.Hips] = "Hips", [HumanBodyBones.Spine] = "Spine", [HumanBodyBones.Chest] = "Spine1", [HumanBodyBones.UpperChest] = "Spine2",
            [HumanBodyBones.Neck] = "Neck", [HumanBodyBones.Head] = "Head",
            [HumanBodyBones.LeftShoulder] = "LeftShoulder", [HumanBodyBones.LeftUpperArm] = "LeftArm", [HumanBodyBones.LeftLowerArm] = "LeftForeArm", [HumanBodyBones.LeftHand] = "LeftHand",
            [HumanBodyBones.RightShoulder] = "RightShoulder", [HumanBodyBones.RightUpperArm] = "RightArm", [HumanBodyBones.RightLowerArm] = "RightForeArm", [HumanBodyBones.RightHand] = "RightHand",
            [HumanBodyBones.LeftUpperLeg] = "LeftUpLeg", [HumanBodyBones.LeftLowerLeg] = "LeftLeg", [HumanBodyBones.LeftFoot] = "LeftFoot",
            [HumanBodyBones.RightUpperLeg] = "RightUpLeg", [HumanBodyBones.RightLowerLeg] = "RightLeg", [HumanBodyBones.RightFoot] = "RightFoot",
        };

        public bool isHuman { get { return GetBoneTransform(HumanBodyBones.Hips) != null; } }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            // Unity maps humanoid bones through the Avatar. Here the result is the first Transform
            // under the GameObject, inactive ones included, whose name after its last ':' or '|'
            // equals the listed name. A bone with no entry, or no matching name, gives null.
            if (!s_huesos.TryGetValue(humanBoneId, out string nombre) || m_gameObject == null) return null;
            foreach (Transform t in m_gameObject.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                int corte = n.LastIndexOfAny(new[] { ':', '|' });
                if (corte >= 0) n = n.Substring(corte + 1);
                if (n == nombre) return t;
            }
            return null;
        }

        /// <summary>Los parámetros del controlador (los que le pone quien lo monta).</summary>
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];

        // Una sola capa, siempre en su estado vacío y sin transiciones: no se reproduce nada.
        public int layerCount { get { return 1; } }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return new AnimatorStateInfo(); }
        public bool IsInTransition(int layerIndex) { return false; }

        // Como Unity: CRC-32 del nombre.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        public void SetFloat(string name, float value) { SetFloat(StringToHash(name), value); }
        /// <summary>
        /// Any id is stored, whether or not it is declared in parameters. Unity logs a warning and
        /// ignores a parameter the controller lacks, and its getters give 0 or false for it; here
        /// the getters give back the stored value.
        /// </summary>
        public void SetFloat(int id, float value) { m_numeros.Poner(id, value); }
        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }
        public float GetFloat(int id) { return m_numeros.TryGetValue(id, out float v) ? v : 0f; }

        public void SetInteger(string name, int value) { SetInteger(StringToHash(name), value); }
        public void SetInteger(int id, int value) { m_enteros.Poner(id, value); }

        public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }
        public void SetBool(int id, bool value) { m_bools.Poner(id, value); }
        public bool GetBool(string name) { return GetBool(StringToHash(name)); }
        public bool GetBool(int id) { return m_bools.TryGetValue(id, out bool v) && v; }

        public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }
        public void SetTrigger(int id) { if (!m_disparos.Contains(id)) m_disparos.Add(id); }
    }
}
