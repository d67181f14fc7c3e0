// Stand-in for Unity's PlayableGraph: a graph of playables with connections, time mode and play state; nothing is evaluated.
namespace UnityEngine.Playables
{
    public struct PlayableGraph
    {
        internal sealed class Grafo
        {
            public string Nombre;
            public bool Destruido;
            public bool Reproduciendo;
            public DirectorUpdateMode Modo = DirectorUpdateMode.GameTime;
        }

        internal readonly Grafo m_grafo;

        private PlayableGraph(Grafo grafo) { m_grafo = grafo; }

        public static PlayableGraph Create() { return Create(null); }

        public static PlayableGraph Create(string name) { return new PlayableGraph(new Grafo { Nombre = name }); }

        public bool IsValid() { return m_grafo != null && !m_grafo.Destruido; }

        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (IsValid()) m_grafo.Modo = value; }

        public void Play() { if (IsValid()) m_grafo.Reproduciendo = true; }

        public void Stop() { if (IsValid()) m_grafo.Reproduciendo = false; }

        /// <summary>
        /// Unity's Destroy also destroys every playable the graph owns. Here only the graph is
        /// flagged, and its nodes and their connections are left as they are.
        /// </summary>
        public void Destroy() { if (m_grafo != null) { m_grafo.Destruido = true; m_grafo.Reproduciendo = false; } }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            PlayableHandle destino = destination.GetHandle();
            if (!IsValid() || !source.GetHandle().IsValid() || !destino.IsValid()) return false;
            var entradas = destino.m_nodo.Entradas;
            while (entradas.Count <= destinationInputPort) { entradas.Add(default); destino.m_nodo.Pesos.Add(0f); }
            if (entradas[destinationInputPort].IsValid()) return false;
            entradas[destinationInputPort] = source.GetHandle();
            return true;
        }

        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable
        {
            PlayableHandle h = input.GetHandle();
            if (h.m_nodo != null && inputPort >= 0 && inputPort < h.m_nodo.Entradas.Count) h.m_nodo.Entradas[inputPort] = default;
        }
    }
}
