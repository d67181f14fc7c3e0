using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Ojos;

/// <summary>
/// Foresight eye. While the eye works, it warns of enemy attacks aimed at the local player using
/// the animation triggers those enemies already fire. All state is static and shared.
/// </summary>
public class Prevision : MonoBehaviour
{
  public const string SEName = "SE_MT_Prevision";
  private static readonly HashSet<string> Registrados = new HashSet<string>();  // diagnóstico: cada animación nueva, una vez

  // Animación ya avisada por personaje: el mismo trigger puede llegar varias veces seguidas.
  // El primer aviso vale; los rebotes se ignoran. Se limpia al apagar el ojo.
  private static readonly Dictionary<int, float> UltimoAviso = new Dictionary<int, float>();

  // Animación → ataque, por prefab: se toma de los ataques primario y secundario de sus armas.
  private static readonly Dictionary<string, Dictionary<string, Attack>> Ataques = new Dictionary<string, Dictionary<string, Attack>>();

  public static StatusEffect SE;
  public static bool Activo { get; private set; }

  private void Awake()
  {
    SE = ScriptableObject.CreateInstance<StatusEffect>();
    SE.name = SEName;
    SE.m_name = PRIRONOR.Core.I18n.Tr.Token("ojos_se_prevision");
    SE.m_tooltip = PRIRONOR.Core.I18n.Tr.Token("ojos_se_prevision_tt");
    SE.m_ttl = 0;
    Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(SE, false));
  }

  private void Update()
  {
    Player p = Player.m_localPlayer;
    // With no local player, it switches off without touching any status effect and empties the
    // ghost pool.
    if (p == null) { if (Activo) Apagar(null, null); Fantasma.VaciarPool(); return; }
    bool debeVerse = Desgaste.Funciona("MT_OjoPrevision") && !p.IsDead();
    if (debeVerse && !Activo) Encender(p);
    else if (!debeVerse && Activo) Apagar(p, null);
  }

  private static void Encender(Player p)
  {
    Activo = true;
    // Found by the stable hash of the name registered in Awake, so Awake must run before the first
    // Encender.
    p.GetSEMan().AddStatusEffect(SEName.GetStableHashCode(), false);
  }

  private static void Apagar(Player p, string msg)
  {
    Activo = false;
    Fantasma.TerminarTodos();
    // Clearing the rebound table means a re-lit eye warns on the first trigger again.
    UltimoAviso.Clear();
    if (p == null) return;
    p.GetSEMan().RemoveStatusEffect(SEName.GetStableHashCode(), true);
    if (msg != null) p.Message(MessageHud.MessageType.TopLeft, msg);
  }

  private void OnDestroy() => Fantasma.VaciarPool();

  // Aviso por cada trigger de animación de un enemigo. Gratis: es el trigger que ya dispara la animación.
  public static void OnTrigger(ZSyncAnimation z, string trigger)
  {
    if (!Activo || string.IsNullOrEmpty(trigger)) return;
    if (!Desgaste.Funciona("MT_OjoPrevision")) return;  // el ojo se desgasta: roto, no aviso en silencio
    try
    {
      Player lp = Player.m_localPlayer;
      Character c = z.GetComponent<Character>();
      if (lp == null || c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) return;
      BaseAI ai = c.GetBaseAI();
      if (ai == null || !BaseAI.IsEnemy(c, lp)) return;
      // No es solo "vengo hacia mí" — primero si la animación ES un ataque; luego si me apunta o va a hacerme.
      Attack ataque = BuscarAtaque(c, trigger);
      string anim = Utils.GetPrefabName(c.gameObject) + "/" + trigger;
      // Logs once per prefab/trigger pair, whether or not it is an attack.
      if (Registrados.Add(anim)) MTOjosPlugin.Log.LogInfo($"Previsión: '{anim}' → {(ataque != null ? "ataque" : "no es ataque")}");
      if (ataque == null) return;
      Vector3 delta = lp.transform.position - c.transform.position;
      float dist = delta.magnitude;
      // A threat is either targeting me within PrevDistObjetivo, or within PrevDistCerca and
      // facing me inside a 60° cone.
      bool centrada = ai.GetTargetCreature() == lp && dist <= MTOjosPlugin.PrevDistObjetivo.Value;
      bool orientada = dist <= MTOjosPlugin.PrevDistCerca.Value && Vector3.Angle(c.transform.forward, delta) < 60f;
      if (!centrada && !orientada) return;

      int idC = c.GetInstanceID();
      // Rebound window is per character instance: triggers at 10.00 s and 10.10 s give one
      // warning.
      if (UltimoAviso.TryGetValue(idC, out float ultimoT) && Time.time - ultimoT < 0.15f) return;  // rebote del mismo trigger
      UltimoAviso[idC] = Time.time;
      // Past 64 characters the whole table is dropped rather than pruned; the worst case is one
      // repeated warning.
      if (UltimoAviso.Count > 64) UltimoAviso.Clear();

      // Sin eitr no hay previsión: el ojo no es gratis. Sin silueta, sin aviso de suelo, sin ralentización ni desgaste.
      float aCoste = MTOjosPlugin.PrevManaPorGolpe.Value;
      if (lp.GetEitr() < aCoste) return;

      bool gran = ataque.m_attackType == Attack.AttackType.Area;  // ataque de área
      // Eitr and wear are charged only when a ghost is actually shown; slowing charges its own
      // eitr inside Aplicar.
      bool mostrado = Fantasma.Mostrar(c, trigger, dist);
      if (mostrado)
      {
        lp.UseEitr(aCoste);
        Desgaste.Gastar("MT_OjoPrevision", MTOjosPlugin.DesgastePrevision.Value * Ralentizado.Desgaste(c));
        Ralentizado.Aplicar(c, z);  // mana propio de la ralentización
      }
      // Area attacks always get a floor mark; other attacks only when no ghost could be shown.
      if (MTOjosPlugin.PrevMarcaSuelo.Value && (gran || !mostrado)) Marca.Mostrar(c, ataque, gran);
    }
    catch (System.Exception e) { MTOjosPlugin.Log.LogWarning($"Previsión: {e.Message}"); }
  }

  // El ataque asociado a una animación. null = movimiento cualquiera sin equivalente ofensivo.
  private static Attack BuscarAtaque(Character c, string trigger)
  {
    // Cached by prefab name, so the first instance seen defines the mapping for every creature of
    // that prefab.
    string clave = Utils.GetPrefabName(c.gameObject);
    if (!Ataques.TryGetValue(clave, out Dictionary<string, Attack> mapa))
    {
      mapa = new Dictionary<string, Attack>();
      if (c is Humanoid h)
      {
        Anadir(mapa, h.m_defaultItems);
        Anadir(mapa, h.m_randomWeapon);
        // Scan order sets priority: default items, random weapon, random sets, then the live
        // inventory.
        if (h.m_randomSets != null) foreach (var set in h.m_randomSets) Anadir(mapa, set.m_items);
        foreach (var it in h.GetInventory().GetAllItems()) Anadir(mapa, it.m_shared);  // melé Y ataque a distancia a la vez
      }
      Ataques[clave] = mapa;  // se cachea incluso vacío: no repetir el escaneo cada golpe
    }
    return mapa.TryGetValue(trigger, out Attack a) ? a : null;
  }

  private static void Anadir(Dictionary<string, Attack> mapa, GameObject[] items)
  {
    if (items == null) return;
    foreach (GameObject go in items)
    {
      if (!go) continue;
      ItemDrop d = go.GetComponent<ItemDrop>();
      if (d != null) Anadir(mapa, d.m_itemData.m_shared);
    }
  }

  private static void Anadir(Dictionary<string, Attack> mapa, ItemDrop.ItemData.SharedData s)
  {
    if (s == null) return;
    foreach (Attack a in new[] { s.m_attack, s.m_secondaryAttack })
      if (a != null && !string.IsNullOrEmpty(a.m_attackAnimation) && !mapa.ContainsKey(a.m_attackAnimation))
        mapa[a.m_attackAnimation] = a;
  }
}

// Punto único de disparo: captura TODO trigger, local y remoto, sin tocar cámara.
[HarmonyPatch(typeof(ZSyncAnimation), "SetTrigger")]
public static class TriggerLocalPatch
{
  /// <summary>
  /// Local calls and remote RPCs both reach OnTrigger; the rebound window absorbs repeats.
  /// </summary>
  public static void Postfix(ZSyncAnimation __instance, string name) => Prevision.OnTrigger(__instance, name);
}

[HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
public static class TriggerRemotoPatch
{
  public static void Postfix(ZSyncAnimation __instance, string name) => Prevision.OnTrigger(__instance, name);
}
