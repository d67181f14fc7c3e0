// Stand-in for Unity's ScriptableObject: a data asset; CreateInstance runs its Awake and OnEnable.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Despertar(so);
            return so;
        }

        internal static void Despertar(ScriptableObject so)
        {
            Bucle.Llamar(so, "Awake");
            if (!so.m_destruido) Bucle.Llamar(so, "OnEnable");
        }
    }
}
