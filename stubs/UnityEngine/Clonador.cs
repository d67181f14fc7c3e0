// Object.Instantiate's work (our own helper): copies a hierarchy or an asset as Unity's serializer does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Clonador
    {
        private const int ProfundidadMaxima = 10; // Unity's serializer stops nesting plain classes at depth 10
        private static readonly Dictionary<Type, FieldInfo[]> s_campos = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> s_serializables = new Dictionary<Type, bool>();
        private static readonly Assembly s_motor = typeof(Object).Assembly;
        private static readonly object s_noCopiar = new object();

        internal static Object Clonar(Object original, Transform padre, bool mundo, Vector3? pos, Quaternion? rot)
        {
            if (original is null || original.m_destruido)
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.m_gameObject;
            if (go == null) return ClonarAsset(original);

            var mapa = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pares = new List<KeyValuePair<Component, Component>>();
            var arbol = new List<GameObject>();
            GameObject copia = CopiarArbol(go, null, mapa, pares, arbol);
            foreach (var par in pares) CopiarCampos(par.Key, par.Value, mapa);
            copia.m_nombre = go.m_nombre + "(Clone)";

            Transform t = copia.m_transform, o = go.m_transform;
            if (padre != null)
            {
                t.m_padre = padre;
                padre.m_hijos.Add(t);
            }
            if (pos.HasValue)
            {
                t.position = pos.Value;
                t.rotation = rot.Value;
            }
            else if (padre == null || mundo)
            {
                t.position = o.position;
                t.rotation = o.rotation;
            }

            // Awake and OnEnable, once the whole copy is in place.
            foreach (GameObject g in arbol)
                foreach (Component c in g.m_componentes.ToArray())
                    if (!c.m_destruido) Bucle.Nuevo(c);

            return mapa[original];
        }

        private static GameObject CopiarArbol(GameObject src, Transform padre, Dictionary<Object, Object> mapa, List<KeyValuePair<Component, Component>> pares, List<GameObject> arbol)
        {
            var dst = new GameObject(true)
            {
                m_nombre = src.m_nombre,
                m_activo = src.m_activo,
                layer = src.layer,
                tag = src.tag
            };
            dst.hideFlags = src.hideFlags;
            mapa[src] = dst;
            arbol.Add(dst);
            foreach (Component c in src.m_componentes)
            {
                if (c.m_destruido) continue;
                var n = (Component)Crear(c.GetType());
                dst.Adjuntar(n);
                mapa[c] = n;
                if (c is Behaviour b) ((Behaviour)n).m_enabled = b.m_enabled;
                if (c is Transform ts)
                {
                    var td = (Transform)n;
                    dst.m_transform = td;
                    td.m_pos = ts.m_pos;
                    td.m_rot = ts.m_rot;
                    td.m_escala = ts.m_escala;
                    if (padre != null)
                    {
                        td.m_padre = padre;
                        padre.m_hijos.Add(td);
                    }
                }
                pares.Add(new KeyValuePair<Component, Component>(c, n));
            }
            Bucle.Registrar(dst);
            foreach (Transform h in src.m_transform.m_hijos)
                CopiarArbol(h.m_gameObject, dst.m_transform, mapa, pares, arbol);
            return dst;
        }

        private static Object ClonarAsset(Object original)
        {
            Object copia;
            var mapa = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (original.GetType().Assembly == s_motor)
            {
                copia = original.CopiaSuperficial();
                copia.m_destruido = false;
                copia.m_porDestruir = false;
                copia.Inicializar();
                mapa[original] = copia;
                foreach (FieldInfo f in Campos(original.GetType()))
                {
                    object v = Copiar(f.GetValue(original), f.FieldType, mapa, 0, true);
                    if (v != s_noCopiar) f.SetValue(copia, v);
                }
            }
            else
            {
                copia = (Object)Crear(original.GetType());
                mapa[original] = copia;
                CopiarCampos(original, copia, mapa);
            }
            copia.m_nombre = original.m_nombre + "(Clone)";
            copia.hideFlags = original.hideFlags;
            if (copia is ScriptableObject so && original.GetType().Assembly != s_motor) ScriptableObject.Despertar(so);
            return copia;
        }

        private static object Crear(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            object o = RuntimeHelpers.GetUninitializedObject(t);
            if (o is Object u) u.Inicializar();
            return o;
        }

        private static void CopiarCampos(object src, object dst, Dictionary<Object, Object> mapa)
        {
            foreach (FieldInfo f in Campos(src.GetType()))
            {
                object v = Copiar(f.GetValue(src), f.FieldType, mapa, 0, f.DeclaringType.Assembly == s_motor);
                if (v != s_noCopiar) f.SetValue(dst, v);
            }
        }

        /// <summary>The fields the serializer keeps: for scripts the public and [SerializeField] ones of serializable types;
        /// for the engine's own types (built-in components, assets) all their state.</summary>
        internal static FieldInfo[] Campos(Type tipo)
        {
            lock (s_campos)
            {
                if (s_campos.TryGetValue(tipo, out FieldInfo[] r)) return r;
                var lista = new List<FieldInfo>();
                const BindingFlags b = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = tipo; t != null && t != typeof(object); t = t.BaseType)
                {
                    if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
                        || t == typeof(Transform) || t == typeof(ScriptableObject))
                        continue;
                    foreach (FieldInfo f in t.GetFields(b))
                    {
                        if (f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        if (t.Assembly == s_motor)
                        {
                            lista.Add(f);
                            continue;
                        }
                        bool marcado = f.IsDefined(typeof(SerializeField), true);
                        if (!marcado && (!f.IsPublic || f.IsInitOnly)) continue;
                        if (!marcado && f.IsInitOnly) continue;
                        if (!Serializable(f.FieldType)) continue;
                        lista.Add(f);
                    }
                }
                r = lista.ToArray();
                s_campos[tipo] = r;
                return r;
            }
        }

        private static bool Serializable(Type t)
        {
            lock (s_serializables)
            {
                if (s_serializables.TryGetValue(t, out bool r)) return r;
                s_serializables[t] = false; // guards against recursion
                r = CalcularSerializable(t);
                s_serializables[t] = r;
                return r;
            }
        }

        private static bool CalcularSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            // Unlike Unity, which skips nested containers such as List<List<int>> or int[][],
            // nested lists and jagged arrays count as serializable here whenever their innermost
            // element type does.
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsInterface || t.IsPointer || t == typeof(object) || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Assembly == s_motor) return true;
            if (t.IsAbstract || t.IsGenericTypeDefinition) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        /// <summary>The copy of one field value: scene references remapped, assets shared, plain data copied deeply.</summary>
        private static object Copiar(object v, Type declarado, Dictionary<Object, Object> mapa, int prof, bool motor)
        {
            if (v == null) return null;
            if (v is Object o) return mapa.TryGetValue(o, out Object c) ? c : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (prof > ProfundidadMaxima) return t.IsValueType ? v : null;
            if (v is Array a)
            {
                Type e = t.GetElementType();
                var n = Array.CreateInstance(e, a.Length);
                for (int i = 0; i < a.Length; i++)
                {
                    object x = Copiar(a.GetValue(i), e, mapa, prof + 1, motor);
                    n.SetValue(x == s_noCopiar ? null : x, i);
                }
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type e = t.GetGenericArguments()[0];
                var n = (IList)Activator.CreateInstance(t, ((IList)v).Count);
                foreach (object x in (IList)v)
                {
                    object y = Copiar(x, e, mapa, prof + 1, motor);
                    n.Add(y == s_noCopiar ? null : y);
                }
                return n;
            }
            if (t.Assembly == s_motor)
            {
                if (t.IsValueType) return v;
                // engine data classes (GUIStyle, AnimationCurve...): their whole state
                object n = Crear(t);
                foreach (FieldInfo f in Campos(t))
                {
                    object y = Copiar(f.GetValue(v), f.FieldType, mapa, prof + 1, true);
                    if (y != s_noCopiar) f.SetValue(n, y);
                }
                return n;
            }
            if (Serializable(t))
            {
                object n = t.IsValueType ? v : Crear(t); // a boxed struct read from a field is already a copy
                foreach (FieldInfo f in Campos(t))
                {
                    object y = Copiar(f.GetValue(v), f.FieldType, mapa, prof + 1, false);
                    if (y != s_noCopiar) f.SetValue(n, y);
                }
                return n;
            }
            return motor ? v : s_noCopiar;
        }
    }
}
