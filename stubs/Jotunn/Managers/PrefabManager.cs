// Stand-in for Jotunn's PrefabManager: creates mod prefabs (kept under an inactive container so they don't run),
// registers them into ZNetScene, finds prefabs by name and raises OnVanillaPrefabsAvailable.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance => _instance ?? (_instance = new PrefabManager());

        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, CustomPrefab> _prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject _contenedor;

        private GameObject Contenedor
        {
            get
            {
                if (_contenedor == null)
                {
                    _contenedor = new GameObject("Prefabs");
                    _contenedor.SetActive(false);
                }
                return _contenedor;
            }
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Prefab name must not be empty", nameof(name));
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Contenedor.transform, false);
            if (addZNetView)
            {
                ZNetView nview = prefab.AddComponent<ZNetView>();
                nview.m_persistent = true;
            }
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (original == null)
            {
                Logger.LogWarning("Failed to clone prefab " + baseName + " into " + name + ": base prefab not found");
                return null;
            }
            GameObject copia = UnityEngine.Object.Instantiate(original, Contenedor.transform);
            copia.name = name;
            return copia;
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefabToClone)
        {
            if (prefabToClone == null)
            {
                Logger.LogWarning("Failed to clone prefab into " + name + ": base prefab is null");
                return null;
            }
            GameObject copia = UnityEngine.Object.Instantiate(prefabToClone, Contenedor.transform);
            copia.name = name;
            return copia;
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab == null || customPrefab.Prefab == null)
            {
                Logger.LogWarning("Custom prefab is not valid");
                return;
            }
            string nombre = customPrefab.Prefab.name;
            if (_prefabs.ContainsKey(nombre))
            {
                Logger.LogWarning("Custom prefab " + nombre + " already exists");
                return;
            }
            _prefabs.Add(nombre, customPrefab);
            Registrar(customPrefab);
        }

        public void AddPrefab(GameObject prefab)
        {
            AddPrefab(new CustomPrefab(prefab, true));
        }

        // The game's (and the mods') prefabs by name and component: the component T of the prefab of that name.
        public static class Cache
        {
            /// <summary>
            /// This looks only for the component T on the prefab of that name, whereas Jotunn's
            /// cache searches all loaded Unity objects of type T by their own name.
            /// </summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                GameObject go = Instance.GetPrefab(name);
                if (go == null) return null;
                if (typeof(T) == typeof(GameObject)) return go as T;
                return go.GetComponent(typeof(T)) as T;
            }
        }

        public GameObject GetPrefab(string name)
        {
            CustomPrefab propio;
            if (_prefabs.TryGetValue(name, out propio))
                return propio.Prefab;
            GameObject prefab = null;
            if (ZNetScene.instance != null)
                prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null && ObjectDB.instance != null)
                prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }

        /// <summary>Called by the host right after the vanilla prefabs exist (ArranqueJuego.CargarPrefabs).</summary>
        public void AvisarPrefabsVanilla()
        {
            Eventos.Avisar(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
            foreach (var p in _prefabs.Values)
                Registrar(p);
        }

        // Into ZNetScene, as the game keeps its network prefabs.
        private static void Registrar(CustomPrefab customPrefab)
        {
            ZNetScene escena = ZNetScene.instance;
            if (escena == null || customPrefab.Prefab == null)
                return;
            if (!escena.m_prefabs.Contains(customPrefab.Prefab))
                escena.m_prefabs.Add(customPrefab.Prefab);
            escena.m_namedPrefabs[customPrefab.Prefab.name.GetStableHashCode()] = customPrefab.Prefab;
        }
    }
}
