using UnityEngine;

namespace PRIRONOR.Ojos;

// Material translúcido simple, sin shaders nuevos del mod.
public static class Transparente
{
  private static Shader _shader;
  private static bool _buscado;
  // Orden de preferencia: el primero que exista se usa; los demás son recambio.
  private static readonly string[] Candidatos = { "Legacy Shaders/Particles/Alpha Blended", "Sprites/Default", "Particles/Standard Unlit", "Unlit/Transparent" };

  public static Material Nuevo(Color color)
  {
    if (!_buscado)
    {
      _buscado = true;
      // The search and its warning run once; with no shader found, every later call returns null.
      foreach (string n in Candidatos) { _shader = Shader.Find(n); if (_shader != null) break; }
      if (_shader == null) MTOjosPlugin.Log.LogWarning("No hay shader transparente: Previsión sin siluetas ni marcas (ASSET NUEVO pendiente).");
    }
    // Callers must handle null. Queue 3100 sits after the standard transparent queue (3000).
    return _shader == null ? null : new Material(_shader) { color = color, renderQueue = 3100 };  // por delante del suelo
  }

  // Tinte por _TintColor a media intensidad, si el material lo tiene.
  public static void Tinte(Material m, Color col)
  {
    if (m == null || !m.HasProperty("_TintColor")) return;
    // Example: white (1,1,1,1) becomes (0.5,0.5,0.5,0.5).
    m.SetColor("_TintColor", new Color(col.r * 0.5f, col.g * 0.5f, col.b * 0.5f, col.a * 0.5f));
  }
}

// Ralentiza la animación del ataque previsto, cambiando Animator.speed mientras dura el ataque.
// Al quitarlo, se devuelve la velocidad normal si nadie la ha cambiado.
//
// La ralentización es efecto del ojo ACTIVO: consume su propio mana, una vez por golpe, y sin mana no la aplica.
public class Ralentizado : MonoBehaviour
{
  private Animator _anim;
  private Character _c;
  private float _hasta, _factor, _inicio;  // hasta: tope de tiempo · inicio: arranque del ataque

  // Animator privado del ZSyncAnimation.
  private static readonly HarmonyLib.AccessTools.FieldRef<ZSyncAnimation, Animator> AnimRef =
    HarmonyLib.AccessTools.FieldRefAccess<ZSyncAnimation, Animator>("m_animator");

  // Factor al que está el Animator de una fuente (1 si no está ralentizado).
  public static float FactorDe(ZSyncAnimation z)
  {
    Ralentizado r = z.GetComponent<Ralentizado>();
    // A disabled component means the slow has ended, so it reports 1.
    return r != null && r.enabled ? r._factor : 1f;
  }
  // Jefe MENOR: no es jefe, pero tiene nivel 3 o más, o vida de 1000 o más.
  public static bool EsJefeMenor(Character c) => !c.IsBoss() && (c.GetLevel() >= 3 || c.GetMaxHealth() >= 1000f);

  // Multiplicador de desgaste según el objetivo: +0,5 por nivel sobre el 1 (nivel 5 ≈ 3×),
  // y además 3× para jefes y 2× para jefes menores.
  public static float Desgaste(Character c) => (1f + 0.5f * Mathf.Max(0, c.GetLevel() - 1))
    * (c.IsBoss() ? 3f : EsJefeMenor(c) ? 2f : 1f);

  public static void Aplicar(Character c, ZSyncAnimation z)
  {
    float f = c.IsBoss() ? MTOjosPlugin.PrevRalentizarJefe.Value
      : EsJefeMenor(c) ? MTOjosPlugin.PrevRalentizarElite.Value : MTOjosPlugin.PrevRalentizar.Value;
    // A factor of about 1 would not slow anything, so no eitr is charged.
    if (f >= 0.999f) return;
    ZNetView zn = c.GetComponent<ZNetView>();
    // Animator speed is local, so only the owner of the creature slows it.
    if (zn == null || !zn.IsOwner()) return;  // solo donde se juega la animación

    Animator a = AnimRef(z);
    if (a == null) return;
    // El mana manda: sin eitr, el ataque va a tiempo normal.
    Player p = Player.m_localPlayer;
    float aCoste = MTOjosPlugin.PrevManaRalentizar.Value;
    if (p == null || p.GetEitr() < aCoste) return;  // sin mana no ralentiza
    p.UseEitr(aCoste);

    // Reuses an existing component: a new attack restarts both timers and the factor.
    Ralentizado r = c.GetComponent<Ralentizado>() ?? c.gameObject.AddComponent<Ralentizado>();
    r._anim = a;
    r._c = c;
    r._factor = f;
    r._inicio = Time.time;
    r._hasta = Time.time + 3f;  // tope de tiempo; normalmente acaba antes con el ataque
    r.enabled = true;
    a.speed = f;
  }

  private void LateUpdate()
  {
    if (_anim == null || _c == null || Time.time > _hasta
      || Time.time - _inicio > 0.25f && !_c.InAttack())  // la animación ha terminado: fuera la ralentización
    { Quitar(); return; }
    if (!Mathf.Approximately(_anim.speed, _factor)) _anim.speed = _factor;  // si otro la ha tocado, se reimpone
  }

  private void Quitar()
  {
    // Resets to 1 only if the speed is still ours; a value set by someone else is left alone.
    if (_anim != null && Mathf.Approximately(_anim.speed, _factor)) _anim.speed = 1f;
    enabled = false;
  }

  private void OnDestroy() { if (enabled) Quitar(); }
}
