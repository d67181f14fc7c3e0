// Stand-in for Unity's PlayableHandle: the node of a playable graph behind a playable (its inputs, weights, time; nothing is evaluated).
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public struct PlayableHandle
    {
        internal sealed class Nodo
        {
            public PlayableGraph.Grafo Grafo;
            public bool Destruido;
            public readonly List<PlayableHandle> Entradas = new List<PlayableHandle>();
            public readonly List<float> Pesos = new List<float>();
            public double Tiempo;
            public bool PieIK;
            public AnimationClip Clip;
        }

        internal readonly Nodo m_nodo;

        internal PlayableHandle(Nodo nodo) { m_nodo = nodo; }

        internal static PlayableHandle Nuevo(PlayableGraph grafo, int entradas)
        {
            var n = new Nodo { Grafo = grafo.m_grafo };
            for (int i = 0; i < entradas; i++) { n.Entradas.Add(default); n.Pesos.Add(0f); }
            return new PlayableHandle(n);
        }

        public bool IsValid() { return m_nodo != null && !m_nodo.Destruido && m_nodo.Grafo != null && !m_nodo.Grafo.Destruido; }

        public static PlayableHandle Null { get { return default; } }
    }
}
