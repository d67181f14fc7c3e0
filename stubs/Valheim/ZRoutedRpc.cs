// Stand-in for Valheim's ZRoutedRpc (assembly_valheim): RPCs routed by peer id; single player, so every call
// addressed to everybody or to this machine is handled here right away, with this session as the sender.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly bool m_server;
    private readonly Dictionary<int, Metodo> m_functions = new Dictionary<int, Metodo>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    // --- registration: the handler gets the sender's peer id, then the typed parameters ---
    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new Metodo0(f);
    /// <summary>
    /// Registering the same name twice replaces the handler in this stub. The game's ZRoutedRpc
    /// throws on the duplicate key.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new Metodo<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new Metodo<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new Metodo<T, U, V>(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new Metodo<T, U, V, B>(f);

    // --- calls ---
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        // Without a target the call goes to the server: this machine.
        InvokeRoutedRPC(ZDOMan.GetSessionID(), ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        long yo = ZDOMan.GetSessionID();
        ZPackage pkg = new ZPackage();
        if (parameters != null)
            foreach (object p in parameters)
                pkg.EscribirParametro(p);
        // Nobody else is connected: only calls for everybody or for this machine arrive anywhere.
        if (targetPeerID != Everybody && targetPeerID != yo)
            return;
        pkg.SetPos(0);
        HandleRoutedRPC(yo, targetZDO, methodName.GetStableHashCode(), pkg);
    }

    private void HandleRoutedRPC(long sender, ZDOID targetZDO, int methodHash, ZPackage pkg)
    {
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodHash, out Metodo m))
                m.Invocar(sender, pkg);
            return;
        }
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(targetZDO) : null;
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null)
            view.HandleRoutedRPC(sender, methodHash, pkg);
    }

    // --- typed handlers: read each parameter back by the handler's type ---
    internal abstract class Metodo
    {
        public abstract void Invocar(long sender, ZPackage pkg);
        protected static T Leer<T>(ZPackage pkg) => (T)pkg.LeerParametro(typeof(T));
    }

    internal sealed class Metodo0 : Metodo
    {
        private readonly Action<long> m_f;
        public Metodo0(Action<long> f) { m_f = f; }
        public override void Invocar(long sender, ZPackage pkg) => m_f(sender);
    }

    internal sealed class Metodo<T> : Metodo
    {
        private readonly Action<long, T> m_f;
        public Metodo(Action<long, T> f) { m_f = f; }
        public override void Invocar(long sender, ZPackage pkg) => m_f(sender, Leer<T>(pkg));
    }

    internal sealed class Metodo<T, U> : Metodo
    {
        private readonly Action<long, T, U> m_f;
        public Metodo(Action<long, T, U> f) { m_f = f; }
        public override void Invocar(long sender, ZPackage pkg)
        {
            T a = Leer<T>(pkg);
            U b = Leer<U>(pkg);
            m_f(sender, a, b);
        }
    }

    internal sealed class Metodo<T, U, V> : Metodo
    {
        private readonly Action<long, T, U, V> m_f;
        public Metodo(Action<long, T, U, V> f) { m_f = f; }
        public override void Invocar(long sender, ZPackage pkg)
        {
            T a = Leer<T>(pkg);
            U b = Leer<U>(pkg);
            V c = Leer<V>(pkg);
            m_f(sender, a, b, c);
        }
    }

    internal sealed class Metodo<T, U, V, B> : Metodo
    {
        private readonly Action<long, T, U, V, B> m_f;
        public Metodo(Action<long, T, U, V, B> f) { m_f = f; }
        public override void Invocar(long sender, ZPackage pkg)
        {
            T a = Leer<T>(pkg);
            U b = Leer<U>(pkg);
            V c = Leer<V>(pkg);
            B d = Leer<B>(pkg);
            m_f(sender, a, b, c, d);
        }
    }
}
