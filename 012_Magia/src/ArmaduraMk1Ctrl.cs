using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Guardianes;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Forja;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// Drives the Mk-I visuals for the local player. It builds and removes each piece set, hides
    /// the body and hair, scales the camera and character, aims and fires the cannon, marks
    /// footsteps, and drains eitr and durability while the armour is powered.
    /// </summary>
    public class ArmaduraMk1Ctrl : MonoBehaviour
    {
        /// <summary>
        /// Setting this forces a full teardown on the next Update, because clearing _for makes the
        /// player check below fail.
        /// </summary>
        public static bool Rebuild;
        private Player _for;
        private float _hideCheck;
        private Animator _animator;
        private AnimatorCullingMode _originalCulling;
        private float _nextBuildWarning;
        public static Transform CanonPiece;
        private bool _apuntando;
        private float _nextShot;
        private bool _camara;
        public static bool CamaraReaplicar;
        public static bool CanonReaplicar;
        private bool _canonConArmadura;

        /// <summary>
        /// Built means at least one piece exists. Since holds the time of the next build attempt,
        /// and 0 means the next attempt may run at once.
        /// </summary>
        private class Conjunto
        {
            public readonly List<GameObject> Pieces = new List<GameObject>();
            public bool Built => Pieces.Count > 0;
            public float Since;
        }

        private readonly Conjunto _armadura = new Conjunto();
        private readonly Conjunto _escudo = new Conjunto();
        private readonly Conjunto _canon = new Conjunto();
        private readonly Conjunto _casco = new Conjunto();
        private readonly Conjunto _grebas = new Conjunto();
        private readonly List<Renderer> _hidden = new List<Renderer>();

        /// <summary>
        /// Only the armour set passes restore=true, so it is the one call that makes the hidden
        /// body renderers visible again.
        /// </summary>
        private void OnDisable()
        {
            Clear(_armadura, true);
            Clear(_escudo, false);
            Clear(_canon, false);
            Clear(_casco, false);
            Clear(_grebas, false);
            // Devolver al animador su modo original.
            RestoreAnimator();
            CanonPiece = null;
            ArmaduraMk1.Powered = false;
        }

        private void RestoreAnimator()
        {
            if (_animator != null) _animator.cullingMode = _originalCulling;
            _animator = null;
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (Rebuild) { Rebuild = false; _for = null; }
            // A new or missing local player invalidates every piece, which is still parented to
            // the old character.
            if (p != _for)
            {
                Clear(_armadura, true);
                Clear(_escudo, false);
                Clear(_canon, false);
                Clear(_casco, false);
                Clear(_grebas, false);
                RestoreAnimator();
                _for = p;
            }
            bool alive = p != null && !p.IsDead();
            bool worn = alive && ArmaduraMk1.Worn(p);
            // La armadura exige grado propio en Tierra; si no lo tiene, la recoge.
            if (worn && Escuelas.Rank(p, Escuela.Tierra) < 3)
            {
                // Setting worn to false in the same frame lets Keep tear down the armour set now,
                // not one frame later.
                p.UnequipItem(ArmaduraMk1.Slot(p, "m_chestItem"));
                p.Message(MessageHud.MessageType.Center, Tr.Get("magia_need_earth_saint_rank_move"));
                worn = false;
            }
            if (worn && !Mk1Diaria.PuedeEncender(p))
            {
                p.UnequipItem(ArmaduraMk1.Slot(p, "m_chestItem"));
                p.Message(MessageHud.MessageType.Center, Tr.Get("magia_mk1_cooldown"));
                worn = false;
            }
            // Quitarse la armadura cierra la diaria.
            if (p != null && !worn) Mk1Diaria.Terminar(p);

            // Cada pieza aparece y desaparece por separado; equiparse la pieza nueva la
            // coloca junto a las que ya están puestas, sin desmontarlas.
            Keep(p, _armadura, worn, ArmaduraMk1.Piezas);
            // El cañón se rehace al ponerse o quitarse la armadura.
            if (ArmaduraMk1.Worn(p) != _canonConArmadura)
            {
                _canonConArmadura = ArmaduraMk1.Worn(p);
                CanonReaplicar = true;
            }
            // Since is reset here, so Keep rebuilds the cannon in this same frame instead of
            // waiting out the retry second.
            if (CanonReaplicar) { CanonReaplicar = false; Clear(_canon, false); }
            Keep(p, _canon, alive && ArmaduraMk1.HoldsCanon(p), ArmaduraMk1.PiezaCanon);
            // Helmet and greaves pass no loose meshes, so they only ever come from a Mk1Skin part.
            Keep(p, _casco, worn, null);
            Keep(p, _grebas, worn, null);
            HideForParts(p);
            EscudoVisible(p);
            // Canon reads this static to find the muzzle. It is null whenever the cannon set is
            // empty.
            CanonPiece = _canon.Built ? _canon.Pieces[0].transform : null;
            Canon(p);
            // The animator culling mode is handed back only once no set is left, because every set
            // forced AlwaysAnimate.
            if (!_armadura.Built && !_escudo.Built && !_canon.Built && !_casco.Built && !_grebas.Built) RestoreAnimator();
            if (alive) Pisadas(p, worn);

            // Con todas las piezas puestas y el maná encendido, la armadura entera funciona;
            // sin maná, apagada.
            if (!worn || !_armadura.Built)
            {
                ArmaduraMk1.Powered = false;
                return;
            }
            // Drain per frame. With 2 eitr/s at 60 fps it is about 0.033.
            float drain = MTMagiaPlugin.Mk1ManaSegundo.Value * Time.deltaTime;
            bool wasOn = ArmaduraMk1.Powered;
            // Power needs the frame's drain plus a 0.5 margin. At 0.53 eitr with that drain the
            // armour shuts off.
            ArmaduraMk1.Powered = p.GetEitr() > drain + 0.5f;
            ItemDrop.ItemData chest = ArmaduraMk1.Slot(p, "m_chestItem");
            if (ArmaduraMk1.Powered && chest != null)
            {
                // Durability is clamped at 0, so the break branch below runs once it reaches
                // exactly 0.
                chest.m_durability = Mathf.Max(0f, chest.m_durability - MTMagiaPlugin.Mk1DesgasteSegundo.Value * Time.deltaTime);
                if (chest.m_durability <= 0f)
                {
                    ArmaduraMk1.Powered = false;
                    Clear(_armadura, true);
                    Clear(_casco, false);
                    Clear(_grebas, false);
                    HideForParts(p);
                    RestoreAnimator();
                    p.UnequipItem(chest);
                    p.Message(MessageHud.MessageType.Center, Tr.Get("magia_mk_i_broken_repair_forge"));
                    Cronica.AnotarUnaVez(p, "mk1_rota", "cronica_mk1_broken");
                    return;
                }
            }
            if (ArmaduraMk1.Powered)
            {
                // The chronicle entry is tried only on an off-to-on transition, not every powered
                // frame.
                if (!wasOn) Cronica.AnotarUnaVez(p, "mk1_encendida", "cronica_mk1_powered");
                p.UseEitr(drain);
                if (p.GetHealth() < p.GetMaxHealth())
                    p.Heal(MTMagiaPlugin.Mk1RegenVida.Value * Time.deltaTime, false);
            }
            else
            {
                ArmaduraMk1.Powered = false;
                Clear(_armadura, true);
                Clear(_casco, false);
                Clear(_grebas, false);
                HideForParts(p);
                RestoreAnimator();
                p.UnequipItem(ArmaduraMk1.Slot(p, "m_chestItem"));
                p.Message(MessageHud.MessageType.Center, Tr.Get("magia_mk_i_runs_out_mana"));
                return;
            }
            // El cuerpo del juego se oculta bajo la armadura cuando las grebas de Mk-I cubren
            // la parte baja o no hay pieza de piernas propia.
            _hideCheck -= Time.deltaTime;
            // The check runs every 0.5 s. It also runs when greaves are built or there is no
            // Mk1Skin leg part. Renderers named MT_Mk1_ are the armour's own and stay on.
            if (_hideCheck <= 0f && (_grebas.Built || !Mk1Skin.PartAvailable("piernas")))
            {
                _hideCheck = 0.5f;
                p.GetComponentsInChildren(_piezasCuerpo);
                foreach (var r in _piezasCuerpo)
                {
                    if (r.enabled && !r.name.StartsWith("MT_Mk1_"))
                    {
                        r.enabled = false;
                        _hidden.Add(r);
                    }
                }
            }
        }

        /// <summary>
        /// -1 means not yet applied. The product is remembered, so the multiply runs once: for
        /// example 2 × 1.5 = 3 is stored, and later frames see 3 and skip. Any other change to
        /// m_swimSpeed is multiplied again.
        /// </summary>
        private float _nadoPuesto = -1f;
        private void LateUpdate()
        {
            Player p = Player.m_localPlayer;
            // This undoes the camera with the old factor so that the next call re-applies it with
            // the current one.
            if (CamaraReaplicar) { CamaraReaplicar = false; Camara(false); }
            // La cámara se aleja con la armadura puesta; se deshace al quitarse la armadura o morir.
            Camara(p != null && !p.IsDead() && _armadura.Built);
            if (p != null && ArmaduraMk1.Powered && p.m_swimSpeed != _nadoPuesto)
            {
                p.m_swimSpeed *= MTMagiaPlugin.Mk1Nado.Value;
                _nadoPuesto = p.m_swimSpeed;
            }
            // Bone rotation is done in LateUpdate so that it lands after this frame's animation
            // pose instead of being overwritten by it.
            if (!_apuntando) return;
            Player me = Player.m_localPlayer;
            Animator a = me != null ? me.GetComponentInChildren<Animator>() : null;
            if (a == null) return;
            // A dónde mira el jugador. El brazo derecho se gira con su cadena de hueso a hueso, de
            // hombro a codo y después de codo a muñeca: el modelo se dobla por su articulación,
            // como marca el animador, y la mano no sigue al brazo a medias.
            Vector3 aim = Fx.AimPoint(me, 60f);
            foreach (HumanBodyBones[] cadena in BrazoApuntar)
            {
                Transform buh = a.GetBoneTransform(cadena[0]);
                Transform seg = a.GetBoneTransform(cadena[1]);
                if (buh == null || seg == null) continue;
                Vector3 from = seg.position - buh.position;
                Vector3 to = aim - buh.position;
                // A zero-length vector gives no usable FromToRotation, for example when the aim
                // point sits on the bone.
                if (from.sqrMagnitude < 0.000001f || to.sqrMagnitude < 0.000001f) continue;
                // Pre-multiplying applies the turn in world space on top of the animated rotation.
                buh.rotation = Quaternion.FromToRotation(from, to) * buh.rotation;
            }
        }
        private float _stepDist;
        private float _airTime;
        private float _peakY;
        private Vector3 _lastPos;
        internal static bool Saltando;
        private float _minD, _maxD;
        public static float CamaraAplicada = 1f;

        // Las dos cadenas del brazo derecho que se giran hacia donde apunta el jugador (ver LateUpdate).
        private static readonly HumanBodyBones[][] BrazoApuntar =
        {
            new[] { HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm },
            new[] { HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand }
        };
        private Vector3 _off3, _offCombate;
        private void Camara(bool puesta)
        {
            GameCamera cam = GameCamera.instance;
            // This acts only on a state change, so calling it every frame is harmless.
            if (cam == null || puesta == _camara) return;
            Traverse t = Traverse.Create(cam);
            if (puesta && !_camara)
            {
                _off3 = t.Field("m_3rdOffset").GetValue<Vector3>();
                _offCombate = t.Field("m_3rdCombatOffset").GetValue<Vector3>();
                _minD = t.Field("m_minDistance").GetValue<float>();
                _maxD = t.Field("m_maxDistance").GetValue<float>();
                float f = MTMagiaPlugin.Mk1Camara.Value;
                // Se guarda el número aplicado para deshacerlo con el mismo.
                CamaraAplicada = f;
                // Only x and y are scaled and z is kept. With f = 1.5 an x of 0.4 becomes 0.6.
                t.Field("m_3rdOffset").SetValue(new Vector3(_off3.x * f, _off3.y * f, _off3.z));
                t.Field("m_3rdCombatOffset").SetValue(new Vector3(_offCombate.x * f, _offCombate.y * f, _offCombate.z));
                t.Field("m_minDistance").SetValue(_minD * f);
                t.Field("m_maxDistance").SetValue(_maxD * f);
                float d = t.Field("m_distance").GetValue<float>();
                // The current distance is scaled and kept at least at the new minimum.
                t.Field("m_distance").SetValue(Mathf.Max(d * f, _minD * f));
                _camara = true;
            }
            else if (!puesta && _camara)
            {
                t.Field("m_3rdOffset").SetValue(_off3);
                t.Field("m_3rdCombatOffset").SetValue(_offCombate);
                t.Field("m_minDistance").SetValue(_minD);
                t.Field("m_maxDistance").SetValue(_maxD);
                // La distancia se restituye dividiendo por el MISMO número que se multiplicó.
                float d = t.Field("m_distance").GetValue<float>();
                // Dividing by the stored factor keeps the restore exact even if the setting
                // changed while worn. For example, 6 / 1.5 = 4, then clamped into the original
                // range.
                t.Field("m_distance").SetValue(Mathf.Clamp(d / CamaraAplicada, _minD, _maxD));
                _camara = false;
            }
        }

        // Mientras se pulsa el ataque con el cañón en la mano, el personaje apunta y dispara
        // al ritmo de la cadencia.
        private void Canon(Player p)
        {
            // Reset every Update so that LateUpdate bends the arm only while attack is held with
            // the cannon.
            _apuntando = false;
            if (p == null || p.IsDead() || !ArmaduraMk1.HoldsCanon(p)) return;
            // Con el chat, la consola, los menús o el mapa abiertos no se apunta ni se dispara.
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                || Minimap.IsOpen() || !ZInput.GetButton("Attack")) return;
            _apuntando = true;
            p.FaceLookDirection();
            if (Time.time < _nextShot) return;
            // The next shot time is set before the Calor check, so a refused shot still uses up
            // its cadence slot.
            _nextShot = Time.time + MTMagiaPlugin.Mk1Cadencia.Value;
            // Si Mk1Canon.Calor no lo permite, no se dispara.
            if (!Mk1Canon.Calor(p)) return;
            Vector3 target = Fx.AimPoint(p, 60f);
            // La punta del cañón: el centro de su malla, o la mano si no la hay; el disparo
            // sale un poco por delante de ella.
            MeshRenderer cr = CanonPiece != null ? CanonPiece.GetComponent<MeshRenderer>() : null;
            Vector3 punta = cr != null ? cr.bounds.center : Fx.HandOrigin(p);
            Vector3 dir = target - punta;
            // If the target is within 0.1 m (0.01 squared), the player's forward direction is used
            // instead.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : p.transform.forward;
            // Offset example: mesh extents of magnitude 0.5 put the shot 0.5 × 0.7 + 0.3 = 0.65 m
            // ahead of the tip.
            Vector3 origen = punta + dir * (((cr != null ? cr.bounds.extents.magnitude : 0f) * 0.7f) + 0.3f);
            Mk1Canon.Disparar(p, origen, dir);
        }

        // Un paso pesa y una caída desde una altura golpea el suelo: temblor, polvo y sonido.
        // Cada cierta distancia recorrida con la armadura puesta se marca una pisada.
        private void Pisadas(Player p, bool worn)
        {
            Vector3 pos = p.transform.position;
            if (!p.IsOnGround())
            {
                // The peak resets at the start of each airtime. _lastPos keeps up so the airborne
                // path is not counted as steps.
                if (_airTime <= 0f) _peakY = pos.y;
                _peakY = Mathf.Max(_peakY, pos.y);
                _airTime += Time.deltaTime;
                _lastPos = pos;
                return;
            }
            if (_airTime > 0f)
            {
                float caida = _peakY - pos.y;
                float minima = MTMagiaPlugin.Mk1CaidaMinima.Value;
                if (caida >= minima)
                {
                    // f runs from 0 at the minimum height to 1 at three times it. With a minimum
                    // of 4, a drop of 8 gives (8 − 4) / 8 = 0.5.
                    float f = Mathf.Clamp01((caida - minima) / (minima * 2f));
                    if (MTMagiaPlugin.Mk1TemblorCaida.Value > 0f)
                        GameCamera.instance?.AddShake(pos, 12f, MTMagiaPlugin.Mk1TemblorCaida.Value * (1f + f * 2f), false);
                    Tierra(pos, 0.25f + f * 0.35f);
                    if (worn) SonidoPesado(pos, true);
                    // The damaging landing needs power and the Saltando flag, which is cleared on
                    // every landing below.
                    if (worn && ArmaduraMk1.Powered && Saltando) Aterrizaje(p, pos, 0.5f + f * 2.5f);
                }
                else if (worn && caida > 0.3f)
                {
                    if (MTMagiaPlugin.Mk1TemblorPaso.Value > 0f)
                        GameCamera.instance?.AddShake(pos, 12f, MTMagiaPlugin.Mk1TemblorPaso.Value * 0.8f, false);
                    SonidoPesado(pos, false);
                }
            }
            _airTime = 0f;
            Saltando = false;
            if (!worn || !MTMagiaPlugin.Mk1Temblor.Value)
            {
                _lastPos = pos;
                return;
            }
            Vector3 avance = pos - _lastPos;
            avance.y = 0f;
            _lastPos = pos;
            // Moves over 2 m in one frame are skipped so that they do not count as strides.
            if (avance.magnitude > 2f) return;
            _stepDist += avance.magnitude;
            // Stride length is 2.1 m when running and 1.4 m when walking.
            float zancada = p.IsRunning() ? 2.1f : 1.4f;
            if (_stepDist >= zancada)
            {
                _stepDist = 0f;
                // This call passes strength 1 or 0.6 only, so Paso's fall-shake and rock-hit
                // branches do not fire from it.
                Paso(p, pos, p.IsRunning() ? 1f : 0.6f);
            }
        }

        // El golpe de una caída desde una altura; lo seco de un paso cualquiera no atraviesa el piso.
        internal static void Aterrizaje(Player p, Vector3 pos, float aire)
        {
            // Example: aire 3 gives a radius of 1.8 + 2.4 = 4.2 m and blunt damage of 3 ×
            // Mk1DanoCaida.
            float tierra = Mathf.Clamp(aire, 0.5f, 3f);
            float area = 1.8f + tierra * 0.8f;
            HitData.DamageTypes da = new HitData.DamageTypes { m_blunt = MTMagiaPlugin.Mk1DanoCaida.Value * tierra };
            foreach (Character c in Fx.EnemiesInRadius(p, pos, area))
                if (c != null && !c.IsDead()) Fx.Damage(p, c, da, Skills.SkillType.ElementalMagic, 25f * tierra, 2f);
        }

        private static void Tierra(Vector3 pos, float fuerza)
        {
            Particulas.Spawn(pos + Vector3.up * 0.1f, new Particulas.Config
            {
                ColorA = new Color(0.55f, 0.47f, 0.36f, 0.7f),
                ColorB = new Color(0.45f, 0.4f, 0.32f, 0.5f),
                LifeMin = 0.6f, LifeMax = 1.2f,
                SpeedMin = 0.5f, SpeedMax = 2f * fuerza,
                SizeMin = 0.3f, SizeMax = 0.8f * fuerza,
                Radius = 0.5f, Hemisphere = true, Additive = false,
                Burst = (int)(18f * fuerza), Grow = 1.8f
            });
        }
        private static GameObject _sfxPaso;
        private static bool _sfxBuscado;
        // El escudo: se vigila la prenda de la izquierda, no el objeto concreto. Al saltar de
        // zona y volver a ella, el juego rehace ese objeto al pasar por VisEquipment, y un
        // objeto revisado no se mira si solo se busca una vez: nuestro modelo del escudo de
        // la mano no reaparecería jamás.
        private GameObject _escudoRevisado;
        private bool _escudoConArmadura;
        private void EscudoVisible(Player p)
        {
            if (p == null || !ArmaduraMk1.Is(ArmaduraMk1.Slot(p, "m_leftItem"), "MT_EscudoMk1"))
            {
                _escudoRevisado = null;
                return;
            }
            VisEquipment vis = p.GetComponent<VisEquipment>();
            GameObject inst = vis != null ? PRIRONOR.Core.Campos.InstanciaIzquierda.Invoke(vis) : null;
            bool worn = ArmaduraMk1.Worn(p);
            // Nothing changed: same instance and same armour state.
            if (inst == null || (inst == _escudoRevisado && worn == _escudoConArmadura)) return;
            // Si la instancia es la misma y solo cambió la armadura, basta con reaplicar el escudo.
            if (inst == _escudoRevisado) { _escudoConArmadura = worn; ArmaduraMk1.ReaplicarEscudo(p); return; }
            _escudoRevisado = inst;
            _escudoConArmadura = worn;
            if (worn) ArmaduraMk1.ReaplicarEscudo(p);
            MeshRenderer mano = null;
            // The search includes inactive children so that a disabled model is found and switched
            // back on.
            foreach (MeshRenderer r in inst.GetComponentsInChildren<MeshRenderer>(true))
                if (r.name == "MT_Mk1_escudo_mano") mano = r;
            // La instancia nueva no trae nuestro modelo: se añade ahora mismo.
            if (mano == null)
            {
                bool pudo = ArmaduraMk1.ColocarEscudo(inst, false, ArmaduraMk1.ConArmadura(p));
                MTMagiaPlugin.Log.LogInfo("Mk-I: escudo en la mano sin nuestro modelo; " +
                    (pudo ? "añadido" : "NO se pudo añadir"));
                foreach (MeshRenderer r in inst.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.name == "MT_Mk1_escudo_mano") mano = r;
            }
            if (mano != null)
            {
                mano.enabled = true;
                mano.gameObject.SetActive(true);
                // Que la razón del estado quede escrita: sin ella los intentos son caja negra.
                MTMagiaPlugin.Log.LogInfo($"Mk-I: escudo en la mano: activo={mano.gameObject.activeInHierarchy}, " +
                    $"tamaño={mano.bounds.size}, escala={mano.transform.lossyScale}, " +
                    $"capa={mano.gameObject.layer}, padre={mano.transform.parent.name}, " +
                    $"instancia={inst.name}");
            }
            else MTMagiaPlugin.Log.LogWarning("Mk-I: el escudo en la mano no tiene dónde poner el modelo " +
                "(instancia " + inst.name + ")");
        }

        private Vector3 _grownScale;
        private Transform _grown;
        private float _partsCheck;

        private static void SonidoPesado(Vector3 pos, bool fuerte)
        {
            // The lookup runs once per session. _sfxBuscado is set even when nothing matches, so a
            // miss is not retried.
            if (!_sfxBuscado && ZNetScene.instance != null)
            {
                _sfxBuscado = true;
                // El nombre de la pisada cambia entre versiones del juego: por eso se elige
                // por trozos del nombre, no se escribe uno fijo.
                List<string> nombres = new List<string>();
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                    if (go != null && go.name.StartsWith("sfx_")) nombres.Add(go.name);
                string[][] reglas =
                {
                    new[] { "footstep" },
                    new[] { "foot", "grass" },
                    new[] { "foot", "dirt" },
                    new[] { "troll", "foot" },
                    new[] { "troll", "step" },
                    new[] { "golem", "step" }
                };
                // El primer nombre que contiene todos los trozos de la primera regla que encaja.
                string Elegir(string[][] candidatas)
                {
                    // Rules are tried in order, so an earlier rule wins over a later one even if
                    // it matches a later prefab.
                    foreach (string[] regla in candidatas)
                        foreach (string nombre in nombres)
                        {
                            string bajo = nombre.ToLowerInvariant();
                            bool todas = true;
                            foreach (string trozo in regla)
                                if (!bajo.Contains(trozo)) { todas = false; break; }
                            if (todas) return nombre;
                        }
                    return null;
                }
                string elegido = Elegir(reglas);
                _sfxPaso = elegido != null ? ZNetScene.instance.GetPrefab(elegido) : null;
                MTMagiaPlugin.Log.LogInfo("Mk-I: sonido de pisada reutilizado «" + (elegido ?? "ninguno") + "»");
            }
            // Light steps call this too but play nothing.
            if (fuerte && _sfxPaso != null) Object.Instantiate(_sfxPaso, pos, Quaternion.identity);
        }

        private static void Paso(Player p, Vector3 pos, float fuerza)
        {
            // Strength above 1 uses the fall shake setting.
            float temblor = fuerza > 1f ? MTMagiaPlugin.Mk1TemblorCaida.Value : MTMagiaPlugin.Mk1TemblorPaso.Value;
            if (temblor > 0f) GameCamera.instance?.AddShake(pos, 12f, temblor * fuerza, false);
            Particulas.Spawn(pos + Vector3.up * 0.1f, new Particulas.Config
            {
                ColorA = new Color(0.55f, 0.47f, 0.36f, 0.7f),
                ColorB = new Color(0.45f, 0.4f, 0.32f, 0.5f),
                LifeMin = 0.6f, LifeMax = 1.1f,
                SpeedMin = 0.5f, SpeedMax = 1.5f * fuerza,
                SizeMin = 0.3f, SizeMax = 0.7f * fuerza,
                Radius = 0.4f, Hemisphere = true, Additive = false,
                Burst = (int)(14f * fuerza), Grow = 1.8f
            });
            if (fuerza > 2f)
            {
                Fx.Visual("vfx_RockHit", pos, 1.5f);
                Particulas.Tierra(pos, 1f, Mathf.Min(fuerza / 3f, 2f));
            }
        }

        // Monta o desmonta un conjunto según se quiera llevar; si no se pudo montar, se
        // reintenta cada segundo.
        private void Keep(Player p, Conjunto c, bool want, KeyValuePair<string, HumanBodyBones>[] piezas)
        {
            // Only the armour clear restores the hidden body renderers.
            if (!want) { Clear(c, c == _armadura); return; }
            if (c.Built) return;
            // The first attempt runs at once. After any attempt, the next one waits at least 1 s,
            // until Built stops the retries.
            if (c.Since <= 0f) c.Since = Time.time;
            if (Time.time < c.Since) return;
            c.Since = Time.time + 1f;
            Build(p, c, piezas);
        }

        // Monta el conjunto: con su pieza de Mk1Skin si la hay; la armadura, si no, con el
        // esqueleto propio o con mallas sueltas pegadas a sus huesos.
        private void Build(Player p, Conjunto c, KeyValuePair<string, HumanBodyBones>[] piezas)
        {
            Animator a = p.GetComponentInChildren<Animator>();
            if (a == null) return;
            // The original culling mode is taken from the first animator seen only, and
            // RestoreAnimator gives back exactly that.
            if (_animator == null) { _animator = a; _originalCulling = a.cullingMode; }
            // El animador anima siempre, también fuera de cámara, mientras la armadura luzca.
            a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Casco, grebas y armadura tienen pieza propia en Mk1Skin.
            string xmdx = c == _casco ? "casco" : c == _grebas ? "piernas" : c == _armadura ? "torso" : null;
            if (xmdx != null && Mk1Skin.PartAvailable(xmdx))
            {
                // Algunas piezas solo se montan con el personaje quieto en el suelo, sin atacar
                // ni sentado.
                if (Mk1Skin.PartNeedsCalm(xmdx) && (!p.IsOnGround() || p.InAttack() || p.IsSitting()
                        || p.GetVelocity().magnitude > 0.5f)) return;
                if (c == _armadura) Grow(p, true);
                GameObject build = Mk1Skin.BuildPart(p, a, xmdx);
                if (build != null)
                {
                    c.Pieces.Add(build);
                    if (c == _armadura)
                    {
                        p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_mk_i_magic_armor_activated"));
                        Destello(p, true);
                    }
                }
                return;
            }
            if (c == _armadura)
            {
                Grow(p, true);
                // Con «Mk1Esqueleto» la armadura se monta sobre el esqueleto propio; salvo que se
                // usen a la vez esqueleto propio y pose base, espera al personaje quieto en el suelo.
                if (MTMagiaPlugin.Mk1Esqueleto.Value && Mk1Skin.Available)
                {
                    // The calm requirement is waived only when both own skeleton and base pose are
                    // on.
                    if ((!MTMagiaPlugin.Mk1EsqueletoPropio.Value || !MTMagiaPlugin.Mk1PoseBase.Value)
                        && (!p.IsOnGround() || p.InAttack() || p.IsSitting() || p.GetVelocity().magnitude > 0.5f))
                    {
                        // Growth is undone while waiting, so the character is not left enlarged
                        // without armour.
                        Grow(p, false);
                        return;
                    }
                    GameObject insolito = Mk1Skin.Build(p, a);
                    if (insolito != null)
                    {
                        c.Pieces.Add(insolito);
                        p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_mk_i_magic_armor_activated"));
                        Destello(p, true);
                        return;
                    }
                }
            }
            if (piezas == null) return;
            // Las mallas sueltas, una por hueso; si falta alguna, el conjunto entero se deshace.
            foreach (KeyValuePair<string, HumanBodyBones> pr in piezas)
            {
                ArmaduraMk1.Modelo m = ArmaduraMk1.Piece(pr.Key);
                // A missing mesh aborts the whole set, so a half-built set is never kept.
                if (m.Mesh == null) { Clear(c, false); return; }
                GameObject obj = new GameObject("MT_Mk1_" + pr.Key);
                obj.layer = p.gameObject.layer;
                // Cada pieza se sujeta a su hueso y en su sitio.
                if (!Mk1Rig.Attach(obj, p, pr.Value, pr.Key)) { Object.Destroy(obj); Clear(c, false); if (Time.time >= _nextBuildWarning) { _nextBuildWarning = Time.time + 10f; MTMagiaPlugin.Log.LogWarning("Mk-I: no se pudo vincular " + pr.Key + "; se conserva el cuerpo visible"); } return; }
                obj.AddComponent<MeshFilter>().sharedMesh = m.Mesh;
                obj.AddComponent<MeshRenderer>().sharedMaterials = m.Mats;
                Colocar(obj.transform, pr.Key);
                c.Pieces.Add(obj);
            }
            if (c == _armadura)
            {
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_mk_i_magic_armor_activated"));
                Destello(p, true);
            }
        }

        // La configuración corrige giro, posición y escala del escudo y del cañón.
        private static void Colocar(Transform t, string pieza)
        {
            Vector3 gi, o; float es;
            if (pieza == "escudo") { gi = MTMagiaPlugin.Mk1EscudoGiro.Value; o = MTMagiaPlugin.Mk1EscudoPos.Value; es = MTMagiaPlugin.Mk1EscudoEscala.Value; }
            else if (pieza == "canon") { gi = MTMagiaPlugin.Mk1CanonGiro.Value; o = MTMagiaPlugin.Mk1CanonPos.Value; es = MTMagiaPlugin.Mk1CanonEscala.Value * ArmaduraMk1.ConArmadura(Player.m_localPlayer); }
            else return;
            // The turn is applied in local space, and the offset is applied along the already
            // turned axes.
            t.rotation = t.rotation * Quaternion.Euler(gi);
            t.position += t.rotation * o;
            t.localScale *= es;
        }

        // Con la armadura, el personaje crece según la configuración; al quitarla recupera su escala.
        private void Grow(Player p, bool on)
        {
            // The original scale is stored only on the first call. Repeated calls do not compound
            // the multiply.
            if (on && _grown == null)
            {
                _grown = p.transform.Find("Visual");
                if (_grown == null) return;
                _grownScale = _grown.localScale;
                _grown.localScale = _grownScale * MTMagiaPlugin.Mk1Tamano.Value;
                return;
            }
            if (!on && _grown != null)
            {
                _grown.localScale = _grownScale;
                _grown = null;
            }
        }

        private readonly List<SkinnedMeshRenderer> _piezasCuerpo = new List<SkinnedMeshRenderer>();

        // El casco oculta el pelo y la barba del juego mientras se lleve.
        private readonly List<Renderer> _hiddenParts = new List<Renderer>();
        private void HideForParts(Player p)
        {
            bool capa = _casco.Built;
            bool falda = _grebas.Built && !_armadura.Built;
            if (!capa && !falda)
            {
                // Sin casco ni grebas, lo oculto vuelve a verse.
                foreach (Renderer r in _hiddenParts) if (r != null) r.enabled = true;
                _hiddenParts.Clear();
                return;
            }
            // Se revisa cada medio segundo.
            _partsCheck -= Time.deltaTime;
            if (_partsCheck > 0f) return;
            _partsCheck = 0.5f;
            VisEquipment ve = p.GetComponent<VisEquipment>();
            if (ve == null) return;
            // Enabled hair and beard renderers are hidden again on each check, so ones that turn
            // on later are caught.
            if (capa)
                foreach (string campo in new[] { "m_hairItemInstance", "m_beardItemInstance" })
                {
                    GameObject pelo = Traverse.Create(ve).Field(campo).GetValue<GameObject>();
                    if (pelo == null) continue;
                    foreach (Renderer r in pelo.GetComponentsInChildren<Renderer>())
                        if (r.enabled) { r.enabled = false; _hiddenParts.Add(r); }
                }
        }

        // Destello azul y blanco al ponerse o quitarse la armadura; la luz se registra en
        // LucesMagicas.
        private static void Destello(Player p, bool poner)
        {
            if (p == null) return;
            Vector3 pos = p.transform.position;
            Particulas.Spawn(pos + Vector3.up * 1.1f, new Particulas.Config
            {
                ColorA = new Color(0.45f, 0.85f, 1f, 0.9f),
                ColorB = new Color(0.8f, 0.95f, 1f, 0.7f),
                LifeMin = 0.6f, LifeMax = 1.3f, SpeedMin = 0.5f, SpeedMax = poner ? 2.5f : 3.5f,
                SizeMin = 0.05f, SizeMax = 0.16f, Gravity = poner ? -0.4f : 0.2f, Radius = 0.9f,
                Additive = true, Burst = 90, Grow = 0.3f
            });
            Particulas.Spawn(pos + Vector3.up * 0.1f, new Particulas.Config
            {
                ColorA = new Color(0.4f, 0.8f, 1f, 0.6f),
                ColorB = new Color(0.6f, 0.9f, 1f, 0.4f),
                LifeMin = 0.5f, LifeMax = 0.8f, SpeedMin = 2f, SpeedMax = 3f,
                SizeMin = 0.2f, SizeMax = 0.35f, Radius = 0.3f, Hemisphere = true,
                Additive = true, Burst = 40, Grow = 2f
            });
            // The light is destroyed after 0.4 s.
            Light luz = PRIRONOR.Core.Vfx.LucesMagicas.Registrar(new GameObject("MT_Mk1_destello").AddComponent<Light>());
            luz.transform.position = pos + Vector3.up * 1.2f;
            luz.color = new Color(0.5f, 0.85f, 1f);
            luz.range = 6f;
            luz.intensity = 3f;
            Object.Destroy(luz.gameObject, 0.4f);
            Fx.Visual("fx_StaffShield_Hit", pos + Vector3.up * 1f, 1.2f);
        }

        private void Clear(Conjunto c, bool restore)
        {
            // The removal flash shows only when built armour is cleared from a living player.
            if (c == _armadura && c.Pieces.Count > 0 && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead())
                Destello(Player.m_localPlayer, false);
            foreach (GameObject go in c.Pieces)
                if (go != null) Object.Destroy(go);
            c.Pieces.Clear();
            c.Since = 0f;
            // La escala del personaje vuelve a la suya.
            if (c == _armadura) Grow(null, false);
            if (!restore) return;
            foreach (Renderer r in _hidden) if (r != null) r.enabled = true;
            _hidden.Clear();
        }
    }
}
