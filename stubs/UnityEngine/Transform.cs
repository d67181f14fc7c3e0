// Stand-in for Unity's Transform: local position/rotation/scale, the parent/children hierarchy and the world-space math through it.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_padre;
        internal readonly List<Transform> m_hijos = new List<Transform>();
        internal Vector3 m_pos = Vector3.zero;
        internal Quaternion m_rot = Quaternion.identity;
        internal Vector3 m_escala = Vector3.one;

        internal Transform() { }

        // A RectTransform takes this one's place in the hierarchy.
        internal void Reemplazar(Transform nueva)
        {
            nueva.m_pos = m_pos;
            nueva.m_rot = m_rot;
            nueva.m_escala = m_escala;
            nueva.m_padre = m_padre;
            if (m_padre != null) m_padre.m_hijos[m_padre.m_hijos.IndexOf(this)] = nueva;
            foreach (Transform h in m_hijos)
            {
                h.m_padre = nueva;
                nueva.m_hijos.Add(h);
            }
            m_hijos.Clear();
            m_padre = null;
            m_destruido = true;
        }

        // ---- local ----

        public Vector3 localPosition
        {
            get { return m_pos; }
            set { m_pos = value; }
        }

        public Quaternion localRotation
        {
            get { return m_rot; }
            set { m_rot = value.normalized; }
        }

        public Vector3 localScale
        {
            get { return m_escala; }
            set { m_escala = value; }
        }

        // ---- world ----

        public Vector3 position
        {
            get { return m_padre == null ? m_pos : m_padre.TransformPoint(m_pos); }
            set { m_pos = m_padre == null ? value : m_padre.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_padre == null ? m_rot : m_padre.rotation * m_rot; }
            set { m_rot = (m_padre == null ? value : Quaternion.Inverse(m_padre.rotation) * value).normalized; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        /// <summary>
        /// Multiplies the scales up the chain and ignores rotation, and SetParent keeps scale by
        /// this same product. Unity reads lossyScale from the world matrix, so a rotated child
        /// under an unevenly scaled parent can get other values there.
        /// </summary>
        public Vector3 lossyScale
        {
            get { return m_padre == null ? m_escala : Vector3.Scale(m_padre.lossyScale, m_escala); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
            set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
            set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_pos, m_rot, m_escala);
                return m_padre == null ? local : m_padre.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 r = m_rot * Vector3.Scale(m_escala, position) + m_pos;
            return m_padre == null ? r : m_padre.TransformPoint(r);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (m_padre != null) position = m_padre.InverseTransformPoint(position);
            return Dividir(Quaternion.Inverse(m_rot) * (position - m_pos), m_escala);
        }

        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }

        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 r = m_rot * Vector3.Scale(m_escala, vector);
            return m_padre == null ? r : m_padre.TransformVector(r);
        }

        private static Vector3 Dividir(Vector3 v, Vector3 escala)
        {
            return new Vector3(escala.x != 0f ? v.x / escala.x : 0f, escala.y != 0f ? v.y / escala.y : 0f, escala.z != 0f ? v.z / escala.z : 0f);
        }

        public void Translate(Vector3 translation) { Translate(translation, Space.Self); }

        public void Translate(Vector3 translation, Space relativeTo)
        {
            position += relativeTo == Space.World ? translation : TransformDirection(translation);
        }

        /// <summary>
        /// This overload is private here, and there is no Rotate(Vector3) or axis-angle overload.
        /// Unity has Rotate(Vector3 eulers, Space) public and offers both of those as well.
        /// </summary>
        private void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_rot * q;
            else rotation = q * rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) { Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self); }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) { Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo); }

        public void LookAt(Transform target) { if (target != null) LookAt(target.position, Vector3.up); }

        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(dir, worldUp);
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get { return m_padre; }
            set { SetParent(value, true); }
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_padre) return;
            for (Transform t = parent; t != null; t = t.m_padre)
                if (t == this) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 escala = lossyScale;
            Bucle.CambiarJerarquia(m_gameObject, () =>
            {
                if (m_padre != null) m_padre.m_hijos.Remove(this);
                m_padre = parent;
                if (parent != null) parent.m_hijos.Add(this);
            });
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 pe = m_padre == null ? Vector3.one : m_padre.lossyScale;
                m_escala = Dividir(escala, pe);
            }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_padre != null) t = t.m_padre;
                return t;
            }
        }

        /// <summary>True for the transform itself and for any transform under it.</summary>
        public bool IsChildOf(Transform padre)
        {
            for (Transform t = this; t != null; t = t.m_padre)
                if (t == padre) return true;
            return false;
        }

        public int childCount { get { return m_hijos.Count; } }

        /// <summary>
        /// A bad index throws ArgumentOutOfRangeException from the list here, while Unity throws a
        /// UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) { return m_hijos[index]; }

        /// <summary>
        /// Any root gives 0 here, and SetSiblingIndex leaves roots alone. In Unity, root objects
        /// keep their own order within their scene.
        /// </summary>
        public int GetSiblingIndex() { return m_padre == null ? 0 : m_padre.m_hijos.IndexOf(this); }

        public void SetSiblingIndex(int index)
        {
            if (m_padre == null) return;
            List<Transform> h = m_padre.m_hijos;
            h.Remove(this);
            h.Insert(System.Math.Max(0, System.Math.Min(index, h.Count)), this);
        }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }

        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        /// <summary>The child with that name; a path "a/b" goes down through children.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string parte in n.Split('/'))
            {
                if (parte.Length == 0) continue;
                Transform hallado = null;
                foreach (Transform h in t.m_hijos)
                    if (h.m_gameObject.m_nombre == parte) { hallado = h; break; }
                if (hallado == null) return null;
                t = hallado;
            }
            return t;
        }

        public IEnumerator GetEnumerator() { return m_hijos.ToArray().GetEnumerator(); }
    }
}
