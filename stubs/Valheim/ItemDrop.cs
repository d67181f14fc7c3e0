// Stand-in for Valheim's ItemDrop (assembly_valheim): the members the project calls or patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public StatusEffect m_attackStatusEffect;
            public bool m_canBeReparied = true;
            public bool m_destroyBroken = true;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public PieceTable m_buildPieces;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public float m_durabilityDrain = 1f;
            public float m_movementModifier;
            public float m_deflectionForce;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public SharedData m_shared = new SharedData();
        [NonSerialized] public bool m_equipped;
        [NonSerialized] public GameObject m_dropPrefab;
        [NonSerialized] public int m_gridX;
        [NonSerialized] public int m_gridY;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool: case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon: case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow: case ItemType.Shield: case ItemType.Helmet: case ItemType.Chest: case ItemType.Legs:
                case ItemType.Shoulder: case ItemType.Ammo: case ItemType.Torch: case ItemType.Utility: case ItemType.Attach_Atgeir:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft
                || t == ItemType.Torch || t == ItemType.Attach_Atgeir;
        }

        public bool IsTwoHanded()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Bow || t == ItemType.Attach_Atgeir;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;

        public float GetWeight(int stackOverride) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes danio = m_shared.m_damages;
            int niveles = Mathf.Max(0, m_quality - 1);
            if (niveles > 0) danio.Add(m_shared.m_damagesPerLevel, niveles);
            return danio;
        }

        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;

        public float GetBaseBlockPower() => m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;

        public float GetBlockPower(float skillFactor)
        {
            float poder = GetBaseBlockPower();
            return poder + poder * skillFactor * 0.5f;
        }

        public Sprite GetIcon()
        {
            Sprite[] iconos = m_shared.m_icons;
            if (iconos == null || iconos.Length == 0) return null;
            return iconos[Mathf.Clamp(m_variant, 0, iconos.Length - 1)];
        }
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;
    private float m_spawnTime;

    /// <summary>
    /// Unlike the game's Awake, this one reads no saved item data from the ZNetView; it only
    /// registers the instance, notes the spawn time and fills m_dropPrefab from ObjectDB.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_instances.Add(this);
        m_spawnTime = Time.time;
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    // No physics in the stand-in: an item whose body is not kinematic falls onto what is solid under it, as the game's physics puts it.
    private void FixedUpdate()
    {
        Rigidbody cuerpo = GetComponent<Rigidbody>();
        Vector3 p = transform.position;
        if (cuerpo != null && !cuerpo.isKinematic && ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float suelo, 0) && p.y > suelo)
            transform.position = new Vector3(p.x, suelo, p.z);
    }

    public static List<ItemDrop> GetInstances() => s_instances;

    // A dropped item can be taken once it has been lying there a moment.
    public bool CanPickup() => Time.time - m_spawnTime > 0.5f;

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
    }

    /// <summary>
    /// The given ItemData object itself becomes the drop's data, where the game drops a clone of
    /// it; here the caller's item gets the new stack, and its equipped flag is set to false.
    /// Nothing is written to the network view.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}
