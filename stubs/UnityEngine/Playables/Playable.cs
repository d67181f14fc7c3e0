// Stand-in for Unity's Playable: a generic node of a playable graph.
namespace UnityEngine.Playables
{
    public struct Playable : IPlayable
    {
        private readonly PlayableHandle m_handle;

        internal Playable(PlayableHandle handle) { m_handle = handle; }

        public static Playable Null { get { return default; } }

        public PlayableHandle GetHandle() { return m_handle; }

        public bool IsValid() { return m_handle.IsValid(); }

        public void Destroy()
        {
            if (m_handle.m_nodo != null) m_handle.m_nodo.Destruido = true;
        }
    }
}
