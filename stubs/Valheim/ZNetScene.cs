// Stand-in for Valheim's ZNetScene (assembly_valheim): the prefab registry and the live networked objects.
// Each frame it creates objects for ZDOs that have none and removes objects whose ZDO is gone.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null)
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs)
            if (prefab != null)
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            Shutdown();
            instance = null;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetView view in m_instances.Values)
        {
            if (view != null)
            {
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
        }
        m_instances.Clear();
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    internal void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    internal void QuitarInstancia(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) ? v : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner())
                ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    private void Update()
    {
        CreateDestroyObjects();
    }

    private void LateUpdate()
    {
        // The owner keeps the ZDO where its object is (what the game's transform sync does).
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
        {
            ZNetView view = kv.Value;
            if (view != null && kv.Key.IsValid() && kv.Key.IsOwner())
            {
                // Every owned instance is synced here. In the game, only objects with a
                // transform-sync component write their position and rotation back to the ZDO.
                kv.Key.SetPosition(view.transform.position);
                kv.Key.SetRotation(view.transform.rotation);
            }
        }
    }

    private void CreateDestroyObjects()
    {
        if (ZDOMan.instance == null)
            return;
        // Single player on one machine: every ZDO is near the player.
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        foreach (ZDO zdo in ZDOMan.instance.Todos)
        {
            if (zdo.Distant)
                m_tempCurrentDistantObjects.Add(zdo);
            else
                m_tempCurrentObjects.Add(zdo);
        }
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        CrearFaltantes(currentNearObjects);
        CrearFaltantes(currentDistantObjects);
    }

    private void CrearFaltantes(List<ZDO> zdos)
    {
        // Every missing object is created in the same frame here, while the game caps how many
        // objects it creates per frame.
        for (int i = 0; i < zdos.Count; i++)
        {
            ZDO zdo = zdos[i];
            if (m_instances.ContainsKey(zdo))
                continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<ZNetView>() == null)
                continue;
            ZNetView.s_initZDO = zdo;
            Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.s_initZDO = null;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        HashSet<ZDO> vigentes = new HashSet<ZDO>(currentNearObjects);
        vigentes.UnionWith(currentDistantObjects);
        List<ZDO> quitar = new List<ZDO>();
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
            if (kv.Value == null || !vigentes.Contains(kv.Key))
                quitar.Add(kv.Key);
        foreach (ZDO zdo in quitar)
        {
            ZNetView view = m_instances[zdo];
            if (view != null)
            {
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
            if (!zdo.Persistent && zdo.IsOwner())
                ZDOMan.instance.DestroyZDO(zdo);
            m_instances.Remove(zdo);
        }
    }
}
