// Stand-in for Valheim's ZNetView (assembly_valheim): ties a GameObject to its ZDO; RPCs registered on the view
// are dispatched locally through ZRoutedRpc with the view's ZDO as target.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public static bool m_forceDisableInit;

    // The ZDO that ZNetScene hands to the next view it instantiates for an existing ZDO.
    internal static ZDO s_initZDO;

    public bool m_persistent;
    public bool m_distant;

    private ZDO m_zdo;
    private readonly Dictionary<int, ZRoutedRpc.Metodo> m_functions = new Dictionary<int, ZRoutedRpc.Metodo>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            UnityEngine.Object.Destroy(this);
            return;
        }
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else
        {
            int prefab = GetPrefabName().GetStableHashCode();
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab);
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            // No object type or initial scale is stored on the new ZDO here. The game's view also
            // writes those from its settings.
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null)
            ZNetScene.instance.AddInstance(m_zdo, this);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        // Destroyed without ZNetScene.Destroy: the scene forgets the object; a ZDO of this machine that
        // is not persistent goes with it (a persistent one stays in the world and is loaded again).
        if (m_zdo == null)
            return;
        ZDO zdo = m_zdo;
        m_zdo = null;
        if (ZNetScene.instance != null && (object)ZNetScene.instance.FindInstance(zdo) == (object)this)
            ZNetScene.instance.QuitarInstancia(zdo);
        if (!zdo.Persistent && zdo.IsOwner() && ZDOMan.instance != null)
            ZDOMan.instance.DestroyZDO(zdo);
    }

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public ZDO GetZDO() => m_zdo;

    public void ResetZDO() => m_zdo = null;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public bool HasOwner() => IsValid() && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (!IsOwner() && IsValid())
            m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Destroy()
    {
        ZNetScene.instance.Destroy(gameObject);
    }

    // --- RPCs on this object ---
    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new ZRoutedRpc.Metodo0(f);
    /// <summary>
    /// Registering the same name twice replaces the handler in this stub. The game's view throws on
    /// the duplicate key.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new ZRoutedRpc.Metodo<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new ZRoutedRpc.Metodo<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new ZRoutedRpc.Metodo<T, U, V>(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new ZRoutedRpc.Metodo<T, U, V, B>(f);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid())
            return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid())
            return;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, int methodHash, ZPackage pkg)
    {
        if (m_functions.TryGetValue(methodHash, out ZRoutedRpc.Metodo m))
            m.Invocar(sender, pkg);
    }
}
