// The engine's frame loop (our own, no Unity API): holds the live objects and runs one frame as Unity's player loop does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Bucle
    {
        internal static readonly List<GameObject> Objetos = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Comportamientos = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Corrutinas = new List<Coroutine>();
        internal static readonly List<Invocacion> Invocaciones = new List<Invocacion>();
        private static readonly List<Object> s_porDestruir = new List<Object>();
        private static readonly List<KeyValuePair<Object, float>> s_diferidos = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_metodos = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> s_ordenes = new Dictionary<Type, int>();
        private const int MaxPasosFijos = 17; // Unity caps a frame at maximumDeltaTime (1/3 s) of fixed steps

        internal sealed class Invocacion
        {
            internal MonoBehaviour m_dueno;
            internal string m_metodo;
            internal float m_hora;
            internal float m_repetir;
        }

        /// <summary>Runs one frame of dt seconds as Unity does.</summary>
        public static void Fotograma(float dt)
        {
            if (dt < 0f) dt = 0f;
            Time.Avanzar(dt);
            Teclado.InicioFotograma();

            // Start, for every script enabled and not started yet (also those added by other Starts).
            for (int vuelta = 0; vuelta < 10; vuelta++)
            {
                bool alguno = false;
                foreach (MonoBehaviour mb in Instantanea())
                {
                    if (mb.m_iniciado || mb.m_destruido || !mb.isActiveAndEnabled) continue;
                    mb.m_iniciado = true;
                    alguno = true;
                    object r = Llamar(mb, "Start");
                    if (r is IEnumerator e) mb.StartCoroutine(e);
                }
                if (!alguno) break;
            }

            // FixedUpdate steps, then the coroutines waiting for them.
            int pasos = 0;
            while (Time.s_fixedTime + Time.s_fixedDeltaTime <= Time.s_time && pasos < MaxPasosFijos)
            {
                pasos++;
                Time.s_fixedTime += Time.s_fixedDeltaTime;
                Time.s_enFijo = true;
                try { Cada("FixedUpdate"); }
                finally { Time.s_enFijo = false; }
                foreach (Coroutine c in Corrutinas.ToArray())
                    if (!c.m_terminada && c.m_espera == Coroutine.Espera.Fijo) c.Avanzar();
            }
            if (pasos == MaxPasosFijos) Time.s_fixedTime = Time.s_time;

            Cada("Update");

            // Invoke / InvokeRepeating.
            foreach (Invocacion i in Invocaciones.ToArray())
            {
                if (!Invocaciones.Contains(i)) continue;
                if (i.m_dueno == null) { Invocaciones.Remove(i); continue; }
                if (Time.s_time < i.m_hora) continue;
                if (i.m_repetir > 0f) i.m_hora += i.m_repetir;
                else Invocaciones.Remove(i);
                MethodInfo m = Metodo(i.m_dueno.GetType(), i.m_metodo);
                if (m == null)
                {
                    Debug.LogError("Trying to Invoke method: " + i.m_dueno.GetType().Name + "." + i.m_metodo + " couldn't be called.");
                    continue;
                }
                Invocar(m, i.m_dueno);
            }

            // Coroutines: yield null, WaitForSeconds, custom yields.
            foreach (Coroutine c in Corrutinas.ToArray())
                if (c.Lista()) c.Avanzar();

            Cada("LateUpdate");

            // OnGUI passes.
            var conGui = new List<MonoBehaviour>();
            foreach (MonoBehaviour mb in Comportamientos.ToArray())
                if (mb.m_iniciado && !mb.m_destruido && mb.isActiveAndEnabled && Metodo(mb.GetType(), "OnGUI") != null) conGui.Add(mb);
            Pantalla.Dibujar(conGui);

            // WaitForEndOfFrame.
            foreach (Coroutine c in Corrutinas.ToArray())
                if (!c.m_terminada && c.m_espera == Coroutine.Espera.FinFotograma) c.Avanzar();

            // Destroys due this frame.
            foreach (var d in s_diferidos.ToArray())
            {
                if (Time.s_time < d.Value) continue;
                s_diferidos.Remove(d);
                if (!d.Key.m_destruido) s_porDestruir.Add(d.Key);
            }
            DestruirPendientes();

            Comportamientos.RemoveAll(mb => mb.m_destruido);
            Teclado.FinFotograma();
        }

        /// <summary>The scripts in the order Unity runs them: by [DefaultExecutionOrder], then as they were added.</summary>
        private static MonoBehaviour[] Instantanea()
        {
            MonoBehaviour[] todos = Comportamientos.ToArray();
            var ordenes = new int[todos.Length];
            bool alguno = false;
            for (int i = 0; i < todos.Length; i++)
            {
                ordenes[i] = Orden(todos[i].GetType());
                alguno |= ordenes[i] != 0;
            }
            if (!alguno) return todos;
            var indices = new int[todos.Length];
            for (int i = 0; i < indices.Length; i++) indices[i] = i;
            Array.Sort(indices, (a, b) => ordenes[a] != ordenes[b] ? ordenes[a].CompareTo(ordenes[b]) : a.CompareTo(b));
            var r = new MonoBehaviour[todos.Length];
            for (int i = 0; i < r.Length; i++) r[i] = todos[indices[i]];
            return r;
        }

        private static int Orden(Type t)
        {
            if (s_ordenes.TryGetValue(t, out int o)) return o;
            // Only the DefaultExecutionOrder attribute is read here, inherited ones included.
            // Unity also applies the order set in the project's Script Execution Order settings.
            var a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            o = a != null ? a.order : 0;
            s_ordenes[t] = o;
            return o;
        }

        private static void Cada(string metodo)
        {
            foreach (MonoBehaviour mb in Instantanea())
            {
                if (!mb.m_iniciado || mb.m_destruido || !mb.isActiveAndEnabled) continue;
                Llamar(mb, metodo);
            }
        }

        // ---- script callbacks ----

        /// <summary>The parameterless instance method of that name (any access), the most derived one.</summary>
        internal static MethodInfo Metodo(Type tipo, string nombre)
        {
            var clave = (tipo, nombre);
            if (s_metodos.TryGetValue(clave, out MethodInfo m)) return m;
            const BindingFlags b = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = tipo; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethod(nombre, b, null, Type.EmptyTypes, null);
                if (m != null && !m.IsGenericMethodDefinition) break;
                m = null;
            }
            s_metodos[clave] = m;
            return m;
        }

        internal static object Llamar(Object o, string nombre)
        {
            MethodInfo m = Metodo(o.GetType(), nombre);
            return m == null ? null : Invocar(m, o);
        }

        private static object Invocar(MethodInfo m, Object o)
        {
            try
            {
                return m.Invoke(o, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, o);
            }
            return null;
        }

        internal static void Invocar(MonoBehaviour mb, string metodo, float tiempo, float repetir)
        {
            Invocaciones.Add(new Invocacion { m_dueno = mb, m_metodo = metodo, m_hora = Time.s_time + Math.Max(0f, tiempo), m_repetir = repetir });
        }

        internal static void Registrar(GameObject go) { Objetos.Add(go); }

        internal static void Nuevo(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                Comportamientos.Add(mb);
                Refrescar(mb);
            }
        }

        /// <summary>Brings a script's Awake/OnEnable/OnDisable up to date with its GameObject's and its own state.</summary>
        internal static void Refrescar(MonoBehaviour mb)
        {
            if (mb.m_destruido || mb.m_gameObject == null) return;
            bool activo = mb.m_gameObject.activeInHierarchy;
            if (activo && !mb.m_despierto)
            {
                mb.m_despierto = true;
                Llamar(mb, "Awake");
                if (mb.m_destruido) return;
                activo = mb.m_gameObject.activeInHierarchy;
            }
            bool corre = activo && mb.m_enabled && mb.m_despierto;
            if (corre && !mb.m_habilitado)
            {
                mb.m_habilitado = true;
                Llamar(mb, "OnEnable");
            }
            else if (!corre && mb.m_habilitado)
            {
                mb.m_habilitado = false;
                Llamar(mb, "OnDisable");
            }
            if (!activo)
                foreach (Coroutine c in Corrutinas.ToArray())
                    if (c.m_dueno == mb) c.Detener();
        }

        /// <summary>Applies a change that may turn GameObjects on or off in the hierarchy, then runs the callbacks.</summary>
        internal static void CambiarJerarquia(GameObject raiz, Action cambio)
        {
            var arbol = new List<GameObject>();
            Arbol(raiz, arbol);
            var antes = new bool[arbol.Count];
            for (int i = 0; i < arbol.Count; i++) antes[i] = arbol[i].activeInHierarchy;
            cambio();
            for (int i = 0; i < arbol.Count; i++)
            {
                GameObject go = arbol[i];
                if (go.m_destruido || go.activeInHierarchy == antes[i]) continue;
                foreach (Component c in go.m_componentes.ToArray())
                    if (c is MonoBehaviour mb) Refrescar(mb);
            }
        }

        internal static void Arbol(GameObject go, List<GameObject> lista)
        {
            lista.Add(go);
            foreach (Transform h in go.m_transform.m_hijos.ToArray()) Arbol(h.m_gameObject, lista);
        }

        // ---- destroy ----

        internal static void DestruirDespues(Object o, float t)
        {
            if (t > 0f)
            {
                s_diferidos.Add(new KeyValuePair<Object, float>(o, Time.s_time + t));
                return;
            }
            if (o.m_porDestruir) return;
            o.m_porDestruir = true;
            s_porDestruir.Add(o);
        }

        private static void DestruirPendientes()
        {
            for (int vuelta = 0; vuelta < 100 && s_porDestruir.Count > 0; vuelta++)
            {
                Object[] lote = s_porDestruir.ToArray();
                s_porDestruir.Clear();
                foreach (Object o in lote) DestruirYa(o);
            }
        }

        internal static void DestruirYa(Object o)
        {
            if (o.m_destruido) return;
            switch (o)
            {
                case GameObject go:
                    DestruirGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    t.m_porDestruir = false;
                    break;
                case Component c:
                    if (c is MonoBehaviour mb) Apagar(mb);
                    if (c is MonoBehaviour mb2 && mb2.m_despierto) Llamar(mb2, "OnDestroy");
                    c.m_destruido = true;
                    c.m_gameObject?.m_componentes.Remove(c);
                    break;
                case ScriptableObject so:
                    Llamar(so, "OnDisable");
                    Llamar(so, "OnDestroy");
                    so.m_destruido = true;
                    break;
                default:
                    o.m_destruido = true;
                    break;
            }
        }

        private static void Apagar(MonoBehaviour mb)
        {
            if (mb.m_habilitado)
            {
                mb.m_habilitado = false;
                Llamar(mb, "OnDisable");
            }
            foreach (Coroutine c in Corrutinas.ToArray())
                if (c.m_dueno == mb) c.Detener();
            Invocaciones.RemoveAll(i => i.m_dueno == mb);
        }

        private static void DestruirGameObject(GameObject raiz)
        {
            var arbol = new List<GameObject>();
            Arbol(raiz, arbol);
            foreach (GameObject go in arbol)
                foreach (Component c in go.m_componentes.ToArray())
                    if (c is MonoBehaviour mb) Apagar(mb);
            foreach (GameObject go in arbol)
            {
                foreach (Component c in go.m_componentes.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_despierto && !mb.m_destruido) Llamar(mb, "OnDestroy");
                    c.m_destruido = true;
                }
                go.m_destruido = true;
                Objetos.Remove(go);
            }
            Transform padre = raiz.m_transform.m_padre;
            if (padre != null) padre.m_hijos.Remove(raiz.m_transform);
        }

        // ---- find ----

        internal static IEnumerable<Object> Buscar(Type tipo, bool inactivos)
        {
            if (typeof(Component).IsAssignableFrom(tipo) || tipo.IsInterface || tipo == typeof(Object) || tipo == typeof(GameObject))
            {
                foreach (GameObject go in Objetos.ToArray())
                {
                    if (go.m_destruido || (!inactivos && !go.activeInHierarchy)) continue;
                    if (tipo.IsInstanceOfType(go)) yield return go;
                    foreach (Component c in go.m_componentes.ToArray())
                        if (tipo.IsInstanceOfType(c) && !c.m_destruido) yield return c;
                }
            }
            else
            {
                foreach (Object o in Todos(tipo)) yield return o;
            }
        }

        /// <summary>Every Object alive of that type: scene objects (active or not), prefabs and assets.</summary>
        internal static List<Object> Todos(Type tipo)
        {
            var lista = new List<Object>();
            foreach (KeyValuePair<Object, object> par in Object.s_todos)
            {
                Object o = par.Key;
                if (o.m_destruido || !tipo.IsInstanceOfType(o)) continue;
                if (o is Component c && (c.m_gameObject == null || c.m_gameObject.m_destruido)) continue;
                lista.Add(o);
            }
            lista.Sort((a, b) => b.m_id.CompareTo(a.m_id));
            return lista;
        }
    }
}
