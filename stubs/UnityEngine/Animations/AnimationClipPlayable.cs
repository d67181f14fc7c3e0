// Stand-in for Unity's AnimationClipPlayable: one clip in a playable graph (time and foot IK kept; nothing is evaluated).
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable
    {
        private readonly PlayableHandle m_handle;

        private AnimationClipPlayable(PlayableHandle handle) { m_handle = handle; }

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            PlayableHandle h = PlayableHandle.Nuevo(graph, 0);
            h.m_nodo.Clip = clip;
            return new AnimationClipPlayable(h);
        }

        public PlayableHandle GetHandle() { return m_handle; }

        public bool IsValid() { return m_handle.IsValid(); }

        public void SetTime(double value) { if (m_handle.m_nodo != null) m_handle.m_nodo.Tiempo = value; }

        public double GetTime() { return m_handle.m_nodo != null ? m_handle.m_nodo.Tiempo : 0d; }

        /// <summary>
        /// The value is only stored and nothing reads it here; Unity uses it to apply foot IK when
        /// a humanoid clip is evaluated.
        /// </summary>
        public void SetApplyFootIK(bool value) { if (m_handle.m_nodo != null) m_handle.m_nodo.PieIK = value; }

        public void Destroy() { if (m_handle.m_nodo != null) m_handle.m_nodo.Destruido = true; }
    }
}
