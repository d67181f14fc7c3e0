/*
 * Turns some spawned creatures into ranked mini-bosses. The Awake patch adds MiniJefe to each
 * non-player Character; in Start the ZDO owner rolls once through Decidir and stores rank, player
 * level and generation in the ZDO. Every peer then reads that rank, discards the component when it
 * is zero, and otherwise applies scale, speed, AI fields and health and registers itself in Vivos.
 * The Harmony patches look up Vivos to raise outgoing damage, colour the hover name, spawn a
 * successor on death and multiply loot, while NivelPoderPublicador keeps each local player's power
 * level in their ZDO for NivelJugadorCerca.
 */
using HarmonyLib;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Monstruos
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after components with lower order values,
    /// so its scale correction comes after theirs.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class MiniJefe : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys shared between peers: ZDecidido records that the roll was made, so it happens
        /// at most once per creature, and ZSubdito marks pack members spawned by Manada.
        /// </summary>
        public const string ZDecidido = "mt_mj_dec";
        public const string ZRango = "mt_mj_rango";
        public const string ZNivel = "mt_mj_nivel";
        public const string ZGen = "mt_mj_gen";
        public const string ZVida = "mt_mj_vida";
        public const string ZSubdito = "mt_mj_subdito";
        /// <summary>
        /// Set on each player's ZDO by NivelPoderPublicador and read by NivelJugadorCerca.
        /// </summary>
        public const string ZNivelJugador = "mt_nivel_poder";
        /// <summary>
        /// Only players within this distance of a position count toward NivelJugadorCerca.
        /// </summary>
        public const float RadioNivel = 120f;

        /// <summary>
        /// Rank read from the ZDO; Start destroys the component when it is 0 or less.
        /// </summary>
        public int Rango;
        public float NivelJugador;
        public int Generacion;

        /// <summary>
        /// Active mini-bosses keyed by their Character, filled at the end of a successful Start and
        /// emptied in OnDestroy; De, EnRadio and the patches depend on it.
        /// </summary>
        private static readonly Dictionary<Character, MiniJefe> Vivos = new Dictionary<Character, MiniJefe>();

        private Character _c;
        private float _escala = 1f;
        private float _vel = 1f;
        private bool _muerto;
        /// <summary>
        /// Target local scale; Vector3.zero means it has not been computed yet.
        /// </summary>
        private Vector3 _puesta;
        /// <summary>
        /// Unmodified movement speeds captured in Start, so PonerVelocidad always multiplies from
        /// these and factors never compound.
        /// </summary>
        private float _walk, _run, _speed;
        private float _sigFuria;
        private bool _furia;
        private Animator _anim;
        /// <summary>
        /// Animator speed last written by this component, or -1 before the first write; _animBase
        /// is the speed the animator had before the attack factor.
        /// </summary>
        private float _animPuesta = -1f;
        private float _animBase = 1f;
        
        private string _nombreBase;
        private string _nombre;

        public int Nivel => _c != null ? _c.GetLevel() : 1;

        /// <summary>
        /// Computes the target once as prefab scale times the rank factor, e.g. prefab scale 1 at
        /// rank 2 gives 1.7, then writes it; without ZNetScene or a matching prefab it starts from
        /// Vector3.one.
        /// </summary>
        private void AplicarEscala()
        {
            if (_puesta == Vector3.zero)
            {
                var prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject))
                    : null;
                var orig = prefab != null ? prefab.transform.localScale : Vector3.one;
                _puesta = orig * _escala;
            }
            transform.localScale = _puesta;
        }

        private void LateUpdate()
        {
            // Reapplies whenever anything else has changed the scale.
            if (transform.localScale != _puesta) AplicarEscala();
        }

        /// <summary>
        /// Sets all three speeds from the captured bases, so calling it with the rank factor alone
        /// undoes rage.
        /// </summary>
        private void PonerVelocidad(float k)
        {
            _c.m_walkSpeed = _walk * k;
            _c.m_runSpeed = _run * k;
            _c.m_speed = _speed * k;
        }

        /// <summary>
        /// Every 0.5 s checks whether health is below 40% and, on a change, switches movement and
        /// animator speed; every frame it then keeps the animator at base speed times FactorAtaque,
        /// treating any speed it did not write as a new base. Example: base 1.0 at rank 3 in rage
        /// gives 1.4 × 1.2 = 1.68.
        /// </summary>
        private void Update()
        {
            if (_c == null) return;

            if (Time.time >= _sigFuria)
            {
                _sigFuria = Time.time + 0.5f;
                var ahora = MiniJefeRules.Furia(_c.GetHealth(), _c.GetMaxHealth());
                if (ahora != _furia)
                {
                    _furia = ahora;
                    // Rage stacks on the rank factor: rank 3 moves at 1.45 × 1.2 = 1.74 times
                    // base.
                    PonerVelocidad(_vel * (ahora ? MiniJefeRules.FuriaVelocidad : 1f));
                    if (_anim != null && _animBase > 0f)
                    {
                        _animPuesta = _animBase * MiniJefeRules.FactorAtaque(Rango, _furia);
                        _anim.speed = _animPuesta;
                    }
                }
            }

            if (_anim == null || _c.IsDead()) return;
            var actual = _anim.speed;
            // The animator still shows the value written here, so nothing changed.
            if (_animPuesta >= 0f && Mathf.Approximately(actual, _animPuesta)) return;

            // Any other speed came from elsewhere and becomes the new base.
            if (_animPuesta < 0f || !Mathf.Approximately(actual, _animPuesta))
                _animBase = actual;

            // A zero or negative base, such as a stopped animator, is recorded as-is and not
            // multiplied.
            if (_animBase <= 0f) { _animPuesta = actual; return; }

            _animPuesta = _animBase * MiniJefeRules.FactorAtaque(Rango, _furia);
            _anim.speed = _animPuesta;
        }

        /// <summary>
        /// Widens senses and removes fire fear on any BaseAI; only a MonsterAI also stops fleeing,
        /// hunts players, chases twice as far and attacks player objects. Fields are set by name
        /// through Traverse, so any the AI type lacks are skipped.
        /// </summary>
        private void Inteligencia()
        {
            var ai = GetComponent<BaseAI>();
            if (ai == null) return;
            var t = Traverse.Create(ai);
            Mult(t, "m_viewRange", 1.6f);
            Mult(t, "m_hearRange", 1.6f);
            Poner(t, "m_viewAngle", 150f);
            Poner(t, "m_afraidOfFire", false);
            Poner(t, "m_avoidFire", false);

            if (!(ai is MonsterAI)) return;
            Poner(t, "m_fleeIfLowHealth", 0f);
            Poner(t, "m_fleeIfNotAlerted", false);
            Poner(t, "m_fleeIfHurtWhenTargetCantBeReached", false);
            Poner(t, "m_enableHuntPlayer", true);
            Poner(t, "m_circulateWhileCharging", true);
            Mult(t, "m_maxChaseDistance", 2f);
            Poner(t, "m_attackPlayerObjects", true);
        }

        private static void Poner<T>(Traverse t, string campo, T valor)
        {
            var f = t.Field(campo);
            if (f.FieldExists()) f.SetValue(valor);
        }

        /// <summary>
        /// Multiplies only an existing float field; a field of any other type is left untouched.
        /// </summary>
        private static void Mult(Traverse t, string campo, float k)
        {
            var f = t.Field(campo);
            if (!f.FieldExists() || f.GetValueType() != typeof(float)) return;
            f.SetValue(f.GetValue<float>() * k);
        }

        /// <summary>
        /// Returns null for null or for a character that is not a registered mini-boss.
        /// </summary>
        public static MiniJefe De(Character c) =>
            c != null && Vivos.TryGetValue(c, out var m) ? m : null;

        /// <summary>
        /// Players and characters already carrying the component are skipped, so repeated calls add
        /// at most one.
        /// </summary>
        public static void Vigilar(Character c)
        {
            if (c == null || c.IsPlayer() || c.GetComponent<MiniJefe>() != null) return;
            c.gameObject.AddComponent<MiniJefe>();
        }

        /// <summary>
        /// Order matters: the owner decides before the rank is read, base speeds are captured
        /// before PonerVelocidad, and registration in Vivos comes only after every exit check
        /// passes.
        /// </summary>
        private void Start()
        {
            _c = GetComponent<Character>();
            var view = GetComponent<ZNetView>();
            var zdo = view != null ? view.GetZDO() : null;
            if (_c == null || zdo == null) { Destroy(this); return; }

            // Only the owner rolls; other peers use whatever the ZDO holds, and with no rank
            // stored yet they discard the component.
            if (view.IsOwner() && !zdo.GetBool(ZDecidido))
                Decidir(zdo);

            Rango = zdo.GetInt(ZRango);
            if (Rango <= 0) { Destroy(this); return; }
            
            // Checked on every peer, so an excluded or harmless prefab never acts as a mini-boss
            // even when its ZDO holds a rank.
            if (NuncaJefe()) { Destroy(this); return; }

            NivelJugador = zdo.GetFloat(ZNivel);
            Generacion = zdo.GetInt(ZGen);
            _escala = MiniJefeRules.FactorEscala(Rango);
            AplicarEscala();
            _vel = MiniJefeRules.FactorVelocidad(Rango);
            _walk = _c.m_walkSpeed; _run = _c.m_runSpeed; _speed = _c.m_speed;
            PonerVelocidad(_vel);
            _c.m_turnSpeed *= _vel;
            _c.m_runTurnSpeed *= _vel;

            _anim = GetComponentInChildren<Animator>();
            Inteligencia();
            Vivos[_c] = this;

            // The owner computes boosted health once and stores it in ZVida, so later loads reuse
            // the stored maximum instead of multiplying again. Example: max 100, rank 2, level 2,
            // player level 50 gives 6 × 1.15 / 2 = 3.45, so 345.
            if (view.IsOwner())
            {
                var vida = zdo.GetFloat(ZVida);
                if (vida <= 0f)
                {
                    vida = _c.GetMaxHealth() * MiniJefeRules.ExtraVida(Rango, _c.GetLevel(), NivelJugador);
                    zdo.Set(ZVida, vida);
                    _c.SetMaxHealth(vida);
                    _c.SetHealth(vida);
                }
                else _c.SetMaxHealth(vida);
            }
        }

        private void OnDestroy()
        {
            // ReferenceEquals is used because Unity's == reports a destroyed Character as null,
            // which would leave its entry in Vivos.
            if (!ReferenceEquals(_c, null)) Vivos.Remove(_c);
        }
        
        /// <summary>
        /// Rebuilds the coloured name only when the incoming name differs from the cached one.
        /// </summary>
        public string NombreCacheado(string baseName)
        {
            if (_nombre == null || baseName != _nombreBase)
            {
                _nombreBase = baseName;
                _nombre = Nombre(baseName, Rango);
            }
            return _nombre;
        }

        /// <summary>
        /// True when the prefab is excluded in config or Presas.Inofensivo flags the character.
        /// </summary>
        private bool NuncaJefe() =>
            MonstruosConfig.Excluida(Utils.GetPrefabName(gameObject)) || PRIRONOR.Core.Npc.Presas.Inofensivo(_c);

        /// <summary>
        /// Needs the eligibility checks and the probability roll to pass, the nearest player at
        /// least 40 units away and no living mini-boss within the config radius; the rank then
        /// follows nearby player level: below 35 gives 1, below 70 gives 2, otherwise 3.
        /// </summary>
        private void Decidir(ZDO zdo)
        {
            // Set before any check, so a failed roll is never retried for this creature.
            zdo.Set(ZDecidido, true);
            if (!MonstruosConfig.Activo.Value) return;
            if (!MiniJefeRules.PuedeSer(_c.IsBoss(), _c.IsTamed(), _c.IsPlayer())) return;
            if (_c.m_faction == Character.Faction.Players || _c.m_flying || _c.InInterior()) return;
            if (NuncaJefe()) return;
            if (!MiniJefeRules.Tirada(UnityEngine.Random.value, MonstruosConfig.Probabilidad.Value)) return;

            var pos = transform.position;
            var dist = DistanciaJugador(pos);
            // EnRadio counts Vivos, which does not include this creature yet.
            if (!MiniJefeRules.PermitidoAqui(dist, EnRadio(pos, MonstruosConfig.Radio.Value))) return;

            var nivelJug = NivelJugadorCerca(pos);
            var rango = MiniJefeRules.RangoPorNivel(nivelJug);

            _c.SetLevel(MiniJefeRules.NivelValheim(rango));
            zdo.Set(ZRango, rango);
            zdo.Set(ZNivel, nivelJug);
            zdo.Set(ZGen, 0);

            // The spawned copies carry ZDecidido and ZSubdito, so they never roll themselves.
            Manada(gameObject, rango);
            Avisar("mj_aparece", MiniJefeRules.Avisos, _c, rango);
        }

        /// <summary>
        /// Takes the highest published level among players within 120 units, plus the local
        /// player's own skills when that player is in range, clamped to 0–100; no player in range
        /// gives 0.
        /// </summary>
        public static float NivelJugadorCerca(Vector3 pos)
        {
            float mejor = 0f;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || Vector3.Distance(p.transform.position, pos) > RadioNivel) continue;
                var pv = p.GetComponent<ZNetView>();
                var z = pv != null ? pv.GetZDO() : null;
                mejor = Mathf.Max(mejor, z != null ? z.GetFloat(ZNivelJugador) : 0f);

                // Read directly so the local value counts even when the published one is stale or
                // missing.
                if (p == Player.m_localPlayer)
                    mejor = Mathf.Max(mejor, NivelPropio(p));
            }
            return MiniJefeRules.Nivel(mejor);
        }

        /// <summary>
        /// Highest level of the two MTSkills skills whose type is not None; 0 when both are None.
        /// </summary>
        public static float NivelPropio(Player p)
        {
            float mejor = 0f;
            if (PRIRONOR.Core.MTSkills.Dominio != Skills.SkillType.None)
                mejor = Mathf.Max(mejor, p.GetSkillLevel(PRIRONOR.Core.MTSkills.Dominio));
            if (PRIRONOR.Core.MTSkills.Reserva != Skills.SkillType.None)
                mejor = Mathf.Max(mejor, p.GetSkillLevel(PRIRONOR.Core.MTSkills.Reserva));
            return mejor;
        }

        /// <summary>
        /// Spawns TamanoManada copies 3 to 8 units away; points without solid ground or less than
        /// 0.3 above water are skipped, not retried, so the pack can be smaller. Rank 2 with no
        /// extra asks for 3.
        /// </summary>
        private static void Manada(GameObject jefe, int rango)
        {
            if (!MonstruosConfig.Manada.Value || ZNetScene.instance == null) return;
            var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(jefe));
            if (prefab == null) return;

            var total = MiniJefeRules.TamanoManada(rango, MonstruosConfig.ManadaExtra.Value);
            for (int i = 0; i < total; i++)
            {
                var dir = UnityEngine.Random.insideUnitCircle.normalized *
                          UnityEngine.Random.Range(MiniJefeRules.ManadaRadioMin, MiniJefeRules.ManadaRadioMax);
                var pos = jefe.transform.position + new Vector3(dir.x, 0f, dir.y);
                if (ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(pos, out var h)) continue;
                if (h < ZoneSystem.instance.m_waterLevel + 0.3f) continue;
                pos.y = h + 0.3f;

                var go = Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                var view = go.GetComponent<ZNetView>();
                var z = view != null ? view.GetZDO() : null;
                if (z != null) { z.Set(ZDecidido, true); z.Set(ZSubdito, true); }
                var c = go.GetComponent<Character>();
                // The integer Random.Range excludes its upper bound, so members get level 1 or 2.
                if (c != null) c.SetLevel(UnityEngine.Random.Range(1, 3));
            }
        }

        /// <summary>
        /// Distance to the nearest player; with no players it returns the square root of
        /// float.MaxValue, far above DistanciaMinima.
        /// </summary>
        public static float DistanciaJugador(Vector3 pos)
        {
            float mejor = float.MaxValue;
            foreach (var p in Player.GetAllPlayers())
                if (p != null) mejor = Mathf.Min(mejor, (p.transform.position - pos).sqrMagnitude);
            return Mathf.Sqrt(mejor);
        }

        /// <summary>
        /// Counts living registered mini-bosses within the radius, comparing squared distances.
        /// </summary>
        public static int EnRadio(Vector3 pos, float radio)
        {
            int n = 0;
            var r2 = radio * radio;
            foreach (var par in Vivos)
            {
                if (par.Key == null || par.Key.IsDead()) continue;
                if ((par.Key.transform.position - pos).sqrMagnitude <= r2) n++;
            }
            return n;
        }

        /// <summary>
        /// Tries up to 10 points 45 to 60 units from the local player, or from the given point
        /// without one, within 70 degrees of the direction opposite the camera's view; each needs
        /// ground 0.5 above water and 40 units from every player. Returns false when all fail.
        /// </summary>
        private static bool PuntoRelevo(Vector3 cerca, out Vector3 punto)
        {
            punto = cerca;
            var p = Player.m_localPlayer;
            var baseJ = p != null ? p.transform.position : cerca;
            var frente = -(GameCamera.instance != null ? GameCamera.instance.transform.forward :
                p != null ? p.transform.forward : Vector3.forward);
            frente.y = 0f;
            // A camera looking straight up or down leaves no horizontal direction, so Vector3.back
            // is used.
            if (frente.sqrMagnitude < 0.01f) frente = Vector3.back;
            frente.Normalize();

            for (int i = 0; i < 10; i++)
            {
                var grados = UnityEngine.Random.Range(-70f, 70f);
                var distancia = UnityEngine.Random.Range(MiniJefeRules.RelevoMin, MiniJefeRules.RelevoMax);
                var pos = baseJ + Quaternion.Euler(0f, grados, 0f) * frente * distancia;

                if (ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(pos, out var h)) continue;
                if (h < ZoneSystem.instance.m_waterLevel + 0.5f) continue;
                pos.y = h + 0.5f;
                if (DistanciaJugador(pos) < MiniJefeRules.DistanciaMinima) continue;
                punto = pos;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Puts the base name into the translated rank template inside a rich-text colour tag
        /// chosen by rank.
        /// </summary>
        public static string Nombre(string baseName, int rango) =>
            $"<color={MiniJefeRules.ColorRango(rango)}>{Tr.Get("mj_nombre_" + MiniJefeRules.Rango(rango), baseName)}</color>";

        /// <summary>
        /// Shows one of messages 1 to frases at random, only to the local player and only within 80
        /// units of the creature.
        /// </summary>
        private static void Avisar(string prefijo, int frases, Character c, int rango)
        {
            var p = Player.m_localPlayer;
            if (p == null || MessageHud.instance == null) return;
            if (Vector3.Distance(p.transform.position, c.transform.position) > 80f) return;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                Tr.Get(prefijo + "_" + UnityEngine.Random.Range(1, frases + 1),
                       Nombre(Tr.Localize(c.m_name), rango)));
        }

        /// <summary>
        /// Runs at most once per component and only on the owner; on a successful roll it spawns
        /// one successor of the next rank, capped at 3, with generation plus one. Since Relevo caps
        /// generation at 2, a chain holds at most generations 0, 1 and 2.
        /// </summary>
        public void AlMorir()
        {
            if (_muerto) return;
            _muerto = true;
            var view = GetComponent<ZNetView>();
            if (view == null || !view.IsOwner()) return;
            if (!MiniJefeRules.Relevo(Generacion, MonstruosConfig.MaxRelevos.Value,
                                      UnityEngine.Random.value, MonstruosConfig.ProbabilidadRelevo.Value)) return;
            if (ZNetScene.instance == null) return;

            var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
            if (prefab == null) return;
            if (!PuntoRelevo(transform.position, out var pos)) return;

            var go = Instantiate(prefab, pos, Quaternion.identity);
            var c = go.GetComponent<Character>();
            var z = go.GetComponent<ZNetView>() != null ? go.GetComponent<ZNetView>().GetZDO() : null;
            if (c == null || z == null) return;

            var rango = MiniJefeRules.RangoRelevo(Rango);
            c.SetLevel(MiniJefeRules.NivelValheim(rango));
            z.Set(ZDecidido, true);
            z.Set(ZRango, rango);
            // Keeps the higher of the stored level and the level near the new point.
            z.Set(ZNivel, Mathf.Max(NivelJugador, NivelJugadorCerca(pos)));
            z.Set(ZGen, Generacion + 1);

            // Vigilar does nothing if the new character already has the component.
            Vigilar(c);
            Manada(go, rango);
            Avisar("mj_relevo", 3, c, rango);
        }
    }

    /// <summary>
    /// Every 5 s writes the local player's floored NivelPropio into their own ZDO when owned and
    /// changed; the -1 default makes the first check write.
    /// </summary>
    public class NivelPoderPublicador : MonoBehaviour
    {
        private float _siguiente;

        private void Update()
        {
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + 5f;

            var p = Player.m_localPlayer;
            var view = p != null ? p.GetComponent<ZNetView>() : null;
            var zdo = view != null && view.IsOwner() ? view.GetZDO() : null;
            if (zdo == null) return;
            var n = Mathf.Floor(MiniJefe.NivelPropio(p));
            if (!Mathf.Approximately(zdo.GetFloat(MiniJefe.ZNivelJugador, -1f), n))
                zdo.Set(MiniJefe.ZNivelJugador, n);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    internal static class MiniJefeAwake
    {
        /// <summary>
        /// Every Character gets the component; Start decides whether it stays.
        /// </summary>
        private static void Postfix(Character __instance) => MiniJefe.Vigilar(__instance);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class MiniJefeDano
    {
        /// <summary>
        /// When the attacker is a mini-boss, scales the hit by ExtraDano; against a player the
        /// result is cut to 35% of their max health but never below the unmodified damage. Example:
        /// 20 raised to 50 on a 100-health player is capped at 35, a 0.7 scale.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return;
            var m = MiniJefe.De(hit.GetAttacker());
            if (m == null) return;

            var baseDano = hit.GetTotalDamage();
            hit.ApplyModifier(MiniJefeRules.ExtraDano(m.Rango, m.Nivel, m.NivelJugador));

            var jug = __instance as Player;
            if (jug != null && baseDano > 0f)
            {
                var multiplicado = hit.GetTotalDamage();
                var tope = MiniJefeRules.DanoConTope(baseDano, multiplicado, jug.GetMaxHealth());
                if (tope < multiplicado) hit.m_damage.Modify(tope / multiplicado);
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
    internal static class MiniJefeNombre
    {
        /// <summary>
        /// Swaps a mini-boss's hover name for its cached coloured version.
        /// </summary>
        private static void Postfix(Character __instance, ref string __result)
        {
            var m = MiniJefe.De(__instance);
            if (m != null) __result = m.NombreCacheado(__result);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class MiniJefeMuerte
    {
        /// <summary>
        /// Lets a mini-boss spawn its successor before the game's death handling runs.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            var m = MiniJefe.De(__instance);
            if (m != null) m.AlMorir();
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class MiniJefeBotin
    {
        /// <summary>
        /// Multiplies each drop stack by 1 + rank, so rank 2 triples counts.
        /// </summary>
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null) return;
            var m = MiniJefe.De(__instance.GetComponent<Character>());
            if (m == null) return;
            var extra = MiniJefeRules.BotinExtra(m.Rango);
            for (int i = 0; i < __result.Count; i++)
                __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, __result[i].Value * (1 + extra));
        }
    }
}
