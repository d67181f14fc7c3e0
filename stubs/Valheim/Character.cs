// Stand-in for Valheim's Character (assembly_valheim): the members the project calls or patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public bool m_aiSkipTarget;
    public Transform m_eye;
    public Transform m_head;

    public float m_crouchSpeed = 2f;
    public float m_walkSpeed = 5f;
    public float m_speed = 10f;
    public float m_turnSpeed = 300f;
    public float m_runSpeed = 20f;
    public float m_runTurnSpeed = 300f;
    public float m_jumpForce = 10f;
    public float m_jumpStaminaUsage = 10f;
    public bool m_canSwim = true;
    public float m_swimDepth = 2f;
    public float m_swimSpeed = 2f;
    public float m_swimTurnSpeed = 100f;
    public float m_swimAcceleration = 0.05f;
    public bool m_flying;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;

    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_staggerDamageFactor;

    public EffectList m_hitEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public EffectList m_backstabHitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();

    public Action m_onDeath;
    public Action<float, Character> m_onDamaged;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected CharacterAnimEvent m_animEvent;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;

    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir;
    protected bool m_run;
    protected bool m_walk;
    protected bool m_crouch;
    protected float m_maxAirAltitude = -10000f;
    protected HitData m_lastHit;
    protected float m_staggerDamage;
    protected float m_staggerTimer;
    protected Vector3 m_pushForce;
    protected Vector3 m_currentVel;
    private float m_velVertical;
    private bool m_enSuelo = true;
    private bool m_enAgua;
    protected bool m_tamed;
    protected int m_level = 1;

    // What the game keeps in the character's ZDO, kept here (single player).
    private float m_vida = -1f;
    private float m_vidaMax;
    private bool m_muerto;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_seman = new SEMan(this, GetComponent<ZNetView>());
        m_lookDir = transform.forward;
        BuscarComponentes();
        if (!IsPlayer() && m_vidaMax <= 0f) SetupMaxHealth();
    }

    protected virtual void Start()
    {
        BuscarComponentes();
    }

    // The parts of the character; those added to the object after this one are picked up at Start.
    protected void BuscarComponentes()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_body == null) m_body = GetComponent<Rigidbody>();
        if (m_collider == null) m_collider = GetComponent<CapsuleCollider>();
        if (m_zanim == null) m_zanim = GetComponent<ZSyncAnimation>();
        if (m_animator == null) m_animator = GetComponentInChildren<Animator>();
        if (m_animEvent == null) m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        if (m_baseAI == null) m_baseAI = GetComponent<BaseAI>();
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    // Dungeon interiors sit far above the world, as in the game.
    public static bool InInterior(Vector3 position) => position.y > 3000f;

    public bool InInterior() => InInterior(transform.position);

    // ---- Frame ----

    protected virtual void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public virtual void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (IsDead()) return;
        UpdateMotion(fixedDeltaTime);
        UpdateStagger(fixedDeltaTime);
        m_seman.Update(fixedDeltaTime);
    }

    protected void UpdateMotion(float dt)
    {
        TomarCuerpo();
        if (m_flying) UpdateFlying(dt);
        else if (m_enAgua) UpdateSwimming(dt);
        else UpdateWalking(dt);
        SeguirCuerpo(dt);
        UpdateAltura(dt);
    }

    // Unity's physics moves the body by its Rigidbody velocity. A velocity set on the body between frames (a jump or
    // impulse from a mod) is taken in: its height part as the vertical speed, its sideways part as a push.
    private void TomarCuerpo()
    {
        if (m_body == null) return;
        Vector3 v = m_body.linearVelocity;
        if (Mathf.Abs(v.y - m_currentVel.y) > 0.0001f) m_velVertical = v.y;
        Vector3 extra = new Vector3(v.x - m_currentVel.x, 0f, v.z - m_currentVel.z);
        if (extra.sqrMagnitude > 0.0001f) m_pushForce += extra;
        m_currentVel = v;
    }

    // A velocity set on the body during the walk (after the walk's own step, e.g. a dash held by a patch) carries it too.
    private void SeguirCuerpo(float dt)
    {
        if (m_body == null) return;
        Vector3 v = m_body.linearVelocity;
        Vector3 extra = new Vector3(v.x - m_currentVel.x, 0f, v.z - m_currentVel.z);
        if (extra.sqrMagnitude > 0.0001f) transform.position = transform.position + extra * dt;
        if (Mathf.Abs(v.y - m_currentVel.y) > 0.0001f) m_velVertical = v.y;
        m_currentVel = v;
    }

    public virtual float GetRunSpeedFactor() => 1f;

    public virtual float GetJogSpeedFactor() => 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWalking(float dt)
    {
        bool corre = CheckRun(m_moveDir, dt);
        float velocidad = corre ? m_runSpeed * GetRunSpeedFactor() : (m_crouch ? m_crouchSpeed : (m_walk ? m_walkSpeed : m_speed * GetJogSpeedFactor()));
        if (IsStaggering() || !CanMove()) velocidad = 0f;
        m_seman.ApplyStatusEffectSpeedMods(ref velocidad, m_moveDir);
        Mover(velocidad, corre ? m_runTurnSpeed : m_turnSpeed, dt);
        AddRootMotion(Vector3.zero);
        if (corre && m_moveDir.sqrMagnitude > 0.01f) OnRunning(m_moveDir, dt);
    }

    private void UpdateSwimming(float dt)
    {
        float velocidad = CanMove() ? m_swimSpeed : 0f;
        m_seman.ModifySpeed(velocidad, ref velocidad, this, m_moveDir);
        Mover(velocidad, m_swimTurnSpeed, dt);
        if (m_moveDir.sqrMagnitude > 0.01f) OnSwimming(m_moveDir, dt);
    }

    // Plain motion: the body goes where it is steered at its speed (plus any push it took) and turns toward where it looks.
    private void Mover(float velocidad, float giro, float dt)
    {
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        Vector3 vel = dir * velocidad + m_pushForce;
        // This stub moves the transform directly each step. Valheim's Character steers through its
        // Rigidbody's velocity and leaves the motion to Unity's physics.
        transform.position = transform.position + vel * dt;
        m_pushForce = Vector3.Lerp(m_pushForce, Vector3.zero, Mathf.Clamp01(5f * dt));
        m_currentVel = new Vector3(vel.x, m_velVertical, vel.z);
        if (m_body != null) m_body.linearVelocity = m_currentVel;
        Vector3 mirar = m_lookDir;
        mirar.y = 0f;
        if (mirar.sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(mirar), giro * dt);
    }

    // Height: the body rests on the ground, or floats with its swim depth under the water where the ground is deeper;
    // above that it falls (gravity), and a long fall hurts on landing.
    private void UpdateAltura(float dt)
    {
        Vector3 pos = transform.position;
        float agua = NivelAgua();
        // Resting height comes only from the zone's terrain height or the swim line, so a body
        // here does not stand on built pieces or other colliders. In Valheim, ground contact comes
        // from physics collisions.
        float suelo = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
        bool hondo = m_canSwim && suelo < agua - m_swimDepth;
        float apoyo = hondo ? agua - m_swimDepth : suelo;
        if (m_flying)
        {
            m_enSuelo = false;
            m_enAgua = false;
            return;
        }
        if (pos.y > apoyo + 0.01f || m_velVertical > 0f)
        {
            m_velVertical -= 20f * dt;
            pos.y += m_velVertical * dt;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
            if (pos.y <= apoyo)
            {
                pos.y = apoyo;
                transform.position = pos;
                Aterrizar(hondo);
                return;
            }
            m_enSuelo = false;
            m_enAgua = false;
            transform.position = pos;
            return;
        }
        pos.y = apoyo;
        transform.position = pos;
        m_velVertical = 0f;
        m_enSuelo = !hondo;
        m_enAgua = hondo;
        m_maxAirAltitude = pos.y;
    }

    private void Aterrizar(bool enAgua)
    {
        float caida = m_maxAirAltitude - transform.position.y;
        m_velVertical = 0f;
        m_enSuelo = !enAgua;
        m_enAgua = enAgua;
        m_maxAirAltitude = transform.position.y;
        if (enAgua || caida <= 4f) return;
        HitData hit = new HitData();
        hit.m_damage.m_damage = Mathf.Clamp01((caida - 4f) / 16f) * 100f;
        hit.m_point = transform.position;
        hit.m_dir = Vector3.up;
        hit.m_hitType = HitData.HitType.Fall;
        m_seman.ModifyFallDamage(hit.m_damage.m_damage, ref hit.m_damage.m_damage);
        Damage(hit);
    }

    protected virtual void OnRunning(Vector3 moveDir, float dt) { }
    protected virtual void OnSwimming(Vector3 targetVel, float dt) { }

    private void UpdateStagger(float dt)
    {
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * 0.1f * dt);
    }

    // ---- Input and movement ----

    protected virtual bool TakeInput() => true;

    public virtual bool CanMove() => !IsDead() && !IsStaggering();

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        // The transition time is ignored in this stub, and the look direction switches at once.
        // Valheim blends toward the new direction over that time.
        if (dir.sqrMagnitude <= 0.0001f) return;
        m_lookDir = dir.normalized;
    }

    public Vector3 GetLookDir() => m_lookDir;

    public void SetRun(bool run) => m_run = run;

    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0.01f;
    public bool IsCrouching() => m_crouch;
    public bool IsFlying() => m_flying;

    public Vector3 GetVelocity() => m_currentVel;

    public bool IsOnGround() => m_enSuelo;

    public bool IsSwimming() => m_enAgua;

    protected static float NivelAgua() => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;

    public virtual void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || !CanMove() || InAttack())) return;
        float gasto = m_jumpStaminaUsage;
        m_seman.ModifyJumpStaminaUsage(gasto, ref gasto);
        if (gasto > 0f && !HaveStamina(gasto)) return;
        UseStamina(gasto);
        Vector3 impulso = Vector3.up * m_jumpForce;
        m_seman.ModifyJump(impulso, ref impulso);
        m_velVertical = impulso.y;
        m_pushForce += new Vector3(impulso.x, 0f, impulso.z);
        m_enSuelo = false;
        if (m_zanim != null) m_zanim.SetTrigger("jump");
        RaiseSkill(Skills.SkillType.Jump, 1f);
    }

    // A jump with the given push (dashes, leaps back): up goes into the fall, the rest into the push.
    public void ForceJump(Vector3 jumpForce, bool useStamina = true)
    {
        if (useStamina)
        {
            float gasto = m_jumpStaminaUsage;
            m_seman.ModifyJumpStaminaUsage(gasto, ref gasto);
            if (gasto > 0f && !HaveStamina(gasto)) return;
            UseStamina(gasto);
        }
        m_velVertical = jumpForce.y;
        m_pushForce += new Vector3(jumpForce.x, 0f, jumpForce.z);
        m_enSuelo = false;
        if (m_zanim != null) m_zanim.SetTrigger("jump");
    }

    // ---- Points ----

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (Altura() * 0.5f);
    public Vector3 GetTopPoint() => transform.position + Vector3.up * Altura();
    /// <summary>
    /// Without an eye transform, this stub puts the eye at nine tenths of the height. Valheim reads
    /// m_eye's position directly.
    /// </summary>
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * (Altura() * 0.9f);
    public Vector3 GetHeadPoint() => m_head != null ? m_head.position : transform.position + Vector3.up * (Altura() * 0.9f);

    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;

    public float GetHeight() => Altura();

    private float Altura() => m_collider != null && m_collider.height > 0f ? m_collider.height : 1.8f;

    // ---- Identity ----

    public Faction GetFaction() => m_faction;

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public BaseAI GetBaseAI() => m_baseAI;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        SetupMaxHealth();
    }

    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    public virtual string GetHoverText() => "";

    public virtual bool IsTeleporting() => false;
    public virtual bool IsAttached() => false;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsBlocking() => false;
    public virtual bool IsDrawingBow() => false;
    public virtual bool InEmote() => false;
    protected virtual bool InMinorAction() => false;
    protected virtual bool IsKnockedBack() => false;

    public bool IsStaggering() => m_staggerTimer > 0f;

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        m_staggerDamage = 0f;
        if (forceDirection.sqrMagnitude > 0.0001f) SetLookDir(-forceDirection);
        if (m_zanim != null) m_zanim.SetTrigger("stagger");
    }

    protected void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (m_staggerDamageFactor <= 0f) return;
        float cantidad = damage;
        m_seman.ModifyStagger(damage, ref cantidad);
        m_staggerDamage += cantidad;
        if (m_staggerDamage >= m_staggerDamageFactor * GetMaxHealth()) Stagger(forceDirection);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool quiet = false) { }

    // ---- Health ----

    public float GetHealth() => m_vida < 0f ? GetMaxHealth() : m_vida;

    public void SetHealth(float health)
    {
        m_vida = Mathf.Clamp(health, 0f, GetMaxHealth());
    }

    public float GetMaxHealth() => m_vidaMax;

    public void SetMaxHealth(float health)
    {
        m_vidaMax = health;
        if (m_vida > health) m_vida = health;
    }

    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(GetHealth() + hp);
        if (showText && hp > 0.5f && DamageText.instance != null)
            DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), hp, IsPlayer());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void SetupMaxHealth()
    {
        SetMaxHealth(m_health * Mathf.Max(1, m_level));
    }

    public virtual bool IsDead() => m_muerto;

    // ---- Stamina, eitr, skills (the player overrides them) ----

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual void AddStamina(float v) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }
    public virtual void AddEitr(float v) { }
    public virtual Skills GetSkills() => null;
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    // ---- Damage ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // The game sends this through the ZNetView RPC to the owner; one machine here.
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead() || IsTeleporting()) return;
        if (hit.m_dodgeable && InDodge()) return;
        Character attacker = hit.GetAttacker();
        m_seman.OnDamaged(hit, attacker);
        if (hit.m_blockable && IsBlocking()) BlockAttack(hit, attacker);
        HitData.DamageModifiers mods = GetDamageModifiers();
        hit.ApplyResistance(mods, out HitData.DamageModifier significativo);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        float empuje = hit.m_pushForce;
        m_lastHit = hit;
        ApplyDamage(hit, true, true, significativo);
        if (hit.GetTotalDamage() > 0f) OnDamaged(hit);
        if (hit.m_statusEffectHash != 0 && !IsDead()) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        AddStaggerDamage(hit.GetTotalDamage() * hit.m_staggerMultiplier, hit.m_dir);
        if (empuje > 0f && !IsDead())
        {
            Vector3 dir = hit.m_dir;
            dir.y = 0f;
            m_pushForce += dir.normalized * (empuje * 0.15f / Mathf.Max(1f, m_body != null ? m_body.mass : 1f));
        }
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;

    protected virtual void OnDamaged(HitData hit) { }

    public virtual float GetBodyArmor() => 0f;

    public HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = m_damageModifiers;
        ApplyArmorDamageMods(ref mods);
        m_seman.ModifyDamageMods(ref mods);
        return mods;
    }

    protected virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || IsTeleporting()) return;
        float total = hit.GetTotalDamage();
        if (showDamageText && DamageText.instance != null)
            DamageText.instance.ShowText(mod, hit.m_point, total, IsPlayer());
        if (total <= 0.1f) return;
        if (!InGodMode()) SetHealth(GetHealth() - total);
        m_onDamaged?.Invoke(total, hit.GetAttacker());
        if (GetHealth() <= 0f) CheckDeath();
    }

    private void CheckDeath()
    {
        if (m_muerto || GetHealth() > 0f) return;
        m_muerto = true;
        OnDeath();
    }

    // The death effects play (a ragdoll among them takes the body's look), a boss sets its world key, and the body goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        foreach (GameObject go in m_deathEffects.Create(transform.position, transform.rotation, transform, 1f, -1))
        {
            Ragdoll ragdoll = go != null ? go.GetComponent<Ragdoll>() : null;
            if (ragdoll == null) continue;
            ragdoll.Setup(m_currentVel, 0f, 0f, 0f, GetComponent<CharacterDrop>(), m_level, true);
            OnRagdollCreated(ragdoll);
        }
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        m_onDeath?.Invoke();
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }

    protected virtual void OnRagdollCreated(Ragdoll ragdoll) { }

    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    // The body turns at once to where it looks (level).
    public void FaceLookDirection()
    {
        Vector3 mirar = m_lookDir;
        mirar.y = 0f;
        if (mirar.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(mirar);
    }

    // Flying: steered where it looks at the slow or fast fly speed; the height is the flyer's own (no gravity).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateFlying(float dt)
    {
        float velocidad = m_run ? m_flyFastSpeed : m_flySlowSpeed;
        if (IsStaggering() || !CanMove()) velocidad = 0f;
        Mover(velocidad, m_run ? m_runTurnSpeed : m_turnSpeed, dt);
    }

    // Whether it runs this step (asked for, and able to).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected virtual bool CheckRun(Vector3 moveDir, float dt) => m_run;

    // The animation's own motion moves the body (the stand-in animator gives none: zero).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void AddRootMotion(Vector3 vel)
    {
        if (vel.sqrMagnitude > 0f) transform.position = transform.position + vel;
    }

    public ZSyncAnimation GetZAnim() => m_zanim;

    // God mode (the console's `god`): hits land but take no health.
    public virtual bool InGodMode() => false;
}
