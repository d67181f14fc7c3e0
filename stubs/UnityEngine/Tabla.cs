// Helper of the stand-in (not Unity API): a small key/value table kept in lists, so that Instantiate's copy gets its own table.
using System.Collections.Generic;

namespace UnityEngine
{
    internal sealed class Tabla<TClave, TValor>
    {
        private List<TClave> m_claves = new List<TClave>();
        private List<TValor> m_valores = new List<TValor>();

        public bool TryGetValue(TClave clave, out TValor valor)
        {
            int i = m_claves.IndexOf(clave);
            valor = i >= 0 ? m_valores[i] : default(TValor);
            return i >= 0;
        }

        public bool ContainsKey(TClave clave) { return m_claves.IndexOf(clave) >= 0; }

        public void Poner(TClave clave, TValor valor)
        {
            int i = m_claves.IndexOf(clave);
            if (i >= 0) m_valores[i] = valor;
            else
            {
                m_claves.Add(clave);
                m_valores.Add(valor);
            }
        }

        public void Clear()
        {
            m_claves.Clear();
            m_valores.Clear();
        }

        public void CopiarDe(Tabla<TClave, TValor> otra)
        {
            m_claves = new List<TClave>(otra.m_claves);
            m_valores = new List<TValor>(otra.m_valores);
        }
    }
}
