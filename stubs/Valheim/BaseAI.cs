// Stand-in for Valheim's BaseAI (assembly_valheim): the members the project calls or patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_avoidWater = true;
    public bool m_avoidLava = true;
    public bool m_avoidLavaFlee = true;
    public bool m_skipLavaTargets;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();

    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted;
    protected Vector3 m_spawnPoint;
    protected float m_timeSinceHurt = 99999f;
    protected Character m_ultimoAtacante;
    private float m_randomMoveUpdateTimer;
    private Vector3 m_randomMoveTarget;
    private bool m_suscrito;

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = m_spawnPoint;
        Enlazar();
    }

    protected virtual void Start()
    {
        Enlazar();
    }

    // The AI drives the Character on the same object; it may be added after this component.
    private void Enlazar()
    {
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_character != null && !m_suscrito)
        {
            m_character.m_onDamaged += OnDamaged;
            m_suscrito = true;
        }
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    private void FixedUpdate()
    {
        if (m_character == null) Enlazar();
        if (m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        m_timeSinceHurt += dt;
        return true;
    }

    public virtual Character GetTargetCreature() => null;

    protected virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        if (attacker != null) m_ultimoAtacante = attacker;
    }

    // ---- Senses ----

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.m_group.Length > 0 && a.m_group == b.m_group) return false;
        Character.Faction fa = a.m_faction;
        Character.Faction fb = b.m_faction;
        bool domadoA = a.IsTamed();
        bool domadoB = b.IsTamed();
        if (domadoA || domadoB)
        {
            if (domadoA && domadoB) return false;
            if (domadoA && fb == Character.Faction.Players) return false;
            if (domadoB && fa == Character.Faction.Players) return false;
            return true;
        }
        if (fa == fb) return false;
        switch (fa)
        {
            case Character.Faction.AnimalsVeg:
            case Character.Faction.PlayerSpawned:
                return true;
            case Character.Faction.Players:
                return fb != Character.Faction.PlayerSpawned;
            case Character.Faction.ForestMonsters:
            case Character.Faction.MistlandsMonsters:
                return fb != Character.Faction.AnimalsVeg && fb != Character.Faction.Boss;
            case Character.Faction.Undead:
                return fb != Character.Faction.Demon && fb != Character.Faction.Boss;
            case Character.Faction.Demon:
                return fb != Character.Faction.Undead && fb != Character.Faction.Boss;
            case Character.Faction.MountainMonsters:
            case Character.Faction.SeaMonsters:
            case Character.Faction.PlainsMonsters:
                return fb != Character.Faction.Boss;
            case Character.Faction.Dverger:
                return fb != Character.Faction.AnimalsVeg && fb != Character.Faction.Boss && fb != Character.Faction.Players;
            case Character.Faction.Boss:
                return fb == Character.Faction.Players;
            case Character.Faction.TrainingDummy:
                return fb == Character.Faction.Players;
            default:
                return false;
        }
    }

    public bool CanSenseTarget(Character target) => CanHearTarget(target) || CanSeeTarget(target);

    public bool CanSeeTarget(Character target)
    {
        if (target == null) return false;
        return CanSeeTarget(transform, m_character.GetEyePoint(), m_viewRange, m_viewAngle, m_alerted, target);
    }

    // Seen within the view range and the view cone (an alerted creature looks all round).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool isAlerted, Character target)
    {
        if (target == null) return false;
        Vector3 hacia = target.GetCenterPoint() - eyePoint;
        if (hacia.magnitude > viewRange) return false;
        Vector3 plano = hacia;
        plano.y = 0f;
        if (plano.sqrMagnitude < 0.0001f) return true;
        // Only the distance and the cone are tested in this stub, so walls and terrain never hide
        // a target. Valheim's BaseAI also casts a ray from the eye to the target and fails the
        // check when that ray is blocked.
        return Vector3.Angle(me.forward, plano) <= viewAngle * 0.5f || isAlerted;
    }

    // A character is heard within the noise it makes: running loud, walking less, sneaking or standing still little.
    public bool CanHearTarget(Character target)
    {
        if (target == null) return false;
        return CanHearTarget(transform, m_character != null ? m_character.GetEyePoint() : transform.position, m_hearRange, target);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool CanHearTarget(Transform me, Vector3 eyePoint, float hearRange, Character target)
    {
        if (target == null) return false;
        float distancia = Vector3.Distance(target.transform.position, me.position);
        if (distancia > hearRange) return false;
        // Noise is fixed by gait in this stub: 30 when running, 15 when moving, 5 when still,
        // halved when crouching. A crouched walker, for example, is heard only under 7.5. Valheim
        // compares the distance with the target's own noise range instead.
        float ruido = target.IsRunning() ? 30f : (target.GetMoveDir().sqrMagnitude > 0.01f ? 15f : 5f);
        if (target.IsCrouching()) ruido *= 0.5f;
        return distancia < ruido;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        Character mejor = null;
        float mejorDistancia = 99999f;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || !IsEnemy(m_character, c) || c.IsDead() || c.m_aiSkipTarget) continue;
            BaseAI otra = c.GetBaseAI();
            if (otra != null && otra.IsSleeping()) continue;
            if (!CanSenseTarget(c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < mejorDistancia || mejor == null)
            {
                mejor = c;
                mejorDistancia = d;
            }
        }
        return mejor;
    }

    // ---- Alert and sleep ----

    public bool IsAlerted() => m_alerted;

    protected virtual void SetAlerted(bool alert)
    {
        if (m_alerted == alert) return;
        m_alerted = alert;
        // Only the animator flag changes in this stub. Valheim also plays m_alertedEffects when
        // the creature becomes alerted.
        ZSyncAnimation anim = GetComponent<ZSyncAnimation>();
        if (anim != null) anim.SetBool("alert", alert);
    }

    public virtual bool IsSleeping() => false;

    // ---- Movement ----

    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        // The creature heads straight for the point with no path search, while Valheim's BaseAI
        // moves along a path from its pathfinding.
        Vector3 hacia = point - transform.position;
        hacia.y = 0f;
        if (hacia.magnitude < dist)
        {
            StopMoving();
            return true;
        }
        MoveTowards(hacia.normalized, run);
        return false;
    }

    protected void MoveTowards(Vector3 dir, bool run)
    {
        m_character.SetRun(run);
        m_character.SetMoveDir(dir);
        LookTowards(dir);
    }

    protected void LookAt(Vector3 point)
    {
        Vector3 dir = point - m_character.GetEyePoint();
        LookTowards(dir);
    }

    protected void LookTowards(Vector3 dir)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f) m_character.SetLookDir(dir.normalized);
    }

    protected void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
    }

    protected void Flee(float dt, Vector3 from)
    {
        Vector3 lejos = transform.position - from;
        lejos.y = 0f;
        if (lejos.sqrMagnitude < 0.0001f) lejos = transform.forward;
        MoveTowards(lejos.normalized, true);
    }

    protected void Follow(GameObject go, float dt)
    {
        float distancia = Vector3.Distance(go.transform.position, transform.position);
        MoveTo(dt, go.transform.position, 3f, distancia > 10f);
    }

    // Wander around a point: a new random spot within range every few seconds.
    protected void RandomMovement(float dt, Vector3 centerPoint)
    {
        m_randomMoveUpdateTimer += dt;
        if (m_randomMoveUpdateTimer > m_randomMoveInterval)
        {
            m_randomMoveUpdateTimer = 0f;
            Vector2 circulo = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = centerPoint + new Vector3(circulo.x, 0f, circulo.y);
        }
        MoveTo(dt, m_randomMoveTarget, 0.5f, false);
    }
}
