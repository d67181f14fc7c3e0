// Stand-in for Unity's AnimationPlayableOutput: the output of a playable graph into an Animator (source and weight kept).
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public struct AnimationPlayableOutput
    {
        private sealed class Salida
        {
            public PlayableGraph Grafo;
            public Animator Destino;
            public PlayableHandle Fuente;
            public float Peso = 1f;
        }

        private readonly Salida m_salida;

        private AnimationPlayableOutput(Salida salida) { m_salida = salida; }

        public static AnimationPlayableOutput Null { get { return default; } }

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            // The name argument is dropped here; Unity gives the created output that name.
            return new AnimationPlayableOutput(new Salida { Grafo = graph, Destino = target });
        }

        public void SetSourcePlayable<U>(U value) where U : struct, IPlayable { if (m_salida != null) m_salida.Fuente = value.GetHandle(); }

        public void SetWeight(float value) { if (m_salida != null) m_salida.Peso = value; }

        public float GetWeight() { return m_salida != null ? m_salida.Peso : 0f; }
    }
}
