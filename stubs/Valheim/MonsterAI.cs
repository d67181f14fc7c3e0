// Stand-in for Valheim's MonsterAI (assembly_valheim): the members the project calls or patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_attackPlayerObjects = true;
    public float m_fleeRange = 25f;
    public float m_fleeIfLowHealth;
    public bool m_passiveAggresive;
    public bool m_circulateWhileCharging;
    public bool m_circulateWhileChargingFlying;
    public float m_circleTargetInterval;
    public float m_minAttackInterval;
    public float m_maxChaseDistance;
    public bool m_sleeping;
    public float m_wakeupRange = 5f;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public Action<ItemDrop> m_onConsumedItem;
    public EffectList m_wakeupEffects = new EffectList();
    public EffectList m_sleepEffects = new EffectList();

    private Character m_targetCreature;
    private GameObject m_follow;
    private float m_updateTargetTimer;
    private float m_timeSinceAttacking = 99999f;
    private float m_timeSinceSensedTargetCreature;
    private ItemDrop m_consumeTarget;
    private float m_consumeSearchTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        base.UpdateAI(dt);
        if (m_sleeping)
        {
            UpdateSleep(dt);
            return true;
        }
        // Unlike the game's MonsterAI, which runs from its target once its health drops below the
        // m_fleeIfLowHealth share, this stub has no flee step: m_fleeRange and m_fleeIfLowHealth
        // are never read, so a hurt creature keeps chasing.
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        m_timeSinceAttacking += dt;
        // Food it eats lying near comes before the chase.
        if (UpdateConsumeItem(dt)) return true;
        if (m_targetCreature != null)
        {
            SetAlerted(true);
            Perseguir(humanoid, dt);
            return true;
        }
        if (m_follow != null)
        {
            Follow(m_follow, dt);
            return true;
        }
        if (m_alerted && m_timeSinceHurt > 20f) SetAlerted(false);
        RandomMovement(dt, m_spawnPoint);
        return true;
    }

    // Chase the target and strike once it is within the weapon's reach.
    private void Perseguir(Humanoid humanoid, float dt)
    {
        // Without a weapon there is no attack: it only closes in.
        ItemDrop.ItemData arma = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        float alcance = arma != null ? Mathf.Max(1f, arma.m_shared.m_aiAttackRange) : 2f;
        Vector3 hacia = m_targetCreature.transform.position - transform.position;
        hacia.y = 0f;
        if (hacia.magnitude > alcance)
        {
            MoveTo(dt, m_targetCreature.transform.position, alcance * 0.8f, true);
            return;
        }
        StopMoving();
        LookAt(m_targetCreature.GetCenterPoint());
        if (arma == null || (hacia.sqrMagnitude > 0.0001f && Vector3.Angle(transform.forward, hacia) > 20f)) return;
        if (m_timeSinceAttacking >= Mathf.Max(m_minAttackInterval, arma.m_shared.m_aiAttackInterval) && !humanoid.InAttack())
        {
            if (humanoid.StartAttack(m_targetCreature, false)) m_timeSinceAttacking = 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f && !m_character.InAttack())
        {
            m_updateTargetTimer = 2f;
            // Only creatures are looked for here. The game's MonsterAI, when m_attackPlayerObjects
            // is set, also targets player-built pieces, but this stub never picks a static target,
            // whatever that flag holds.
            if (!m_passiveAggresive || m_alerted)
            {
                Character enemigo = FindEnemy();
                if (enemigo != null) m_targetCreature = enemigo;
            }
        }
        if (m_targetCreature != null && (m_targetCreature.IsDead() || m_targetCreature.m_aiSkipTarget || !IsEnemy(m_character, m_targetCreature)))
            m_targetCreature = null;
        canHearTarget = false;
        canSeeTarget = false;
        if (m_targetCreature == null) return;
        canHearTarget = CanHearTarget(m_targetCreature);
        canSeeTarget = CanSeeTarget(m_targetCreature);
        if (canHearTarget || canSeeTarget) m_timeSinceSensedTargetCreature = 0f;
        else m_timeSinceSensedTargetCreature += dt;
        if (m_timeSinceSensedTargetCreature > 30f) m_targetCreature = null;
    }

    public override Character GetTargetCreature() => m_targetCreature;

    public void Alert() => SetAlerted(true);

    public GameObject GetFollowTarget() => m_follow;

    public void SetFollowTarget(GameObject go) => m_follow = go;

    public override bool IsSleeping() => m_sleeping;

    public void Wakeup()
    {
        if (!m_sleeping) return;
        m_sleeping = false;
        ZSyncAnimation anim = GetComponent<ZSyncAnimation>();
        if (anim != null) anim.SetBool("sleeping", false);
    }

    private void UpdateSleep(float dt)
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_character || !IsEnemy(m_character, c) || c.IsDead()) continue;
            if (Vector3.Distance(c.transform.position, transform.position) <= m_wakeupRange)
            {
                Wakeup();
                return;
            }
        }
    }

    protected override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        Wakeup();
        SetAlerted(true);
        if (attacker != null && m_targetCreature == null && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }

    // Hungry creatures walk to food of their kind lying nearby and eat it.
    private bool UpdateConsumeItem(float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        Tameable tameable = GetComponent<Tameable>();
        if (tameable != null && !tameable.IsHungry()) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeTarget == null && m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            m_consumeTarget = BuscarComida();
        }
        if (m_consumeTarget == null) return false;
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            ItemDrop comida = m_consumeTarget;
            m_consumeTarget = null;
            ZSyncAnimation anim = GetComponent<ZSyncAnimation>();
            if (anim != null) anim.SetTrigger("consume");
            if (comida.m_itemData.m_stack > 1) comida.m_itemData.m_stack--;
            else ZNetScene.instance.Destroy(comida.gameObject);
            m_onConsumedItem?.Invoke(comida);
        }
        return true;
    }

    private ItemDrop BuscarComida()
    {
        ItemDrop mejor = null;
        float mejorDistancia = m_consumeSearchRange;
        foreach (ItemDrop drop in ItemDrop.GetInstances())
        {
            if (drop == null || !Come(drop)) continue;
            float d = Vector3.Distance(drop.transform.position, transform.position);
            if (d <= mejorDistancia)
            {
                mejor = drop;
                mejorDistancia = d;
            }
        }
        return mejor;
    }

    private bool Come(ItemDrop drop)
    {
        foreach (ItemDrop comida in m_consumeItems)
            if (comida != null && comida.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name) return true;
        return false;
    }

    // Whether it is after a creature now.
    public bool HaveTarget() => m_targetCreature != null;
}
