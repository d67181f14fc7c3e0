// Stand-in for Valheim's Attack (assembly_valheim): the members the project calls or patches.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Stub of the game's attack: Start checks ammo, stamina and Eitr, charges them, wears a player's
/// weapon and resets the swing state. Update then advances a timer scaled by the animation speed,
/// starting the trail at half of m_momentoGolpe and the hit at m_momentoGolpe. IsDone reports the
/// end after m_duracionAtaque seconds or after Stop. The hit either launches one projectile or
/// damages characters and world objects within range and the arc.
/// </summary>
[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public bool m_loopingAttack;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_raiseSkillAmount = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackRayWidth;
    public int m_attackChainLevels;
    public float m_drawDurationMin;
    // A bow: the player draws it while the attack button is held (m_drawDurationMin seconds at skill 0) and it shoots as it is let go.
    public bool m_bowDraw;
    public float m_attackAngle = 90f;
    public float m_duracionAtaque = 0.8f;
    public float m_momentoGolpe = 0.35f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;

    [NonSerialized] private Humanoid m_character;
    [NonSerialized] private ItemDrop.ItemData m_weapon;
    [NonSerialized] private ZSyncAnimation m_zanim;
    [NonSerialized] private CharacterAnimEvent m_animEvent;
    [NonSerialized] private int m_currentAttackCainLevel;
    [NonSerialized] private float m_time;
    [NonSerialized] private bool m_golpeDado;
    [NonSerialized] private bool m_parado;
    [NonSerialized] private bool m_estelaDada;
    [NonSerialized] private float m_attackDrawPercentage;

    public Attack Clone() => (Attack)MemberwiseClone();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        m_zanim = zanim;
        m_animEvent = animEvent;
        m_attackDrawPercentage = attackDrawPercentage;
        // A bow shoots its ammo: none in the inventory, no shot (the game says "out of" it).
        m_ammoItem = m_attackType == AttackType.Projectile && m_attackProjectile == null ? FindAmmo(character, weapon) : null;
        if (m_attackType == AttackType.Projectile && m_attackProjectile == null && m_ammoItem == null) return false;
        float estamina = GetAttackStamina();
        if (estamina > 0f && !character.HaveStamina(estamina + 0.1f)) return false;
        float eitr = GetAttackEitr(character, weapon) > 0f ? m_attackEitr : 0f;
        if (eitr > 0f && !character.HaveEitr(eitr + 0.1f)) return false;
        character.UseStamina(estamina);
        if (eitr > 0f) character.UseEitr(eitr);
        // A player's weapon wears as the attack starts.
        if (weapon != null && weapon.m_shared.m_useDurability && character.IsPlayer())
            weapon.m_durability = Mathf.Max(0f, weapon.m_durability - weapon.m_shared.m_useDurabilityDrain);
        if (previousAttack != null && timeSinceLastAttack < 0.3f) m_currentAttackCainLevel = previousAttack.m_currentAttackCainLevel + 1;
        if (m_zanim != null && !string.IsNullOrEmpty(m_attackAnimation)) m_zanim.SetTrigger(m_attackAnimation);
        // The attack clips open with their speed event; the animation speed drives the swing.
        if (m_animEvent != null) m_animEvent.Speed(1f);
        m_time = 0f;
        m_golpeDado = false;
        m_parado = false;
        m_estelaDada = false;
        return true;
    }

    public float GetAttackStamina()
    {
        float gasto = m_attackStamina;
        if (m_character != null)
        {
            gasto -= gasto * 0.33f * m_character.GetSkillFactor(m_weapon != null ? m_weapon.m_shared.m_skillType : Skills.SkillType.None);
            m_character.GetSEMan().ModifyAttackStaminaUsage(m_attackStamina, ref gasto);
        }
        return gasto;
    }

    public void Update(float dt)
    {
        if (m_parado) return;
        float velocidad = m_animEvent != null ? m_animEvent.Velocidad() : 1f;
        m_time += dt * velocidad;
        if (!m_estelaDada && m_time >= m_momentoGolpe * 0.5f) OnTrailStart();
        // In this stub a timer fires the hit. In the game the hit comes from the attack
        // animation's event.
        if (!m_golpeDado && m_time >= m_momentoGolpe) OnAttackTrigger();
    }

    public bool IsDone() => m_parado || m_time >= m_duracionAtaque;

    public void Stop()
    {
        m_parado = true;
        if (m_animEvent != null) m_animEvent.Speed(1f);
    }

    // The swing's trail starts half-way to the hit (the game's animation event).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnTrailStart()
    {
        m_estelaDada = true;
    }

    public void OnAttackTrigger()
    {
        if (m_golpeDado || m_character == null) return;
        m_golpeDado = true;
        if (m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile) FireProjectileBurst();
        else DoMeleeAttack();
    }

    private HitData CrearGolpe(Vector3 punto, Vector3 dir)
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_damage.Modify(1f + m_character.GetSkillFactor(m_weapon.m_shared.m_skillType));
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_dodgeable = m_weapon.m_shared.m_dodgeable;
        hit.m_blockable = m_weapon.m_shared.m_blockable;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_skillRaiseAmount = m_raiseSkillAmount;
        hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
        hit.m_point = punto;
        hit.m_dir = dir;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        m_character.GetSEMan().ModifyAttack(m_weapon.m_shared.m_skillType, ref hit);
        return hit;
    }

    // Every character in reach and inside the swing's arc takes the hit.
    private void DoMeleeAttack()
    {
        Vector3 origen = m_character.transform.position;
        Vector3 frente = m_character.transform.forward;
        bool acerto = false;
        // In this stub, targets come from scanning every character and world object by flat
        // distance and angle. The game's melee attack finds hits with physics casts against
        // colliders instead.
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c == m_character || c.IsDead()) continue;
            Vector3 hacia = c.transform.position - origen;
            hacia.y = 0f;
            if (hacia.magnitude > m_attackRange + 0.5f) continue;
            if (hacia.sqrMagnitude > 0.0001f && Vector3.Angle(frente, hacia) > m_attackAngle * 0.5f) continue;
            if (!BaseAI.IsEnemy(m_character, c) && !(m_character.IsPlayer() && !c.IsPlayer())) continue;
            Vector3 dir = hacia.sqrMagnitude > 0.0001f ? hacia.normalized : frente;
            c.Damage(CrearGolpe(c.GetCenterPoint(), dir));
            acerto = true;
        }
        // Trees, logs, rocks, breakables and building pieces in the arc take the swing too (the logs standing when it lands: not the one a tree falls into).
        TreeLog[] troncos = UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None);
        acerto |= GolpearMundo(origen, frente, UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None), t => t.Damage);
        acerto |= GolpearMundo(origen, frente, troncos, t => t.Damage);
        acerto |= GolpearMundo(origen, frente, UnityEngine.Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None), t => t.Damage);
        acerto |= GolpearMundo(origen, frente, UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None), t => t.Damage);
        acerto |= GolpearMundo(origen, frente, UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None), t => t.Damage);
        acerto |= GolpearMundo(origen, frente, UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None), t => t.Damage);
        if (acerto) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
    }

    private bool GolpearMundo<T>(Vector3 origen, Vector3 frente, T[] objetos, Func<T, Action<HitData>> danio) where T : MonoBehaviour
    {
        bool acerto = false;
        foreach (T objeto in objetos)
        {
            Vector3 hacia = objeto.transform.position - origen;
            hacia.y = 0f;
            if (hacia.magnitude > m_attackRange + 0.5f) continue;
            if (hacia.sqrMagnitude > 0.0001f && Vector3.Angle(frente, hacia) > m_attackAngle * 0.5f) continue;
            danio(objeto)(CrearGolpe(objeto.transform.position, hacia.sqrMagnitude > 0.0001f ? hacia.normalized : frente));
            acerto = true;
        }
        return acerto;
    }

    private void LanzarProyectil()
    {
        GameObject prefab = m_attackProjectile ?? m_ammoItem?.m_shared.m_attack.m_attackProjectile;
        if (prefab == null) return;
        Vector3 origen = m_character.GetCenterPoint() + m_character.transform.forward * 0.5f;
        Vector3 dir = m_character.GetLookDir();
        HitData golpe = CrearGolpe(origen, dir);
        if (m_ammoItem != null)
        {
            golpe.m_damage.Add(m_ammoItem.GetDamage());
            m_character.GetInventory().RemoveItem(m_ammoItem, 1);
        }
        GameObject go = UnityEngine.Object.Instantiate(prefab, origen, Quaternion.LookRotation(dir));
        Projectile proyectil = go.GetComponent<Projectile>();
        // A drawn bow's arrow flies faster the further it was drawn.
        if (proyectil != null)
            proyectil.Setup(m_character, dir * (m_bowDraw ? Mathf.Lerp(m_projectileVelMin, m_projectileVel, m_attackDrawPercentage) : m_projectileVel), -1f, golpe, m_weapon, m_ammoItem);
    }

    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public GameObject m_spawnOnHit;

    // The Eitr the weapon's swing costs (0: its attacks are free); Start asks it before taking the attack's Eitr.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static float GetAttackEitr(Character character, ItemDrop.ItemData weapon)
    {
        if (weapon == null) return 0f;
        return weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.m_attackEitr : 0f;
    }

    // The ammo the swing shoots (bows: the equipped arrows).
    private ItemDrop.ItemData m_ammoItem;

    // A projectile attack lets its projectile go.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        LanzarProyectil();
    }

    // The ammo a bow shoots: the equipped one, else the first of the weapon's kind in the inventory.
    private static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        ItemDrop.ItemData puesta = character.GetAmmoItem();
        if (puesta != null && character.GetInventory().ContainsItem(puesta)) return puesta;
        foreach (ItemDrop.ItemData item in character.GetInventory().GetAllItems())
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_skillType == weapon.m_shared.m_skillType)
                return item;
        return null;
    }

    // Where the attack's projectile leaves and where it flies: in front of the chest, along the look.
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        spawnPoint = m_character.GetCenterPoint() + m_character.transform.forward * 0.5f;
        aimDir = m_character.GetLookDir();
    }
}
