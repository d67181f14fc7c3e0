// Stand-in for Unity's UnityEvent: the listeners added at run time, called in order by Invoke.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// There are no RemoveListener or serialized listeners here, unlike Unity's UnityEvent.
    /// </summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> m_llamadas = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_llamadas.Add(call);

        public void Invoke()
        {
            foreach (UnityAction llamada in m_llamadas.ToArray())
                llamada();
        }
    }
}
