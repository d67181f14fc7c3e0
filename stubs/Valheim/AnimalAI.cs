// Stand-in for Valheim's AnimalAI (assembly_valheim): the AI of animals, which the project tells apart by type.
using UnityEngine;

public class AnimalAI : BaseAI
{
    public float m_timeToSafe = 4f;

    private Character m_amenaza;
    private float m_tiempoASalvo = 99999f;

    // Animals run from what hurt them or from an enemy they sense, and wander otherwise.
    public override bool UpdateAI(float dt)
    {
        base.UpdateAI(dt);
        Character enemigo = FindEnemy();
        if (enemigo != null) m_amenaza = enemigo;
        if (m_timeSinceHurt < m_timeToSafe && m_ultimoAtacante != null) m_amenaza = m_ultimoAtacante;
        if (m_amenaza != null && !m_amenaza.IsDead())
        {
            SetAlerted(true);
            m_tiempoASalvo = enemigo != null || m_timeSinceHurt < m_timeToSafe ? 0f : m_tiempoASalvo + dt;
            if (m_tiempoASalvo < m_timeToSafe)
            {
                Flee(dt, m_amenaza.transform.position);
                return true;
            }
        }
        m_amenaza = null;
        SetAlerted(false);
        RandomMovement(dt, m_spawnPoint);
        return true;
    }

    public override Character GetTargetCreature() => null;
}
