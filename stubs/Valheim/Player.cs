// Stand-in for Valheim's Player (assembly_valheim): the members the project calls or patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Runs the character of a player. For the local, living player, Update reads input through ZInput
/// and drives movement, attacks, the hotbar and the build ghost. CustomFixedUpdate advances
/// teleporting, attaching, stamina, eitr and food timers, and refreshes known recipes once a
/// second. Up to three food entries set the health, stamina and eitr maxima through
/// GetTotalFoodValue, and hooks on m_seman scale drains, regeneration and skill gains. Every Player
/// joins a shared list in Awake and leaves it in OnDestroy, and the range queries walk that list. A
/// recipe becomes known once its station has been within build range and its materials have been in
/// the inventory.
/// </summary>
public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxCarryWeight = 300f;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenTimeMultiplier = 1f;
    public float m_staminaRegenDelay = 1f;
    public float m_eiterRegen = 5f;
    public float m_eitrRegenDelay = 1f;
    public float m_runStaminaDrain = 10f;
    public float m_sneakStaminaDrain = 5f;
    public float m_swimStaminaDrainMinSkill = 5f;
    public float m_swimStaminaDrainMaxSkill = 2f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_encumberedStaminaDrain = 10f;
    public float m_autoPickupRange = 2f;
    public EffectList m_skillLevelupEffects = new EffectList();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private Skills m_skills;
    private readonly List<Food> m_foods = new List<Food>();
    private float m_stamina = 50f;
    private float m_maxStamina = 50f;
    private float m_eitr;
    private float m_maxEitr;
    private float m_staminaRegenTimer;
    private float m_eitrRegenTimer;
    private float m_foodUpdateTimer;
    private float m_foodRegenTimer;
    private float m_runSkillTimer;
    private float m_swimSkillTimer;
    private float m_sneakSkillTimer;
    private float m_dodgeTimer;
    private float m_queuedAttackTimer;
    private float m_queuedSecondAttackTimer;
    private float m_recetasTimer;
    private long m_playerID;
    private string m_playerName = "";
    private bool m_firstSpawn = true;
    private bool m_noPlacementCost;

    private bool m_teleporting;
    private bool m_distantTeleport;
    private float m_teleportTimer;
    private float m_teleportCooldown;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot = Quaternion.identity;

    private Quaternion m_lookYaw = Quaternion.identity;
    private float m_lookPitch;

    private string m_emoteState = "";
    private bool m_attached;
    private string m_attachAnimation = "";
    private bool m_attachedToShip;
    private Transform m_attachPoint;
    private bool m_sleeping;

    private string m_guardianPower = "";
    private StatusEffect m_guardianSE;
    private float m_guardianPowerCooldown;

    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        m_lookYaw = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnInventoryChanged));
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_stamina = stamina;
        m_maxEitr = eitr;
        m_eitr = eitr;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player mejor = null;
        float dist = maxRange;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < dist)
            {
                dist = d;
                mejor = p;
            }
        }
        return mejor;
    }

    public override bool IsPlayer() => true;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie = false)
    {
        // Food and the mods' bonuses set the bars; a fresh character starts with them full.
        UpdateFood(0f, true);
        if (m_firstSpawn)
        {
            m_firstSpawn = false;
            SetHealth(GetMaxHealth());
            m_stamina = m_maxStamina;
            m_eitr = m_maxEitr;
        }
        m_teleportCooldown = 0f;
    }

    // ---- Frame ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_localPlayer != this || IsDead()) return;
        AutoPickup(Time.deltaTime);
        bool entrada = TakeInput();
        LeerControles(entrada);
        UpdatePlacementGhost(false);
        if (!entrada) return;
        if (ZInput.GetButtonDown("GP")) StartGuardianPower();
        for (int i = 1; i <= 8; i++)
            if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
    }

    // What the game's PlayerController gives the player each frame: look, move, run, crouch, jump, block, attack.
    private void LeerControles(bool entrada)
    {
        if (!entrada)
        {
            SetMoveDir(Vector3.zero);
            SetBlocking(false);
            return;
        }
        // The host's mouse is the pointer of the windows: its sideways motion turns the look; up and down is /look's.
        Vector2 raton = ZInput.GetMouseDelta();
        SetMouseLook(new Vector2(raton.x, 0f));
        if (AlwaysRotateCamera()) FaceLookDirection();
        Vector3 mover = Vector3.zero;
        if (ZInput.GetButton("Forward")) mover += Vector3.forward;
        if (ZInput.GetButton("Backward")) mover += Vector3.back;
        if (ZInput.GetButton("Left")) mover += Vector3.left;
        if (ZInput.GetButton("Right")) mover += Vector3.right;
        SetMoveDir(m_lookYaw * mover.normalized);
        SetRun(ZInput.GetButton("Run"));
        if (ZInput.GetButtonDown("Crouch")) m_crouch = !m_crouch;
        SetBlocking(ZInput.GetButton("Block"));
        if (ZInput.GetButtonDown("Jump"))
        {
            if (m_blocking && mover.sqrMagnitude > 0f) Dodge(m_moveDir);
            else Jump();
        }
        // A press is kept for half a second, so a swing asked for during another one follows it; a bow draws instead.
        if (!TensarArco(ZInput.GetButton("Attack")) && ZInput.GetButtonDown("Attack"))
        {
            m_queuedAttackTimer = 0.5f;
            m_queuedSecondAttackTimer = 0f;
        }
        if (ZInput.GetButtonDown("SecondaryAttack"))
        {
            m_queuedSecondAttackTimer = 0.5f;
            m_queuedAttackTimer = 0f;
        }
        m_queuedAttackTimer -= Time.deltaTime;
        m_queuedSecondAttackTimer -= Time.deltaTime;
        if (m_queuedAttackTimer > 0f && StartAttack(null, false)) m_queuedAttackTimer = 0f;
        if (m_queuedSecondAttackTimer > 0f && StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
        if (mover.sqrMagnitude > 0f && InEmote()) StopEmote();
        if ((mover.sqrMagnitude > 0f || ZInput.GetButtonDown("Jump")) && IsAttached()) AttachStop();
    }

    // A bow (m_bowDraw) draws while the attack button is held and shoots with that draw as it is let go; false for other weapons.
    private bool TensarArco(bool pulsado)
    {
        ItemDrop.ItemData arma = GetCurrentWeapon();
        if (arma?.m_shared.m_attack == null || !arma.m_shared.m_attack.m_bowDraw)
        {
            m_attackDrawTime = 0f;
            return false;
        }
        if (pulsado && (m_attackDrawTime > 0f || !InAttack())) m_attackDrawTime += Time.deltaTime;
        else if (!pulsado && m_attackDrawTime > 0f)
        {
            StartAttack(null, false);
            m_attackDrawTime = 0f;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        SetLookDir(m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward);
    }

    // The player's hands are free unless a text field or a window has them.
    protected override bool TakeInput() =>
        !IsDead() && !IsTeleporting() && !IsSleeping()
        && (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible()
        && !StoreGui.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && !GameCamera.InFreeFly();

    public override void CustomFixedUpdate(float fixedDeltaTime)
    {
        base.CustomFixedUpdate(fixedDeltaTime);
        if (IsDead()) return;
        UpdateTeleport(fixedDeltaTime);
        UpdateAttach();
        UpdateStats(fixedDeltaTime);
        if (m_dodgeTimer > 0f) m_dodgeTimer -= fixedDeltaTime;
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown -= fixedDeltaTime;
        m_recetasTimer += fixedDeltaTime;
        if (m_recetasTimer >= 1f)
        {
            m_recetasTimer = 0f;
            UpdateKnownRecipesList();
        }
    }

    private void UpdateStats(float dt)
    {
        if (IsTeleporting()) return;
        UpdateFood(dt, false);
        bool cargado = IsEncumbered();
        float maxStamina = GetMaxStamina();
        float factor = 1f;
        if (IsBlocking()) factor *= 0.8f;
        if ((IsSwimming() && !IsOnGround()) || InAttack() || InDodge() || cargado) factor = 0f;
        float regen = maxStamina > 0f ? (m_staminaRegen + (1f - m_stamina / maxStamina) * m_staminaRegen * m_staminaRegenTimeMultiplier) * factor : 0f;
        float staminaMultiplier = 1f;
        m_seman.ModifyStaminaRegen(ref staminaMultiplier);
        regen *= staminaMultiplier;
        m_staminaRegenTimer -= dt;
        if (m_stamina < maxStamina && m_staminaRegenTimer <= 0f) m_stamina = Mathf.Min(maxStamina, m_stamina + regen * dt);

        float maxEitr = GetMaxEitr();
        float factorEitr = (InAttack() || InDodge()) ? 0f : (IsBlocking() ? 0.8f : 1f);
        float regenEitr = maxEitr > 0f ? (m_eiterRegen + (1f - m_eitr / maxEitr) * m_eiterRegen) * factorEitr : 0f;
        float eitrMultiplier = 1f;
        m_seman.ModifyEitrRegen(ref eitrMultiplier);
        regenEitr *= eitrMultiplier;
        m_eitrRegenTimer -= dt;
        if (m_eitr < maxEitr && m_eitrRegenTimer <= 0f) m_eitr = Mathf.Min(maxEitr, m_eitr + regenEitr * dt);

        if (cargado && m_moveDir.sqrMagnitude > 0.01f) UseStamina(m_encumberedStaminaDrain * dt);
        if (m_crouch && m_moveDir.sqrMagnitude > 0.01f)
        {
            float gasto = m_sneakStaminaDrain;
            m_seman.ModifySneakStaminaUsage(gasto, ref gasto);
            UseStamina(gasto * dt);
            m_sneakSkillTimer += dt;
            if (m_sneakSkillTimer > 1f) { m_sneakSkillTimer = 0f; RaiseSkill(Skills.SkillType.Sneak, 1f); }
        }
    }

    protected override void OnRunning(Vector3 moveDir, float dt)
    {
        float gasto = m_runStaminaDrain * Mathf.Lerp(1f, 0.5f, GetSkillFactor(Skills.SkillType.Run));
        m_seman.ModifyRunStaminaDrain(gasto, ref gasto, moveDir);
        UseStamina(gasto * dt);
        if (!HaveStamina()) { SetRun(false); return; }
        m_runSkillTimer += dt;
        if (m_runSkillTimer > 1f) { m_runSkillTimer = 0f; RaiseSkill(Skills.SkillType.Run, 1f); }
    }

    protected override void OnSwimming(Vector3 targetVel, float dt)
    {
        float gasto = Mathf.Lerp(m_swimStaminaDrainMinSkill, m_swimStaminaDrainMaxSkill, GetSkillFactor(Skills.SkillType.Swim));
        m_seman.ModifySwimStaminaUsage(gasto, ref gasto);
        UseStamina(gasto * dt);
        m_swimSkillTimer += dt;
        if (m_swimSkillTimer > 2f) { m_swimSkillTimer = 0f; RaiseSkill(Skills.SkillType.Swim, 1f); }
        Ahogarse(dt);
    }

    public void Dodge(Vector3 dodgeDir)
    {
        if (InDodge() || InAttack() || !CanMove() || !IsOnGround()) return;
        float gasto = m_dodgeStaminaUsage;
        m_seman.ModifyDodgeStaminaUsage(gasto, ref gasto);
        if (!HaveStamina(gasto)) return;
        UseStamina(gasto);
        m_dodgeTimer = 0.5f;
        if (m_zanim != null) m_zanim.SetTrigger("dodge");
    }

    // The dodge roll itself is what makes the player untouchable.
    public bool IsDodgeInvincible() => InDodge();

    // PvP is off unless switched on (single player: nobody switches it).
    private bool m_pvp;
    public bool IsPVPEnabled() => m_pvp;

    /// <summary>
    /// The dodge lasts the 0.5 s that Dodge sets, and IsDodgeInvincible reports all of it. In the
    /// game, the invincible part is a window within the roll that its animation sets.
    /// </summary>
    public override bool InDodge() => m_dodgeTimer > 0f;

    // ---- Stamina and eitr ----

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetStaminaPercentage() => m_maxStamina > 0f ? m_stamina / m_maxStamina : 0f;
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseStamina(float v)
    {
        if (v == 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public override void AddStamina(float v)
    {
        m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    }

    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public float GetEitrPercentage() => m_maxEitr > 0f ? m_eitr / m_maxEitr : 0f;
    public override bool HaveEitr(float amount = 0f) => m_eitr > amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseEitr(float v)
    {
        if (v == 0f) return;
        m_eitr = Mathf.Max(0f, m_eitr - v);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }

    public override void AddEitr(float v)
    {
        m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    }

    // ---- Food ----

    public List<Food> GetFoods() => m_foods;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    private void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer >= 1f || forceUpdate)
        {
            if (!forceUpdate) m_foodUpdateTimer -= 1f;
            if (!forceUpdate)
            {
                foreach (Food food in m_foods.ToArray())
                {
                    food.m_time -= 1f;
                    if (food.m_time <= 0f)
                    {
                        Message(MessageHud.MessageType.Center, "$msg_food_done", 0, null);
                        m_foods.Remove(food);
                    }
                }
            }
            GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            SetMaxHealth(hp);
            m_maxStamina = stamina;
            m_stamina = Mathf.Min(m_stamina, m_maxStamina);
            m_maxEitr = eitr;
            m_eitr = Mathf.Min(m_eitr, m_maxEitr);
        }
        if (forceUpdate) return;
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer >= 10f)
        {
            m_foodRegenTimer = 0f;
            float regen = 0f;
            foreach (Food food in m_foods) regen += food.m_item.m_shared.m_foodRegen;
            if (regen > 0f)
            {
                float regenMultiplier = 1f;
                m_seman.ModifyHealthRegen(ref regenMultiplier);
                Heal(regen * regenMultiplier, true);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food food in m_foods)
        {
            if (food.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                if (food.CanEatAgain()) return true;
                if (showMessages) Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name, 0, null);
                return false;
            }
        }
        foreach (Food food in m_foods)
            if (food.CanEatAgain()) return true;
        if (m_foods.Count >= 3)
        {
            if (showMessages) Message(MessageHud.MessageType.Center, "$msg_isfull", 0, null);
            return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false)) return false;
        Message(MessageHud.MessageType.Center, "$msg_ate " + item.m_shared.m_name, 0, null);
        foreach (Food food in m_foods)
        {
            if (food.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                if (!food.CanEatAgain()) return false;
                LlenarComida(food, item);
                UpdateFood(0f, true);
                return true;
            }
        }
        if (m_foods.Count < 3)
        {
            Food nueva = new Food();
            LlenarComida(nueva, item);
            m_foods.Add(nueva);
            UpdateFood(0f, true);
            return true;
        }
        Food gastada = null;
        foreach (Food food in m_foods)
            if (food.CanEatAgain() && (gastada == null || food.m_time < gastada.m_time)) gastada = food;
        if (gastada == null) return false;
        LlenarComida(gastada, item);
        UpdateFood(0f, true);
        return true;
    }

    private static void LlenarComida(Food food, ItemDrop.ItemData item)
    {
        food.m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food;
        food.m_stamina = item.m_shared.m_foodStamina;
        food.m_eitr = item.m_shared.m_foodEitr;
    }

    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        ItemDrop.ItemData.SharedData sh = item.m_shared;
        bool comida = sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f;
        if (comida && !CanEat(item, true)) return false;
        if (sh.m_consumeStatusEffect != null && m_seman.HaveStatusEffect(sh.m_consumeStatusEffect.NameHash()))
        {
            Message(MessageHud.MessageType.Center, "$msg_cantconsume", 0, null);
            return false;
        }
        if (sh.m_consumeStatusEffect != null) m_seman.AddStatusEffect(sh.m_consumeStatusEffect, true);
        if (comida) EatFood(item);
        inventory.RemoveOneItem(item);
        return true;
    }

    // ---- Carrying ----

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(limit, ref limit);
        return limit;
    }

    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    // ---- Skills ----

    public override Skills GetSkills()
    {
        if (m_skills == null) m_skills = GetComponent<Skills>();
        return m_skills;
    }

    public override float GetSkillLevel(Skills.SkillType skill)
    {
        Skills s = GetSkills();
        return s != null ? s.GetSkillLevel(skill) : 0f;
    }

    public override float GetSkillFactor(Skills.SkillType skill)
    {
        Skills s = GetSkills();
        return s != null ? s.GetSkillFactor(skill) : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (skill == Skills.SkillType.None) return;
        float multiplier = 1f;
        m_seman.ModifyRaiseSkill(skill, ref multiplier);
        value *= multiplier;
        Skills s = GetSkills();
        if (s != null) s.RaiseSkill(skill, value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        // Only plays the level-up effect here; the game also shows a message naming the skill and
        // its new level.
        m_skillLevelupEffects.Create(GetHeadPoint(), transform.rotation, transform, 1f, -1);
    }

    // ---- Hotbar and items ----

    // Items lying within reach go into the inventory by themselves (unless they say otherwise or there is no room).
    private void AutoPickup(float dt)
    {
        if (IsTeleporting()) return;
        foreach (ItemDrop drop in ItemDrop.GetInstances().ToArray())
        {
            if (drop == null || !drop.m_autoPickup || !drop.gameObject.activeInHierarchy) continue;
            if (Vector3.Distance(drop.transform.position, transform.position) > m_autoPickupRange) continue;
            Pickup(drop.gameObject, true, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) AddKnownItem(item);
        UpdateKnownRecipesList();
    }

    private void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item == null || string.IsNullOrEmpty(item.m_shared.m_name)) return;
        m_knownMaterial.Add(item.m_shared.m_name);
    }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public bool NoCostCheat() => m_noPlacementCost;

    public bool KnowStationLevel(string name, int level) => m_knownStations.TryGetValue(name, out int nivel) && nivel >= level;

    // Stations in reach become known; a recipe becomes known once its station and every material it asks for are.
    private void UpdateKnownRecipesList()
    {
        foreach (CraftingStation estacion in UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
        {
            if (estacion == null || string.IsNullOrEmpty(estacion.m_name)) continue;
            if (Vector3.Distance(estacion.transform.position, transform.position) > estacion.m_rangeBuild) continue;
            // A station is recorded once, at level 1, and never raised. A recipe whose
            // m_minStationLevel is above 1 is therefore never discovered here, whereas the game
            // records and updates each station's level.
            if (!m_knownStations.ContainsKey(estacion.m_name)) m_knownStations[estacion.m_name] = 1;
        }
        ObjectDB db = ObjectDB.instance;
        if (db == null) return;
        foreach (Recipe recipe in db.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
            string nombre = recipe.m_item.m_itemData.m_shared.m_name;
            if (m_knownRecipes.Contains(nombre)) continue;
            if (HaveRequirements(recipe, true, 0)) m_knownRecipes.Add(nombre);
        }
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel)
    {
        if (recipe == null) return false;
        if (recipe.m_craftingStation != null)
        {
            if (discover)
            {
                if (!KnowStationLevel(recipe.m_craftingStation.m_name, recipe.m_minStationLevel)) return false;
            }
            else if (!EstacionCerca(recipe.m_craftingStation.m_name)) return false;
        }
        return HaveRequirementItems(recipe, discover, qualityLevel);
    }

    private bool EstacionCerca(string nombre)
    {
        foreach (CraftingStation estacion in UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
            if (estacion != null && estacion.m_name == nombre && Vector3.Distance(estacion.transform.position, transform.position) <= estacion.m_rangeBuild)
                return true;
        return false;
    }

    private bool HaveRequirementItems(Recipe recipe, bool discover, int qualityLevel)
    {
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            string nombre = req.m_resItem.m_itemData.m_shared.m_name;
            if (discover)
            {
                if (req.m_amount <= 0) continue;
                if (recipe.m_requireOnlyOneIngredient)
                {
                    if (m_knownMaterial.Contains(nombre)) return true;
                }
                else if (!m_knownMaterial.Contains(nombre)) return false;
                continue;
            }
            int hace = req.GetAmount(qualityLevel);
            int tiene = m_inventory.CountItems(nombre);
            if (recipe.m_requireOnlyOneIngredient)
            {
                if (tiene >= hace) return true;
            }
            else if (tiene < hace) return false;
        }
        return !recipe.m_requireOnlyOneIngredient;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req == null || req.m_resItem == null) continue;
            int cantidad = req.GetAmount(qualityLevel);
            if (cantidad > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, cantidad);
        }
    }

    // ---- Guardian power ----

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name;
        ObjectDB db = ObjectDB.instance;
        m_guardianSE = db != null && !string.IsNullOrEmpty(name) ? db.GetStatusEffect(name.GetStableHashCode()) : null;
    }

    public bool StartGuardianPower()
    {
        if (m_guardianSE == null) return false;
        if (InAttack() || InDodge() || !CanMove() || IsStaggering()) return false;
        if (m_guardianPowerCooldown > 0f)
        {
            Message(MessageHud.MessageType.TopLeft, "$hud_powernotready", 0, null);
            return false;
        }
        if (m_zanim != null) m_zanim.SetTrigger("gpower");
        m_seman.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    // ---- Emotes, sitting, beds ----

    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (!CanMove() || InAttack() || IsAttached()) return false;
        m_crouch = false;
        if (oneshot)
        {
            if (m_zanim != null) m_zanim.SetTrigger("emote_" + emote);
            return true;
        }
        StopEmote();
        m_emoteState = emote;
        if (m_zanim != null) m_zanim.SetBool("emote_" + emote, true);
        return true;
    }

    private void StopEmote()
    {
        if (m_emoteState == "") return;
        if (m_zanim != null) m_zanim.SetBool("emote_" + m_emoteState, false);
        m_emoteState = "";
    }

    public override bool InEmote() => m_emoteState != "";
    public bool IsSitting() => (m_attached && m_attachAnimation == "attach_chair") || m_emoteState == "sit";
    public bool InBed() => m_attached && m_attachAnimation == "attach_bed";
    public bool IsSleeping() => m_sleeping;
    public override bool IsAttached() => m_attached;
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;
    public Ship GetStandingOnShip() => IsOnGround() ? Ship.DeJugador(this) : null;

    // A build tool (hammer, hoe, cultivator) in the right hand: its piece table puts the player in place mode.
    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;

    public Heightmap.Biome GetCurrentBiome()
    {
        Vector3 pos = transform.position;
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos.x, pos.z) : Heightmap.Biome.None;
    }

    // ---- Teleport ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        if (m_teleportCooldown < 2f) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportCooldown = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public override bool IsTeleporting() => m_teleporting;

    // ---- Hits ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDamaged(HitData hit)
    {
        base.OnDamaged(hit);
    }

    // ---- Status effects of the equipped items ----

    private readonly HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    // What the equipped items give is on; what they no longer give is off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void UpdateEquipmentStatusEffects()
    {
        HashSet<StatusEffect> ahora = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in GetInventory().GetEquippedItems())
            if (item.m_shared.m_equipStatusEffect != null) ahora.Add(item.m_shared.m_equipStatusEffect);
        foreach (StatusEffect se in m_equipmentStatusEffects)
            if (!ahora.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash());
        foreach (StatusEffect se in ahora)
            if (!m_equipmentStatusEffects.Contains(se)) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.UnionWith(ahora);
    }

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            m_teleportCooldown += dt;
            return;
        }
        m_teleportCooldown = 0f;
        m_teleportTimer += dt;
        if (m_teleportTimer <= 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_lookYaw = Quaternion.Euler(0f, m_teleportTargetRot.eulerAngles.y, 0f);
        SetLookDir(m_teleportTargetRot * Vector3.forward);
        m_pushForce = Vector3.zero;
        m_maxAirAltitude = m_teleportTargetPos.y;
        // A distant teleport keeps the player teleporting until 8 s have passed, without the
        // game's wait for the target area to be ready.
        if (m_teleportTimer > 8f || !m_distantTeleport) m_teleporting = false;
    }

    // ---- Messages ----

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool quiet = false)
    {
        if (m_localPlayer != this || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---- Death ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        // Clears food, status effects and equipment, but the inventory stays with the player. No
        // tombstone is made, unlike the game, which moves the carried items into one.
        m_foods.Clear();
        Skills s = GetSkills();
        if (s != null) s.OnDeath();
        m_seman.RemoveAllStatusEffects(true);
        UnequipAllItems();
        m_onDeath?.Invoke();
        Message(MessageHud.MessageType.Center, "$msg_youdied", 0, null);
    }

    // ---- What the player looks at, using it, and building (the hammer) ----

    private float m_lastHoverInteractTime;

    // Reach of the player's hands: the nearest thing to use or a creature within it is what the player looks at.
    private const float AlcanceInteraccion = 3.5f;

    // The nearest usable object (Interactable or Hoverable) or other creature within reach, or null.
    public GameObject GetHoverObject()
    {
        // Chooses by straight distance in any direction over every MonoBehaviour in the scene. The
        // game casts a ray along the camera's view to find what the player looks at.
        GameObject mejor = null;
        float distancia = AlcanceInteraccion;
        foreach (MonoBehaviour mb in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (mb == null || !mb.isActiveAndEnabled || mb.gameObject == gameObject) continue;
            Character c = mb as Character;
            if (!(mb is Interactable) && !(mb is Hoverable) && (c == null || c.IsDead())) continue;
            float d = Vector3.Distance(transform.position, mb.transform.position);
            if (d > distancia) continue;
            distancia = d;
            mejor = mb.gameObject;
        }
        return mejor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack() || InDodge()) return;
        if (hold && Time.time - m_lastHoverInteractTime < 0.2f) return;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null) return;
        m_lastHoverInteractTime = Time.time;
        if (interactable.Interact(this, hold, alt) && m_zanim != null) m_zanim.SetTrigger("interact");
    }

    // The hammer puts the piece's prefab in the world (its ZNetView makes the ZDO), with this player as its creator.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        if (piece == null) return false;
        // Neither checks nor takes the piece's m_resources; the game spends them unless the
        // no-cost mode is on.
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        Piece puesta = go.GetComponent<Piece>();
        if (puesta != null)
        {
            puesta.SetCreator(GetPlayerID());
            puesta.OnPlaced();
        }
        WearNTear wnt = go.GetComponent<WearNTear>();
        if (wnt != null) wnt.OnPlaced();
        if (doAttack && m_zanim != null) m_zanim.SetTrigger("swing_hammer");
        return true;
    }


    // 0 = male body, 1 = female body (the VisEquipment's model).
    public int GetPlayerModel()
    {
        VisEquipment vis = GetComponent<VisEquipment>();
        return vis != null ? vis.GetModelIndex() : 0;
    }

    // Whether the body turns with the camera every frame (the game: while aiming a bow or a throw; false otherwise). Read as the controls are taken.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AlwaysRotateCamera() => false;

    // Running needs stamina.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected override bool CheckRun(Vector3 moveDir, float dt) => m_run && HaveStamina();

    // Run and jog speed of the player (Character.UpdateWalking multiplies its speeds by them).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetRunSpeedFactor() => 1f;

    /// <summary>
    /// Both speed factors are fixed at 1 here, whereas the game derives them from the Run skill and
    /// the equipment's movement modifiers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetJogSpeedFactor() => 1f;

    // The players within range of a point.
    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players)
            if (Vector3.Distance(p.transform.position, point) < range)
                players.Add(p);
    }

    // ---- Build mode: the ghost of the piece about to be placed, on the ground 3 m ahead ----
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon }

    // The piece chosen to place (the stand-in's piece selection: the host's /place sets it), or null.
    public Piece m_piezaElegida;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private bool m_placementGhostValid;

    public GameObject GetPlacementGhost() => m_placementGhost;

    // Whether the piece can go where its ghost stands.
    public bool PlacementGhostValid() => m_placementGhost != null && m_placementStatus == PlacementStatus.Valid && m_placementGhostValid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_piezaElegida == null)
        {
            if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        if (m_placementGhost == null || Utils.GetPrefabName(m_placementGhost) != m_piezaElegida.gameObject.name)
        {
            if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
            // The ghost is no networked object: its ZNetView makes no ZDO.
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = UnityEngine.Object.Instantiate(m_piezaElegida.gameObject);
            ZNetView.m_forceDisableInit = false;
            m_placementGhost.name = m_piezaElegida.gameObject.name;
            // The ghost is on the ghost layer: the placing ray passes through it.
            foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = LayerMask.NameToLayer("ghost");
        }
        Vector3 frente = transform.forward;
        frente.y = 0f;
        if (frente.sqrMagnitude < 0.0001f) frente = Vector3.forward;
        Vector3 punto = transform.position + frente.normalized * 3f;
        // It stands on what is solid there: the ground, or the top of the piece the player looks at.
        ZoneSystem.instance.GetSolidHeight(punto, out punto.y);
        m_placementGhost.transform.position = punto;
        // No building inside a location that forbids it.
        m_placementStatus = Location.IsInsideNoBuildLocation(punto) ? PlacementStatus.NoBuildZone : PlacementStatus.Valid;
        SetPlacementGhostValid(true);
    }

    private void SetPlacementGhostValid(bool valid)
    {
        m_placementGhostValid = valid;
    }

    // ---- Attaching (a bed) and sleeping ----

    // The player lies or sits at the attach point until a move or a jump gets it up.
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        if (m_attached) return;
        StopEmote();
        m_attached = true;
        m_attachAnimation = attachAnimation;
        m_attachedToShip = onShip;
        m_attachPoint = attachPoint;
        transform.position = attachPoint.position;
        transform.rotation = attachPoint.rotation;
        SetMoveDir(Vector3.zero);
        if (m_zanim != null) m_zanim.SetBool(attachAnimation, true);
    }

    public void AttachStop()
    {
        if (m_sleeping || !m_attached) return;
        if (m_zanim != null) m_zanim.SetBool(m_attachAnimation, false);
        m_attached = false;
        m_attachAnimation = "";
        m_attachedToShip = false;
        m_attachPoint = null;
    }

    // Attached, the player stays at the attach point; it gets up when the seat is gone.
    private void UpdateAttach()
    {
        if (!m_attached) return;
        if (m_attachPoint == null)
        {
            AttachStop();
            return;
        }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
    }

    // Falling asleep and waking up (Game.UpdateSleeping): the morning greets the sleeper.
    public void SetSleeping(bool sleep)
    {
        if (m_sleeping == sleep) return;
        m_sleeping = sleep;
        if (!sleep) Message(MessageHud.MessageType.Center, "$msg_goodmorning", 0, null);
    }

    // ---- Drowning ----

    private float m_drownDamageTimer;

    // A swimmer out of stamina takes a twentieth of its health each second.
    private void Ahogarse(float dt)
    {
        if (HaveStamina())
        {
            m_drownDamageTimer = 0f;
            return;
        }
        m_drownDamageTimer += dt;
        if (m_drownDamageTimer <= 1f) return;
        m_drownDamageTimer = 0f;
        HitData hit = new HitData();
        hit.m_damage.m_damage = Mathf.CeilToInt(GetMaxHealth() / 20f);
        hit.m_point = GetCenterPoint();
        hit.m_dir = Vector3.down;
        hit.m_pushForce = 10f;
        hit.m_hitType = HitData.HitType.Drowning;
        Damage(hit);
    }

    // God mode, toggled by the console's `god`.
    private bool m_godMode;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public override bool InGodMode() => m_godMode;
}
