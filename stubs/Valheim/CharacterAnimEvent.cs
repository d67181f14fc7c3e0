// Stand-in for Valheim's CharacterAnimEvent (assembly_valheim): the members the project calls or patches.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;
    private float m_velocidad = 1f;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    private void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    // Each physics step: outside an attack the animation runs at normal speed again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_character == null) m_character = GetComponentInParent<Character>();
        if (m_animator == null) m_animator = GetComponent<Animator>();
        if (m_character == null) return;
        if (!m_character.InAttack() && Velocidad() != 1f) Speed(1f);
    }

    // The animation clips' "Speed" event: scales the animator.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale)
    {
        m_velocidad = speedScale;
        if (m_animator != null) m_animator.speed = speedScale;
    }

    // How fast the current animation runs (the animator's speed, or the last speed event without one).
    public float Velocidad() => m_animator != null ? m_animator.speed : m_velocidad;
}
