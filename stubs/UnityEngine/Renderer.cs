// Stand-in for Unity's Renderer: keeps enabled, materials (shared and instanced), shadows; draws nothing.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool m_activo = true;
        private Material[] m_materiales = new Material[0];
        // Qué ranuras ya tienen su copia propia (Renderer.material instancia una vez, como Unity); una copia por Instantiate no las hereda.
        [System.NonSerialized]
        private bool[] m_instanciados = new bool[0];

        public bool enabled
        {
            get { return m_activo; }
            set { m_activo = value; }
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        // Lo que SetPropertyBlock dejó en este renderer (una copia, como Unity).
        [System.NonSerialized]
        private MaterialPropertyBlock m_bloque;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_bloque = null; return; }
            if (m_bloque == null) m_bloque = new MaterialPropertyBlock();
            properties.CopiarA(m_bloque);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) return;
            if (m_bloque != null) m_bloque.CopiarA(dest); else dest.Clear();
        }

        public Matrix4x4 localToWorldMatrix { get { return transform.localToWorldMatrix; } }

        public Material sharedMaterial
        {
            get { return m_materiales.Length > 0 ? m_materiales[0] : null; }
            set
            {
                if (m_materiales.Length == 0) sharedMaterials = new[] { value };
                else
                {
                    m_materiales[0] = value;
                    if (m_instanciados.Length > 0) m_instanciados[0] = false;
                }
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_materiales.Clone(); }
            set
            {
                m_materiales = value != null ? (Material[])value.Clone() : new Material[0];
                m_instanciados = new bool[m_materiales.Length];
            }
        }

        public Material material
        {
            get
            {
                if (m_materiales.Length == 0) return null;
                Instanciar(0);
                return m_materiales[0];
            }
            set { sharedMaterial = value; }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_materiales.Length; i++) Instanciar(i);
                return (Material[])m_materiales.Clone();
            }
            set { sharedMaterials = value; }
        }

        private void Instanciar(int i)
        {
            if (m_instanciados.Length != m_materiales.Length) System.Array.Resize(ref m_instanciados, m_materiales.Length);
            if (m_instanciados[i] || m_materiales[i] is null) return;
            Material copia = new Material(m_materiales[i]);
            copia.name = m_materiales[i].name + " (Instance)";
            m_materiales[i] = copia;
            m_instanciados[i] = true;
        }

        // Caja en ejes locales de lo que dibuja; null si no tiene geometría propia.
        internal virtual Bounds? LimitesLocales() { return null; }

        // Transform cuyos ejes son los de LimitesLocales.
        internal virtual Transform TransformDeLimites() { return transform; }

        // Caja en mundo: la local llevada por el transform (las 8 esquinas), o un punto en la posición.
        public Bounds bounds
        {
            get
            {
                Transform t = TransformDeLimites();
                Bounds? local = LimitesLocales();
                if (t == null) return local ?? new Bounds();
                if (local == null) return new Bounds(t.position, Vector3.zero);
                return Limites.AMundo(local.Value, t.localToWorldMatrix);
            }
        }
    }
}
