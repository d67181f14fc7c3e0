// Stand-in for Valheim's Projectile (assembly_valheim): the members the project calls or patches.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_rayRadius = 0.2f;

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    // The damage it carries (the game's own field; Magia scales it in flight).
    public HitData.DamageTypes m_damage;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private bool m_didHit;
    private float m_vivo;
    private Character m_impactoDirecto;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        if (hitData != null) m_damage = hitData.m_damage;
        m_weapon = item;
        m_ammo = ammo;
        if (velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    // The projectile flies on its velocity (with gravity) and strikes the first character or building piece it passes.
    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_vivo += dt;
        if (m_vivo > m_ttl)
        {
            Desaparecer();
            return;
        }
        Vector3 desde = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 hasta = desde + m_vel * dt;
        transform.position = hasta;
        if (m_vel.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(m_vel);
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c == m_owner || c.IsDead()) continue;
            Vector3 centro = c.GetCenterPoint();
            if (DistanciaAlCuerpo(c, desde, hasta) > m_rayRadius + 0.5f && !Atraviesa(c, desde, hasta)) continue;
            m_impactoDirecto = c;
            OnHit(c.GetComponent<Collider>(), centro, false, (desde - centro).normalized);
            return;
        }
        // A building piece in the path takes the hit on its collider.
        if (Physics.SphereCast(desde, m_rayRadius, hasta - desde, out RaycastHit enPieza, (hasta - desde).magnitude, LayerMask.GetMask("piece"))
            && enPieza.collider.GetComponentInParent<WearNTear>() != null)
            OnHit(enPieza.collider, enPieza.point, false, enPieza.normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        Character objetivo = collider != null ? collider.GetComponentInParent<Character>() : m_impactoDirecto;
        WearNTear pieza = collider != null ? collider.GetComponentInParent<WearNTear>() : null;
        if ((pieza != null || objetivo != null && (m_owner == null || BaseAI.IsEnemy(m_owner, objetivo) || (m_owner.IsPlayer() && !objetivo.IsPlayer()))) && m_originalHitData != null)
        {
            HitData hit = m_originalHitData.Clone();
            hit.m_damage = m_damage;
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.sqrMagnitude > 0.0001f ? m_vel.normalized : transform.forward;
            hit.m_ranged = true;
            if (pieza != null) pieza.Damage(hit);
            else objetivo.Damage(hit);
            if (objetivo != null && m_owner != null && m_weapon != null) m_owner.RaiseSkill(m_weapon.m_shared.m_skillType, hit.m_skillRaiseAmount);
        }
        Desaparecer();
    }

    // What the game's projectile spawns and applies on a hit (kept on it; the stand-in's hit deals the direct damage).
    public float m_aoe;
    public GameObject m_spawnOnHit;
    public EffectList m_hitEffects = new EffectList();
    public string m_statusEffect = "";
    public GameObject m_visual;
    public float m_rotateVisual;
    public float m_rotateVisualY;
    public float m_rotateVisualZ;

    // The flight passes through the character's body (its collider), not only near its centre.
    private bool Atraviesa(Character c, Vector3 desde, Vector3 hasta)
    {
        Collider cuerpo = c.GetComponent<Collider>();
        Vector3 tramo = hasta - desde;
        return cuerpo != null && tramo.sqrMagnitude > 0.000001f
               && cuerpo.Raycast(new Ray(desde, tramo), out RaycastHit _, tramo.magnitude + m_rayRadius);
    }

    // A networked projectile goes through the scene (ZNetScene.Destroy), as the game does; a local one is destroyed.
    private void Desaparecer()
    {
        ZNetView vista = GetComponent<ZNetView>();
        if (vista != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    // How far the flight passes from the character's body: the core of its standing capsule (feet to top, less the
    // radius), so that a shot at the head or the legs strikes as well as one at the centre.
    private static float DistanciaAlCuerpo(Character c, Vector3 a, Vector3 b)
    {
        Vector3 centro = c.GetCenterPoint();
        Vector3 ab = b - a;
        float largo = ab.sqrMagnitude;
        float t = largo > 0f ? Mathf.Clamp01(Vector3.Dot(centro - a, ab) / largo) : 0f;
        Vector3 cerca = a + ab * t;
        float mitad = Mathf.Max(0f, c.GetTopPoint().y - centro.y - 0.5f);
        Vector3 eje = new Vector3(centro.x, Mathf.Clamp(cerca.y, centro.y - mitad, centro.y + mitad), centro.z);
        return Vector3.Distance(cerca, eje);
    }
}
