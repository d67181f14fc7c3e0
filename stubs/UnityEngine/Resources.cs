// Stand-in for Unity's Resources: finds every live object of a type, scene objects and assets alike.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var lista = new List<T>();
            foreach (Object o in Bucle.Todos(typeof(T))) lista.Add((T)o);
            return lista.ToArray();
        }
    }
}
