// Stand-in for Unity's Object: identity, name, Unity's null (destroyed objects equal null), Destroy, Instantiate, Find.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int s_siguienteId;
        // Every Object alive (held weakly: assets stay while someone holds them), for Resources.FindObjectsOfTypeAll.
        internal static readonly ConditionalWeakTable<Object, object> s_todos = new ConditionalWeakTable<Object, object>();

        internal int m_id;
        internal string m_nombre = "";
        internal bool m_destruido;
        internal bool m_porDestruir;
        internal bool m_persistente;
        private HideFlags m_hideFlags;

        public Object()
        {
            Inicializar();
        }

        internal static int NuevoId() { return -Interlocked.Increment(ref s_siguienteId); }

        // Identity and registry; also for objects built without running a constructor.
        internal void Inicializar()
        {
            m_id = NuevoId();
            if (m_nombre == null) m_nombre = "";
            s_todos.AddOrUpdate(this, null);
        }

        public string name
        {
            get
            {
                if (this is Component c) return c.gameObject != null ? c.gameObject.m_nombre : m_nombre;
                return m_nombre;
            }
            set
            {
                if (this is Component c && c.gameObject != null) c.gameObject.m_nombre = value ?? "";
                else m_nombre = value ?? "";
            }
        }

        public HideFlags hideFlags
        {
            get { return m_hideFlags; }
            set { m_hideFlags = value; }
        }

        public int GetInstanceID() { return m_id; }

        public override int GetHashCode() { return m_id; }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o is null && other != null) return false;
            return Comparar(this, o);
        }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        private static bool Comparar(Object a, Object b)
        {
            bool aNulo = a is null || a.m_destruido;
            bool bNulo = b is null || b.m_destruido;
            if (aNulo && bNulo) return true;
            if (aNulo || bNulo) return false;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) { return Comparar(x, y); }
        public static bool operator !=(Object x, Object y) { return !Comparar(x, y); }
        public static implicit operator bool(Object exists) { return !(exists is null) && !exists.m_destruido; }

        internal Object CopiaSuperficial() { return (Object)MemberwiseClone(); }

        // ---- Destroy ----

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_destruido) return;
            Bucle.DestruirDespues(obj, t);
        }

        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so any object not yet destroyed goes
        /// straight to Bucle.DestruirYa. Unity refuses, with an error, to destroy an asset unless
        /// this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj is null || obj.m_destruido) return;
            Bucle.DestruirYa(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is null) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A GameObject or component below the root marks its root as persistent here. Unity
            // instead warns that DontDestroyOnLoad only works on root GameObjects and their
            // components, and it leaves such an object alone.
            if (go != null) go.transform.root.gameObject.m_persistente = true;
            else target.m_persistente = true;
        }

        // ---- Instantiate ----

        public static Object Instantiate(Object original) { return Clonador.Clonar(original, null, false, null, null); }
        public static Object Instantiate(Object original, Transform parent) { return Instantiate(original, parent, false); }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) { return Clonador.Clonar(original, parent, instantiateInWorldSpace, null, null); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Clonador.Clonar(original, null, true, position, rotation); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) { return Clonador.Clonar(original, parent, true, position, rotation); }

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Instantiate((Object)original, parent, worldPositionStays); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Instantiate((Object)original, position, rotation); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)Instantiate((Object)original, position, rotation, parent); }

        // ---- Find ----

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Bucle.Buscar(typeof(T), false)) return (T)o;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var lista = new List<T>();
            foreach (Object o in Bucle.Buscar(typeof(T), false)) lista.Add((T)o);
            return lista.ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var lista = new List<T>();
            foreach (Object o in Bucle.Buscar(typeof(T), false)) lista.Add((T)o);
            if (sortMode == FindObjectsSortMode.InstanceID) lista.Sort((a, b) => a.m_id.CompareTo(b.m_id));
            return lista.ToArray();
        }
    }
}
