// Stand-in for Unity's AnimationMixerPlayable: mixes its inputs by weight (weights kept; nothing is evaluated).
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public struct AnimationMixerPlayable : IPlayable
    {
        private readonly PlayableHandle m_handle;

        private AnimationMixerPlayable(PlayableHandle handle) { m_handle = handle; }

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
        {
            return new AnimationMixerPlayable(PlayableHandle.Nuevo(graph, inputCount));
        }

        public PlayableHandle GetHandle() { return m_handle; }

        public bool IsValid() { return m_handle.IsValid(); }

        public Playable GetInput(int inputPort)
        {
            if (m_handle.m_nodo == null || inputPort < 0 || inputPort >= m_handle.m_nodo.Entradas.Count) return Playable.Null;
            return new Playable(m_handle.m_nodo.Entradas[inputPort]);
        }

        public void SetInputWeight(int inputIndex, float weight)
        {
            if (m_handle.m_nodo != null && inputIndex >= 0 && inputIndex < m_handle.m_nodo.Pesos.Count) m_handle.m_nodo.Pesos[inputIndex] = weight;
        }

        public void Destroy() { if (m_handle.m_nodo != null) m_handle.m_nodo.Destruido = true; }
    }
}
