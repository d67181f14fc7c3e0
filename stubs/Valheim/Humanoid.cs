// Stand-in for Valheim's Humanoid (assembly_valheim): the members the project calls or patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public RandomItem[] m_randomItems = new RandomItem[0];

    public float m_blockStaminaDrain = 10f;
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_pickupEffects = new EffectList();
    public EffectList m_dropEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();
    public EffectList m_perfectBlockEffect = new EffectList();
    public EffectList m_blockEffect = new EffectList();

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    protected Attack m_previousAttack;
    protected float m_timeSinceLastAttack;
    protected float m_blockTimer = 9999f;
    protected bool m_blocking;
    private bool m_objetosDados;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected override void Start()
    {
        base.Start();
        if (m_visEquipment == null) m_visEquipment = GetComponent<VisEquipment>();
        if (!IsPlayer() && !m_objetosDados)
        {
            m_objetosDados = true;
            GiveDefaultItems();
        }
        SetupEquipment();
    }

    public Inventory GetInventory() => m_inventory;

    // ---- Default gear of creatures ----

    public void GiveDefaultItems()
    {
        // m_randomItems is never rolled here, so none of those items is given, whereas Valheim's
        // GiveDefaultItems also gives each random item whose m_chance comes up.
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomArmor.Length > 0) GiveDefaultItem(m_randomArmor[UnityEngine.Random.Range(0, m_randomArmor.Length)]);
        if (m_randomShield.Length > 0) GiveDefaultItem(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        if (m_randomSets.Length > 0)
        {
            ItemSet set = m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)];
            if (set != null) foreach (GameObject prefab in set.m_items) GiveDefaultItem(prefab);
        }
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (!m_inventory.AddItem(item)) return;
        if (item.IsEquipable() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
            EquipItem(item, false);
    }

    // ---- Frame ----

    public override void CustomFixedUpdate(float fixedDeltaTime)
    {
        base.CustomFixedUpdate(fixedDeltaTime);
        if (IsDead()) return;
        m_timeSinceLastAttack += fixedDeltaTime;
        m_blockTimer += fixedDeltaTime;
        UpdateAttack(fixedDeltaTime);
    }

    private void UpdateAttack(float dt)
    {
        if (m_currentAttack == null) return;
        m_currentAttack.Update(dt);
        if (m_currentAttack.IsDone())
        {
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
            m_timeSinceLastAttack = 0f;
        }
    }

    // ---- Attacks ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || InDodge() || !CanMove() || IsKnockedBack() || IsStaggering() || InMinorAction()) return false;
        ItemDrop.ItemData arma = GetCurrentWeapon();
        if (arma == null) return false;
        Attack plantilla = secondaryAttack ? arma.m_shared.m_secondaryAttack : arma.m_shared.m_attack;
        if (plantilla == null || plantilla.m_attackType == Attack.AttackType.None) return false;
        if (m_currentAttack != null)
        {
            m_currentAttack.Stop();
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
        Attack ataque = plantilla.Clone();
        // A bow let go shoots with its draw; an attack started with no draw running (a creature's, the host's /attack) as if drawn fully.
        if (!ataque.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, arma, m_previousAttack, m_timeSinceLastAttack, IsDrawingBow() ? GetAttackDrawPercentage() : 1f))
            return false;
        if (target != null)
        {
            Vector3 hacia = target.transform.position - transform.position;
            hacia.y = 0f;
            SetLookDir(hacia);
        }
        m_currentAttack = ataque;
        m_currentAttackIsSecondary = secondaryAttack;
        return true;
    }

    // Seconds the bow has been held drawn (the player's attack button held with a bow: Player.TensarArco), 0 when no draw runs.
    protected float m_attackDrawTime;

    public override bool IsDrawingBow() => m_attackDrawTime > 0f && GetCurrentWeapon()?.m_shared.m_attack?.m_bowDraw == true;

    // How far the bow is drawn, 0-1: the draw time over the weapon's draw duration, shorter with skill.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData arma = GetCurrentWeapon();
        if (arma == null || arma.m_shared.m_attack == null || m_attackDrawTime <= 0f) return 0f;
        float duracion = Mathf.Lerp(arma.m_shared.m_attack.m_drawDurationMin, arma.m_shared.m_attack.m_drawDurationMin * 0.2f, GetSkillFactor(arma.m_shared.m_skillType));
        return duracion > 0f ? Mathf.Clamp01(m_attackDrawTime / duracion) : 1f;
    }

    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    // The inventory weapon that hits hardest goes in hand.
    public bool EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        // The four arguments are ignored and the pick is simply the highest total damage, whereas
        // Valheim's EquipBestWeapon weighs the targets and friends passed in when choosing.
        ItemDrop.ItemData mejor = null;
        float danio = -1f;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.IsWeapon()) continue;
            float d = item.GetDamage().GetTotalDamage();
            if (d > danio) { danio = d; mejor = item; }
        }
        if (mejor == null) return false;
        return EquipItem(mejor, true);
    }

    // ---- Blocking ----

    public void SetBlocking(bool blocking)
    {
        if (blocking && !m_blocking) m_blockTimer = 0f;
        m_blocking = blocking;
    }

    public override bool IsBlocking() => m_blocking && !InAttack() && !IsStaggering() && GetCurrentBlocker() != null;

    private ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null && m_leftItem.GetBaseBlockPower() > 0f) return m_leftItem;
        return GetCurrentWeapon();
    }

    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0f) return false;
        ItemDrop.ItemData bloqueador = GetCurrentBlocker();
        if (bloqueador == null) return false;
        bool parada = bloqueador.m_shared.m_timedBlockBonus > 1f && m_blockTimer < 0.25f;
        float poder = bloqueador.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        if (parada)
        {
            float bonus = bloqueador.m_shared.m_timedBlockBonus;
            m_seman.ModifyTimedBlockBonus(ref bonus);
            poder *= bonus;
        }
        float bloqueable = hit.GetTotalBlockableDamage();
        float gasto = m_blockStaminaDrain;
        m_seman.ModifyBlockStaminaUsage(gasto, ref gasto);
        float parado = Mathf.Min(bloqueable, poder);
        UseStamina(poder > 0f ? gasto * (parado / poder) : gasto);
        bool aguanta = HaveStamina();
        if (aguanta)
        {
            hit.BlockDamage(parado);
            if (DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Blocked, hit.m_point + Vector3.up * 0.5f, parado, IsPlayer());
        }
        RaiseSkill(Skills.SkillType.Blocking, aguanta ? 2f : 1f);
        if (!aguanta || poder < bloqueable) Stagger(hit.m_dir);
        if (parada && attacker != null) attacker.Stagger(-hit.m_dir);
        return true;
    }

    public override float GetBodyArmor()
    {
        float armadura = 0f;
        if (m_chestItem != null) armadura += m_chestItem.GetArmor();
        if (m_legItem != null) armadura += m_legItem.GetArmor();
        if (m_helmetItem != null) armadura += m_helmetItem.GetArmor();
        if (m_shoulderItem != null) armadura += m_shoulderItem.GetArmor();
        if (m_utilityItem != null) armadura += m_utilityItem.GetArmor();
        return armadura;
    }

    // ---- Equipment ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item)) return false;
        if (InAttack() || InDodge()) return false;
        if (item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                if (m_rightItem != null) UnequipItem(m_rightItem, false);
                if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon && m_leftItem == null)
                    m_leftItem = item;
                else
                {
                    if (m_rightItem != null) UnequipItem(m_rightItem, false);
                    if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, false);
                    m_rightItem = item;
                }
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_leftItem != null) UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                if (m_leftItem != null) UnequipItem(m_leftItem, false);
                if (m_rightItem != null) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                if (m_leftItem != null) UnequipItem(m_leftItem, false);
                if (m_rightItem != null) UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                if (m_chestItem != null) UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                if (m_legItem != null) UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                if (m_ammoItem != null) UnequipItem(m_ammoItem, false);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                if (m_helmetItem != null) UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                if (m_shoulderItem != null) UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                if (m_utilityItem != null) UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                if (m_trinketItem != null) UnequipItem(m_trinketItem, false);
                m_trinketItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        if (triggerEquipEffects) TriggerEquipEffect(item);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (!IsItemEquiped(item)) return;
        if (m_rightItem == item) m_rightItem = null;
        else if (m_leftItem == item) m_leftItem = null;
        else if (m_chestItem == item) m_chestItem = null;
        else if (m_legItem == item) m_legItem = null;
        else if (m_ammoItem == item) m_ammoItem = null;
        else if (m_helmetItem == item) m_helmetItem = null;
        else if (m_shoulderItem == item) m_shoulderItem = null;
        else if (m_utilityItem == item) m_utilityItem = null;
        else if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
        if (triggerEquipEffects) TriggerEquipEffect(item);
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null) UnequipItem(item, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item || m_ammoItem == item
        || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item || m_trinketItem == item);

    private void TriggerEquipEffect(ItemDrop.ItemData item)
    {
        if (m_zanim != null) m_zanim.SetTrigger("equip");
    }

    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_leftItem == null && m_rightItem == null) return;
        ItemDrop.ItemData izquierda = m_leftItem;
        ItemDrop.ItemData derecha = m_rightItem;
        if (!onlyRightHand)
        {
            UnequipItem(m_leftItem, false);
            m_hiddenLeftItem = izquierda;
        }
        UnequipItem(m_rightItem, false);
        m_hiddenRightItem = derecha;
        SetupVisEquipment(m_visEquipment, false);
        if (animation && m_zanim != null) m_zanim.SetTrigger("equip_hip");
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData izquierda = m_hiddenLeftItem;
        ItemDrop.ItemData derecha = m_hiddenRightItem;
        if (izquierda == null && derecha == null) return;
        if (!onlyRightHand)
        {
            m_hiddenLeftItem = null;
            if (izquierda != null) EquipItem(izquierda, false);
        }
        m_hiddenRightItem = null;
        if (derecha != null) EquipItem(derecha, false);
        if (animation && m_zanim != null) m_zanim.SetTrigger("equip_hip");
    }

    private void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
        SetupAnimationState();
        if (this is Player jugador) jugador.UpdateEquipmentStatusEffects();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupAnimationState()
    {
        ItemDrop.ItemData.AnimationState estado = ItemDrop.ItemData.AnimationState.Unarmed;
        if (m_leftItem != null && m_leftItem.m_shared.m_animationState != ItemDrop.ItemData.AnimationState.Unarmed && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
            estado = m_leftItem.m_shared.m_animationState;
        else if (m_rightItem != null)
            estado = m_rightItem.m_shared.m_animationState;
        if (m_zanim != null)
        {
            m_zanim.SetFloat(ZSyncAnimation.GetHash("statef"), (float)estado);
            m_zanim.SetInt(ZSyncAnimation.GetHash("statei"), (int)estado);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null) return;
        if (!isRagdoll)
        {
            visEq.SetLeftItem(Hash(m_leftItem), m_leftItem != null ? m_leftItem.m_variant : 0, m_leftItem != null ? m_leftItem.m_quality : 0);
            visEq.SetRightItem(Hash(m_rightItem), m_rightItem != null ? m_rightItem.m_quality : 0);
            visEq.SetLeftBackItem(Hash(m_hiddenLeftItem), m_hiddenLeftItem != null ? m_hiddenLeftItem.m_variant : 0, m_hiddenLeftItem != null ? m_hiddenLeftItem.m_quality : 0);
            visEq.SetRightBackItem(Hash(m_hiddenRightItem), m_hiddenRightItem != null ? m_hiddenRightItem.m_quality : 0);
        }
        visEq.SetChestItem(Hash(m_chestItem));
        visEq.SetLegItem(Hash(m_legItem));
        visEq.SetHelmetItem(Hash(m_helmetItem));
        visEq.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0, m_shoulderItem != null ? m_shoulderItem.m_quality : 0);
        visEq.SetUtilityItem(Hash(m_utilityItem));
        visEq.SetTrinketItem(m_trinketItem != null && m_trinketItem.m_dropPrefab != null ? m_trinketItem.m_dropPrefab.name : "");
    }

    private static int Hash(ItemDrop.ItemData item) =>
        item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnRagdollCreated(Ragdoll ragdoll)
    {
        VisEquipment vis = ragdoll.GetComponent<VisEquipment>();
        if (vis != null) SetupVisEquipment(vis, true);
    }

    // ---- Picking up and using items ----

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || (autoPickupDelay && !drop.CanPickup())) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        if (item.m_dropPrefab == null && ObjectDB.instance != null) item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go));
        int pila = item.m_stack;
        if (!m_inventory.AddItem(item)) return false;
        m_pickupEffects.Create(transform.position, Quaternion.identity);
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy();
        else Destroy(go);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, pila, item.GetIcon());
        if (autoequip && item.IsWeapon() && GetCurrentWeapon() == (m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null))
            EquipItem(item, true);
        return true;
    }


    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        // Used on what the player looks at (a hotbar key, not the inventory window): that thing takes it if it can.
        GameObject encima = this is Player jugador ? jugador.GetHoverObject() : null;
        Interactable usable = encima != null && !fromInventoryGui ? encima.GetComponentInParent<Interactable>() : null;
        if (usable != null && usable.UseItem(this, item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (ConsumeItem(inventory, item) && m_zanim != null) m_zanim.SetTrigger("eat");
            return;
        }
        if (inventory == m_inventory && item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item, true);
            else EquipItem(item, true);
        }
    }

    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_consumeStatusEffect == null) return false;
        m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveOneItem(item);
        return true;
    }

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
}
