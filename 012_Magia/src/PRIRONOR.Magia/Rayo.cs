using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Magia;

// Disparo de relámpago: una línea eléctrica entre dos puntos.
// La estela es un quad con el material MT_Rayo (emisivo) que siempre mira a la cámara.
public class Rayo : MonoBehaviour
{
    public static readonly Color Azul = new Color(0.45f, 0.6f, 1f); private Transform _quad;
    private Vector3 _localAxis = Vector3.up;

    // Línea que aparece, brilla un instante y se apaga. Punto a punto: es lo que usa la descarga de la tormenta.
    public static void Bolt(Vector3 from, Vector3 to, Color color, float width = 1.2f, float duration = 0.35f)
    {
        // The width is scaled and clamped to 0.12–0.6; the default 1.2 becomes 0.42.
        Arco.Spawn(from, to, color, Mathf.Clamp(width * 0.35f, 0.12f, 0.6f), duration, 0f);
    }

    // Directo: traza el haz hasta lo que lo pare. Devuelve el punto de impacto para poner encima el fogonazo.
    // Además lanza un DescargaViajera por el mismo trazado: sale del emisor y recorre la línea hasta el impacto.
    public static Vector3 Beam(Player p, Vector3 from, Vector3 dir, float range, Color color, float duration = 0.45f, float grow = 0.1f, float reach = 1f)
    {
        int mask = LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain","character","character_net","vehicle");
        Vector3 end = from + dir * range; float near = range; // el impacto más cercano: RaycastAll no los devuelve ordenados
        foreach (RaycastHit h in Physics.RaycastAll(from, dir, range, mask, QueryTriggerInteraction.Ignore))
        {
            if (h.distance >= near) continue;
            if (p != null && h.collider.GetComponentInParent<Player>() == p) continue; // el propio lanzador no para el haz
            near = h.distance; end = h.point;
        }
        // The impact point is still found with custom effects off, so callers still get where the
        // beam stopped.
        if (!MTMagiaPlugin.EfectosPropios.Value) return end;
        // Reach is clamped to 0–1 and shortens only the visual: 0.5 stops the discharge halfway to
        // the impact.
        DescargaViajera.Crear(from, Vector3.Lerp(from, end, Mathf.Clamp01(reach)), color, duration);
        return end;
    }

    // Descarga al estilo de Eikthyr: su área de relámpago, sin colisionadores para que no golpee a nadie.
    public static void EikthyrStrike(Vector3 point, float scale = 1f)
    {
        GameObject aoe = Fx.LocalCopy(Fx.Prefab("lightningAOE"), point, Quaternion.identity);
        if (aoe != null)
        {
            aoe.transform.localScale *= scale;
            // Colliders are removed, including those on inactive children, so the copy cannot hit
            // anyone. The copy itself is gone after 2.5 s.
            foreach (Collider c in aoe.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            UnityEngine.Object.Destroy(aoe, 2.5f);
        }
        Fx.Visual("fx_eikthyr_stomp", point, 0.7f * scale);
        Fx.Visual("fx_chainlightning_hit", point, 1f);
    }

    // Salto: el relámpago encadenado de verdad, de enemigo en enemigo y cada uno sin repetir.
    // El primer golpe ya lo da el llamador; aquí se parte de su posición.
    public static void Chain(Player p, Character first, HitData.DamageTypes damage, Color color, int jumps = 3, float range = 8f, float stagger = 1.5f)
    {
        var hit = new HashSet<Character>();
        // Seeding the set with the first target keeps the chain from jumping back to it.
        if (first != null) hit.Add(first);
        Vector3 from = first != null ? first.GetCenterPoint() : p.transform.position;
        float[] falloff = { 0.7f, 0.5f, 0.35f, 0.25f, 0.2f };
        for (int i = 0; i < jumps; i++)
        {
            // Starting from range means only enemies strictly closer than range are picked, and
            // the nearest one wins.
            Character next = null; float best = range;
            foreach (Character c in Fx.EnemiesInRadius(p, from, range))
            {
                if (hit.Contains(c)) continue;
                float d = Vector3.Distance(from, c.GetCenterPoint());
                if (d < best) { best = d; next = c; }
            }
            // The chain ends early once no unhit enemy is in reach.
            if (next == null) return;
            hit.Add(next);
            Vector3 to = next.GetCenterPoint();
            Bolt(from, to, color, 0.6f, 0.4f);
            Sparks(to, color, 4, 0.8f);
            EikthyrStrike(next.transform.position, 0.6f);
            // Damage per jump is 70 %, 50 %, 35 %, 25 %, then 20 % for every further jump.
            var type = damage; type.Modify(falloff[Mathf.Min(i, falloff.Length - 1)]);
            Fx.Damage(p, next, type, Skills.SkillType.ElementalMagic, 0f, stagger);
            // The next jump is measured from the enemy just hit.
            from = to;
        }
    }

    // Fogonazo de impacto: unos cuantos rayos cortos saltando desde el punto de caída.
    public static void Sparks(Vector3 point, Color color, int count = 6, float size = 1.2f)
    {
        for (int i = 0; i < count; i++)
            Bolt(point, point + UnityEngine.Random.onUnitSphere * size, color, 0.25f, 0.2f);
    }

    // Cola que sigue al proyectil. Va colgada de él —el quad mira a la cámara siempre, así que el
    // zigzag nunca asoma de punta— y detrás, a la mitad de su largo, orientada según su eje de avance.
    public static void Trail(GameObject projectile, Color color, float length = 4f, float width = 0.9f)
    {
        if (!MTMagiaPlugin.EfectosPropios.Value || projectile == null) return;
        var go = new GameObject("MT_RayoEstela");
        go.transform.SetParent(projectile.transform, false);
        // The quad is centred, so shifting it back half its length makes it end at the projectile.
        go.transform.localPosition = new Vector3(0f, 0f, -length / 2f);
        Vector3 s = projectile.transform.lossyScale; // del proyectil y de todos sus padres
        // This cancels the projectile's world scale so length and width stay in metres. The 0.01
        // floor avoids dividing by zero.
        go.transform.localScale = new Vector3(1f / Mathf.Max(s.x, 0.01f), 1f / Mathf.Max(s.y, 0.01f), 1f / Mathf.Max(s.z, 0.01f));
        var rayo = go.AddComponent<Rayo>();
        rayo._localAxis = Vector3.forward;
        // Without the material, the empty holder is removed instead of left on the projectile.
        if (rayo.Build(length, width, color) == null) UnityEngine.Object.Destroy(go);
    }

    private Transform Build(float length, float width, Color color)
    {
        Material mat = MTBundle.Material("MT_Rayo");
        if (mat == null) return null;
        mat.SetColor("_EffectColor", color);
        // Example: length 4, width 0.9 gives 2.22, kept within 2–40.
        mat.SetFloat("_YSize", Mathf.Clamp(length / width * 0.5f, 2f, 40f));
        mat.SetFloat("_EmissionPower", 3f); // la cola es un relámpago puro, no un fulgor
        GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The quad is visual only and must not collide.
        UnityEngine.Object.Destroy(q.GetComponent<Collider>());
        q.name = "MT_RayoQuad";
        q.transform.SetParent(transform, false);
        q.transform.localScale = new Vector3(width, length, 1f);
        var rend = q.GetComponent<MeshRenderer>(); rend.sharedMaterial = mat;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rend.receiveShadows = false;
        _quad = q.transform; Face(); return _quad;
    }

    /// <summary>
    /// Re-faced every frame because the camera and the projectile both move.
    /// </summary>
    private void LateUpdate() { Face(); }

    private void Face()
    {
        if (_quad == null) return;
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        Vector3 axis = transform.TransformDirection(_localAxis).normalized;
        // Projecting onto the plane across the axis lets the quad turn only about its own axis.
        // Without a camera, it faces back along the holder.
        Vector3 toCam = Vector3.ProjectOnPlane(cam != null ? cam.position - _quad.position : -transform.forward, axis);
        // With the camera on the axis line there is no usable direction, so the last rotation is
        // kept.
        if (toCam.sqrMagnitude < 0.0001f) return;
        // Up is the axis, so the quad's long side, scaled to length, runs along it.
        _quad.rotation = Quaternion.LookRotation(-toCam.normalized, axis);
    }
}
