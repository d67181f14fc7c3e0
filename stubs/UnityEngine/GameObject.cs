// Stand-in for Unity's GameObject: name, active state, layer, tag, its components and its place in the transform hierarchy.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal readonly List<Component> m_componentes = new List<Component>();
        internal Transform m_transform;
        internal bool m_activo = true;
        private int m_layer;
        private string m_tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            m_nombre = name ?? "";
            m_transform = new Transform();
            Adjuntar(m_transform);
            Bucle.Registrar(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components == null) return;
            foreach (Type t in components) AddComponent(t);
        }

        // Builds a blank GameObject for the cloner: no Transform, not registered yet.
        internal GameObject(bool paraClonar) { }

        internal void Adjuntar(Component c)
        {
            c.m_gameObject = this;
            m_componentes.Add(c);
        }

        public Transform transform { get { return m_transform; } }

        public GameObject gameObject { get { return this; } }

        public bool activeSelf { get { return m_activo; } }

        public bool activeInHierarchy
        {
            get
            {
                if (m_destruido) return false;
                for (Transform t = m_transform; t != null; t = t.m_padre)
                    if (!t.m_gameObject.m_activo) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activo == value) return;
            Bucle.CambiarJerarquia(this, () => m_activo = value);
        }

        public int layer
        {
            get { return m_layer; }
            // Any int is stored here; Unity accepts only layers 0 to 31 and logs an error for
            // others.
            set { m_layer = value; }
        }

        public string tag
        {
            get { return m_tag; }
            // Any string is taken as a tag in this stub, unlike Unity, which throws for a tag not
            // defined in the project; CompareTag likewise only compares strings here.
            set { m_tag = value ?? "Untagged"; }
        }

        public bool CompareTag(string tag) { return m_tag == tag; }

        // ---- components ----

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || m_destruido) return null;
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: " + componentType + " is not a component that can be added");
                return null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && GetComponent(r) == null && !r.IsAbstract) AddComponent(r);

            // No DisallowMultipleComponent check is made, so a second copy of such a component is
            // added here, where Unity refuses it.
            Component c = (Component)Activator.CreateInstance(componentType, true);
            if (c is Transform nueva)
            {
                // A RectTransform replaces the plain Transform, keeping its place in the hierarchy.
                if (m_transform is RectTransform || m_transform == null || !(nueva is RectTransform)) return m_transform;
                m_transform.Reemplazar(nueva);
                m_componentes[m_componentes.IndexOf(m_transform)] = nueva;
                nueva.m_gameObject = this;
                m_transform = nueva;
                return nueva;
            }
            Adjuntar(c);
            Bucle.Nuevo(c);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            if (type == null) return null;
            foreach (Component c in m_componentes)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_componentes)
                for (Type t = c.GetType(); t != null; t = t.BaseType)
                    if (t.Name == type) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var lista = new List<T>();
            GetComponents(lista);
            return lista.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_componentes)
                if (c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (Component c in Descendientes(type, includeInactive)) return c;
            return null;
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var lista = new List<Component>();
            foreach (Component c in Descendientes(type, includeInactive)) lista.Add(c);
            return lista.ToArray();
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var lista = new List<T>();
            GetComponentsInChildren(includeInactive, lista);
            return lista.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            foreach (Component c in Descendientes(typeof(T), includeInactive)) results.Add((T)(object)c);
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive) { return (T)(object)GetComponentInParent(typeof(T), includeInactive); }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            foreach (Component c in Ascendientes(type, includeInactive)) return c;
            return null;
        }

        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var lista = new List<T>();
            foreach (Component c in Ascendientes(typeof(T), includeInactive)) lista.Add((T)(object)c);
            return lista.ToArray();
        }

        internal IEnumerable<Component> Descendientes(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in m_componentes.ToArray())
                if (type.IsInstanceOfType(c)) yield return c;
            foreach (Transform h in m_transform.m_hijos.ToArray())
                foreach (Component c in h.m_gameObject.Descendientes(type, includeInactive))
                    yield return c;
        }

        internal IEnumerable<Component> Ascendientes(Type type, bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_padre)
            {
                GameObject go = t.m_gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.m_componentes.ToArray())
                    if (type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---- statics ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string[] partes = name.TrimStart('/').Split('/');
            foreach (GameObject go in Bucle.Objetos.ToArray())
            {
                if (go.m_destruido || go.m_nombre != partes[partes.Length - 1] || !go.activeInHierarchy) continue;
                Transform t = go.m_transform;
                bool ok = true;
                for (int i = partes.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.m_padre;
                    ok = t != null && t.m_gameObject.m_nombre == partes[i];
                }
                if (ok && name.StartsWith("/") && t.m_padre != null) ok = false;
                if (ok) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh malla = Primitivas.Malla(type);
            go.AddComponent<MeshFilter>().sharedMesh = malla;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = malla; break;
            }
            return go;
        }
    }
}
