// Stand-in for Unity's MonoBehaviour: a script component; its Awake/OnEnable/Start/Update/... are called by Bucle, plus coroutines and Invoke.
using System.Collections;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, this stub has no StartCoroutine or StopCoroutine taking a method name, no
    /// StopAllCoroutines and no static print.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_despierto;      // Awake ran
        internal bool m_habilitado;     // OnEnable ran and OnDisable not yet
        internal bool m_iniciado;       // Start ran
        internal int m_profundidadGui;  // GUI.depth this script set in its OnGUI
        private bool m_useGUILayout = true;

        public bool useGUILayout
        {
            get { return m_useGUILayout; }
            set { m_useGUILayout = value; }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A null routine gives null here, while Unity throws a NullReferenceException.
            if (routine == null) return null;
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutine.Iniciar(this, routine, null);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_dueno == this) routine.Detener();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in Bucle.Corrutinas.ToArray())
                if (c.m_dueno == this && c.m_rutina == routine) c.Detener();
        }

        public void Invoke(string methodName, float time) { Bucle.Invocar(this, methodName, time, -1f); }

        public void InvokeRepeating(string methodName, float time, float repeatRate) { Bucle.Invocar(this, methodName, time, repeatRate); }

        public void CancelInvoke() { Bucle.Invocaciones.RemoveAll(i => i.m_dueno == this); }

        public void CancelInvoke(string methodName) { Bucle.Invocaciones.RemoveAll(i => i.m_dueno == this && i.m_metodo == methodName); }

        public bool IsInvoking() { return Bucle.Invocaciones.Exists(i => i.m_dueno == this); }

        public bool IsInvoking(string methodName) { return Bucle.Invocaciones.Exists(i => i.m_dueno == this && i.m_metodo == methodName); }
    }
}
