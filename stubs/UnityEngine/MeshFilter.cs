// Stand-in for Unity's MeshFilter: holds the mesh a MeshRenderer shows.
namespace UnityEngine
{
    public class MeshFilter : Component
    {
        private Mesh m_malla;
        [System.NonSerialized]
        private bool m_instanciada;

        public Mesh sharedMesh
        {
            get { return m_malla; }
            set { m_malla = value; m_instanciada = false; }
        }

        // Como Unity: la primera lectura copia la malla compartida para este filtro.
        public Mesh mesh
        {
            get
            {
                // With no mesh assigned this stub gives null, while Unity creates a new mesh and
                // assigns it.
                if (m_malla is null) return null;
                if (!m_instanciada)
                {
                    Mesh copia = Instantiate(m_malla);
                    copia.name = m_malla.name + " Instance";
                    m_malla = copia;
                    m_instanciada = true;
                }
                return m_malla;
            }
            set { sharedMesh = value; }
        }
    }
}
