// Stand-in for Valheim's ZSyncAnimation (assembly_valheim): the members the project calls or patches.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sets animator triggers and parameters, given by name or Animator hash, directly on the child
/// Animator, looking it up again while missing and skipping the call without one. Unlike the game's
/// class, which syncs them through its ZNetView, nothing leaves this machine.
/// </summary>
public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
    }

    public static int GetHash(string name) => Animator.StringToHash(name);

    private Animator Animador()
    {
        if (m_animator == null) m_animator = GetComponentInChildren<Animator>();
        return m_animator;
    }

    // The trigger goes to everybody through the RPC (one machine here: straight to it).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetTrigger(string name)
    {
        RPC_SetTrigger(0L, name);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RPC_SetTrigger(long sender, string name)
    {
        int hash = GetHash(name);
        Animator a = Animador();
        if (a != null) a.SetTrigger(hash);
    }

    public void SetBool(string name, bool value) => SetBool(GetHash(name), value);

    public void SetBool(int hash, bool value)
    {
        m_bools[hash] = value;
        Animator a = Animador();
        if (a != null) a.SetBool(hash, value);
    }

    public void SetFloat(string name, float value) => SetFloat(GetHash(name), value);

    public void SetFloat(int hash, float value)
    {
        m_floats[hash] = value;
        Animator a = Animador();
        if (a != null) a.SetFloat(hash, value);
    }

    public void SetInt(string name, int value) => SetInt(GetHash(name), value);

    public void SetInt(int hash, int value)
    {
        m_ints[hash] = value;
        Animator a = Animador();
        if (a != null) a.SetInteger(hash, value);
    }
}
