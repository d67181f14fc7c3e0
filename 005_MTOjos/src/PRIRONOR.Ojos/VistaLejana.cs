using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Ojos;

// Vista lejana: zoom mientras se mantiene la tecla, o al tensar un arco.
//   · Gasta eitr del jugador por segundo; sin eitr, la mirada se corta.
//   · El ojo se desgasta mientras se usa.
//   · Un golpe recibido corta la mirada hasta soltar la tecla.
public class VistaLejana : MonoBehaviour
{
  /// <summary>
  /// Only one instance answers the camera; the last one to wake wins.
  /// </summary>
  private static VistaLejana _inst;  // el ojo al que responde la cámara (GameCamera.LateUpdate no sabe de ninguno)
  public static void Cancelar() { if (_inst != null) _inst._forzarFin = true; }  // al recibir daño
  private float _fovBase;
  private bool _tieneBase;
  private Camera _cam;
  private bool _forzarFin;
  private float _zoomObjetivo = 1f;
  private float _zoom = 1f;  // suavizado
  private GUIStyle _estilo, _sombra;
  private string _telemetro;  // distancia a lo que hay bajo la mirilla
  private float _siguienteRayo;
  private static int _mascara;
  private static readonly RaycastHit[] _golpes = new RaycastHit[64];
  // Cámara privada de GameCamera.
  private static readonly AccessTools.FieldRef<GameCamera, Camera> CamRef =
    AccessTools.FieldRefAccess<GameCamera, Camera>("m_camera");

  public static bool Mirando { get; private set; }
  public static bool ConArco { get; private set; }  // tensando un arco o ballesta con el ojo puesto

  private const float Transicion = 0.2f;  // segundos del estiramiento suave

  private void Awake() => _inst = this;

  private void Update()
  {
    Player pj = Player.m_localPlayer;
    ConArco = pj != null && !pj.IsDead() && Desgaste.Funciona("MT_OjoVistaLejana") && EsArco(pj) && pj.IsDrawingBow();

    bool teclaAhora = pj != null && !pj.IsDead() && !pj.InPlaceMode() && Desgaste.Funciona("MT_OjoVistaLejana")
      && MTOjosPlugin.PuedeUsarTeclas() && ZInput.GetKey(MTOjosPlugin.TeclaZoom.Value, false) && !_forzarFin;

    // After a hit, the key must be released before the zoom can resume.
    if (_forzarFin && !ZInput.GetKey(MTOjosPlugin.TeclaZoom.Value, false)) _forzarFin = false;  // recién soltado: rearme

    // The key wins over the bow; bow zoom only applies when ZoomArco is meaningfully above 1.
    bool zooming = ConArco && !teclaAhora && MTOjosPlugin.ZoomArco.Value > 1.01f;  // zoom de arco

    // El ojo cuesta eitr. Sin eitr no se mira: se avisa y el zoom se corta.
    if (teclaAhora || zooming)
    {
      // Cost per frame is scaled by time. Example: 5 per second at 60 fps is about 0.083 per
      // frame.
      float aCoste = MTOjosPlugin.ZoomManaPorSegundo.Value * Time.deltaTime;
      if (pj.GetEitr() < aCoste)
      {
        // Only the key gets a message. _forzarFin stops a held key from retrying every frame.
        if (teclaAhora) { _forzarFin = true; pj.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get("ojos_no_mana_far_sight")); }
        teclaAhora = false; zooming = false;
      }
      else pj.UseEitr(aCoste);
    }

    if (teclaAhora)
    {
      if (!Mirando) _zoomObjetivo = MTOjosPlugin.ZoomMin.Value;  // cada activación empieza de cerca
      float rueda = ZInput.GetMouseScrollWheel();                // la rueda acerca o aleja de uno en uno
      // Only the wheel's sign counts: one step per notch, clamped to ZoomMin..ZoomMax.
      if (rueda != 0f) _zoomObjetivo = Mathf.Clamp(_zoomObjetivo + Mathf.Sign(rueda) * 1f, MTOjosPlugin.ZoomMin.Value, MTOjosPlugin.ZoomMax.Value);
    }

    Mirando = teclaAhora;  // solo la TECLA congela velocidad y ataque ("mirando"); el zoom de ARCO no

    // El ojo se desgasta mientras se usa — por tecla y por arco.
    if (teclaAhora || zooming) Desgaste.Gastar("MT_OjoVistaLejana", MTOjosPlugin.DesgasteVistaLejana.Value * Time.deltaTime);

    // Por arco: manda la carga del tiro — sube al tensar hasta el máximo de "ZoomArco". La tecla gana sobre el arco.
    // Sin tecla ni arco, vuelve a 1×.
    float objetivo = teclaAhora ? _zoomObjetivo
      : zooming ? 1f + (MTOjosPlugin.ZoomArco.Value - 1f) * Mathf.Clamp01(pj.GetAttackDrawPercentage())
      : 1f;
    // Rate is ZoomMax/0.2 per second, so any change inside 1..ZoomMax takes under 0.2 s.
    _zoom = Mathf.MoveTowards(_zoom, objetivo, Time.deltaTime * (MTOjosPlugin.ZoomMax.Value / Transicion));
  }

  // Arco o ballesta en la mano.
  public static bool EsArco(Player p)
  {
    ItemDrop.ItemData a = p.GetCurrentWeapon();
    if (a == null) return false;
    return a.m_shared.m_skillType is Skills.SkillType.Bows or Skills.SkillType.Crossbows;
  }

  // Telémetro: qué hay bajo la mirilla y a qué distancia. Solo con zoom.
  private void LateUpdate()
  {
    // Below 1.05× there is no ranging, so the tail of the zoom-out shows nothing.
    if (_zoom <= 1.05f || !MTOjosPlugin.ZoomTelemetro.Value || _cam == null) { _telemetro = null; return; }
    if (Time.time < _siguienteRayo) return;  // diez veces por segundo, no cada frame
    _siguienteRayo = Time.time + 0.1f;
    Player lp = Player.m_localPlayer;
    if (lp == null) { _telemetro = null; return; }
    // Built lazily once; 0 means not yet built.
    if (_mascara == 0) _mascara = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "character", "character_net", "character_noenv", "hitbox", "vehicle");
    Ray r = new Ray(_cam.transform.position, _cam.transform.forward);
    // Keeps at most 64 hits, in no set order, so the loop picks the nearest.
    int n = Physics.RaycastNonAlloc(r, _golpes, 500f, _mascara, QueryTriggerInteraction.Ignore);
    float mejor = float.MaxValue; string que = null;
    for (int i = 0; i < n; i++)
    {
      if (_golpes[i].distance >= mejor) continue;
      // Skipping your own colliders lets the ray see past you.
      if (_golpes[i].collider.GetComponentInParent<Player>() == lp) continue;  // tú, no
      mejor = _golpes[i].distance;
      Character c = _golpes[i].collider.GetComponentInParent<Character>();
      que = c != null ? PRIRONOR.Core.I18n.Tr.Localize(c.m_name) : null;
    }
    _telemetro = mejor == float.MaxValue ? null
      : (que != null ? que + " · " : "") + Mathf.RoundToInt(Vector3.Distance(lp.transform.position, r.GetPoint(mejor))) + " m";
  }

  private void OnGUI()
  {
    // Skipping the layout pass; only Repaint events draw.
    useGUILayout = false;
    if (_telemetro == null || Event.current.type != EventType.Repaint || Hud.IsUserHidden()) return;
    if (_estilo == null)
    {
      _estilo = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 18, fontStyle = FontStyle.Bold };
      _estilo.normal.textColor = new Color(0.9f, 0.8f, 1f);
      _sombra = new GUIStyle(_estilo);
      _sombra.normal.textColor = new Color(0, 0, 0, 0.8f);
    }
    // The shadow is drawn 2 px down-right, under the main text.
    var caja = new Rect(Screen.width / 2f - 200f, Screen.height / 2f + 28f, 400f, 30f);  // bajo la mirilla
    GUI.Label(new Rect(caja.x + 2f, caja.y + 2f, caja.width, caja.height), _telemetro, _sombra);
    GUI.Label(caja, _telemetro, _estilo);
  }

  // Estiramiento puro de la imagen: sin mirar, el campo vuelve exacto. El campo base se guarda solo al empezar.
  public static void Aplicar(GameCamera gc) => _inst?.AplicarZoom(gc);

  private void AplicarZoom(GameCamera gc)
  {
    if (_cam == null) _cam = CamRef(gc);
    if (_cam == null) return;
    if (_zoom <= 1.001f)
    {
      // Forgetting the base makes the next zoom sample the current field of view again.
      if (_tieneBase) { _cam.fieldOfView = _fovBase; _tieneBase = false; }  // vuelve el campo original
      return;
    }
    if (!_tieneBase) { _fovBase = _cam.fieldOfView; _tieneBase = true; }
    // Example: base 65° at zoom 4 gives 16.25°.
    _cam.fieldOfView = _fovBase / _zoom;
  }

  private void OnDisable()
  {
    // Restores the field of view so disabling never leaves the camera zoomed.
    if (_tieneBase && _cam != null) _cam.fieldOfView = _fovBase;
    _tieneBase = false; _zoom = 1f; Mirando = false;
  }
}

// El GameCamera posa el campo cada frame; se estira después.
[HarmonyPatch(typeof(GameCamera), "LateUpdate")]
public static class ZoomCameraPatch
{
  /// <summary>
  /// Must be a postfix: GameCamera sets the field of view every frame and would overwrite an
  /// earlier stretch.
  /// </summary>
  public static void Postfix(GameCamera __instance) => VistaLejana.Aplicar(__instance);
}

// Reduce la velocidad al mirar con la tecla. Con arco tensado no.
[HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
public static class ZoomJogPatch
{
  public static void Postfix(Player __instance, ref float __result)
  {
    // Holding the key while drawing a bow does not slow movement.
    if (VistaLejana.Mirando && !VistaLejana.ConArco && __instance == Player.m_localPlayer)
      __result *= MTOjosPlugin.ZoomVelocidadMover.Value;
  }
}

[HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
public static class ZoomRunPatch
{
  public static void Postfix(Player __instance, ref float __result)
  {
    if (VistaLejana.Mirando && !VistaLejana.ConArco && __instance == Player.m_localPlayer)
      __result *= MTOjosPlugin.ZoomVelocidadMover.Value;
  }
}

// Mirando no se ataca, salvo con arco o ballesta.
[HarmonyPatch(typeof(Humanoid), "StartAttack")]
public static class ZoomAttackPatch
{
  public static bool Prefix(Humanoid __instance, ref bool __result)
  {
    // Returning false skips StartAttack, and the false result reports that no attack started.
    if (!VistaLejana.Mirando || __instance != Player.m_localPlayer || VistaLejana.EsArco((Player)__instance)) return true;
    __result = false;
    return false;
  }
}

// Un golpe recibido corta la mirada.
[HarmonyPatch(typeof(Player), "OnDamaged")]
public static class ZoomDamagePatch
{
  public static void Postfix(Character __instance)
  {
    if (VistaLejana.Mirando && __instance == Player.m_localPlayer) VistaLejana.Cancelar();
  }
}
