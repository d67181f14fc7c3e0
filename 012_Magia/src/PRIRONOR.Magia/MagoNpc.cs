using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Touki;
using PRIRONOR.Magia;
using UnityEngine;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

namespace PRIRONOR.Magia
{
    /// <summary>Compañero mago: apoya al grupo, con poca vida se cura, se protege cuando le
    /// amenazan y, si no, recita y lanza hechizos de ataque al enemigo. El recitado y el
    /// lanzamiento son los de <see cref="SpellBook"/>.</summary>
    public class MagoNpc : MonoBehaviour
    {
        private const string ZdoMago = "mt_mago_npc";
        private const float Recitado = 1f;          // s quieto recitando
        private const float Espera = 6f;            // s de respiro tras un lance, sólo de cadencia
        private const float PocaVida = 0.45f;       // por debajo de esto se cura en vez de atacar
        public Oficio Oficio;

        private Humanoid _h;
        private MonsterAI _ai;
        private ZNetView _view;
        private float _siguiente;    // cuándo vuelve a pensar (pausas entre lances)
        private float _siguienteMirada; // cuándo vuelve a evaluar los hechizos
        private bool _ocupado;                    // recitando; no pensar en nada más
        private MochilaRules.RolAventurero _rol;  // qué tipo de aventurero es
        private bool _rolLeido;
        private const float RadioApoyo = 20f;    // hasta dónde mira a quién le hace falta apoyo
        // Pausa entre lances cuando se apoya: más corta que la Espera de atacar.
        private const float PausaApoyo = 2.5f;

        // Radios de amenaza en metros: el propio y el de un aliado.
        private const float RadioAmenazaPropia = 10f;
        private const float RadioAmenazaAliado = 8f;

        private void Awake()
        {
            _h = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            // A random first delay of 2–5 s keeps NPCs created together from casting on the same
            // frame.
            _siguiente = Time.time + Random.Range(2f, 5f);
        }

        private void Update()
        {
            // Sólo mira los hechizos cada medio segundo, no todos los fotogramas.
            if (Time.time < _siguienteMirada || _ocupado) return;
            // The throttle is stamped before the owner checks, so non-owners also re-check only
            // every 0.5 s.
            _siguienteMirada = Time.time + 0.5f;

            // Only the owner of the network object runs this brain, so one machine decides the
            // casts.
            if (_h == null || _ai == null || _view == null || !_view.IsValid() || !_view.IsOwner()) return;
            if (_h.IsDead() || !EsMago()) return;
            if (Time.time < _siguiente || _h.InAttack() || _h.IsStaggering() || _h.IsSwimming()) return;

            // De apoyo: primero atiende al grupo.
            if (_rol == MochilaRules.RolAventurero.Sanador && Apoyar()) return;

            if (_h.GetHealthPercentage() < PocaVida) { Lanzar("curar", _h); return; }

            if (Protegerse()) return;  // se protege antes de atacar

            var enemigo = _ai.GetTargetCreature();
            if (enemigo == null || enemigo.IsDead()) return;

            float d = Vector3.Distance(transform.position, enemigo.transform.position);
            if (d < 4.5f) { ArmaNpc.EmpunarMelee(_h); return; } // encima: con el cuerpo a cuerpo, no con el báculo
            if (d > 28f) return;  // fuera del alcance de los hechizos
            if (!LineaVision.Libre(_h, enemigo)) return; // nunca a través de una pared

            Lanzar(Elegir(), enemigo);
        }

        /// <summary>Elige el hechizo de ataque según el tier del mundo.</summary>
        private static string Elegir()
        {
            int tier = Companeros.TierMundo();
            float r = Random.value;
            // Below tier 4 the ice spell never comes out: 66% stone, 34% fire. From tier 4 it is
            // about a third each.
            if (tier >= 4 && r < 0.33f) return "lanza_hielo";
            if (r < 0.66f) return "bala_piedra";
            return "bola_fuego";
        }

        /// <summary>Recita, se queda quieto y lanza, como un jugador; si lo interrumpen o pierde
        /// al objetivo, cancela y vuelve a su arma.</summary>
        private void Lanzar(string id, Character objetivo)
        {
            // Set before anything else so Update returns at once until the recital ends. It is
            // cleared on every exit path: a refused recital, or the delayed callback.
            _ocupado = true;
            // Cadencia según la idea: el explorador apura más; el combatiente, algo más aún.
            float factorRol = _rol == MochilaRules.RolAventurero.Arquero ? 0.6f : 1f;
            if (Especialidad() == EspecialidadCombate.Archimago) factorRol *= 0.7f;
            // Example: Arquero with Archimago gives 6 × 0.6 × 0.7 = 2.52 s, then × 0.8–1.3 gives
            // about 2.0–3.3 s. Apoyar overwrites this afterwards with its own shorter pause.
            _siguiente = Time.time + Espera * factorRol * Random.Range(0.8f, 1.3f);
            // Empuña un bastón mientras recita.
            ArmaNpc.Empunar(_h, Skills.SkillType.ElementalMagic, Bastones);
            // Que mire al objetivo mientras recita.
            Mirar(objetivo);
            // If the recital is refused, the busy flag is dropped and the weapon restored. The
            // pause set above still applies.
            if (!SpellBook.RecitarNpc(id, _h, Recitado))
            {
                _ocupado = false;
                VolverArma();
                return;
            }

            // Se queda quieto lo que dura el recitado. Al acabar lanza y reanuda los movimientos.
            float vel = _h.m_speed, run = _h.m_runSpeed;
            _h.m_speed = 0f; _h.m_runSpeed = 0f;
            SpellRunner.After(Recitado, () =>
            {
                // The component can be destroyed during the delay. Then nothing is restored and
                // the flag stays set on a dead object.
                if (_h == null) return;
                _h.m_speed = vel; _h.m_runSpeed = run;
                _ocupado = false;
                // Interrumpido, muerto o sin objetivo: el hechizo no sale.
                if (_h.IsDead() || _h.IsStaggering() || _h.IsSwimming() || objetivo == null || objetivo.IsDead())
                {
                    // A dead caster is left alone. Only a living one cancels the spell and
                    // re-arms.
                    if (!_h.IsDead()) { SpellBook.CancelarNpc(_h); VolverArma(); }
                    return;
                }
                // Ya no ve al objetivo: no lanza al aire.
                if (objetivo != _h && !LineaVision.Libre(_h, objetivo))
                { SpellBook.CancelarNpc(_h); VolverArma(); return; }

                Mirar(objetivo);
                // La potencia crece con el tier del mundo.
                float escala = 0.7f + 0.1f * Companeros.TierMundo();
                // Spells aimed at itself are cast with no target.
                SpellBook.CastNpc(id, _h, objetivo == _h ? null : objetivo, escala);
                // Keeps the staff in hand briefly after the cast before swapping back.
                SpellRunner.After(0.8f, VolverArma);
            });
        }

        /// <summary>Tras lanzar vuelve a su arma: la de cuerpo a cuerpo si el objetivo está
        /// encima; si no, la del equipo de su oficio.</summary>
        private void VolverArma()
        {
            if (_h == null || _h.IsDead() || _view == null || !_view.IsValid()) return;
            var obj = _ai != null ? _ai.GetTargetCreature() : null;
            if (obj != null && Vector3.Distance(transform.position, obj.transform.position) <= 4.5f)
                { ArmaNpc.EmpunarMelee(_h); return; }
            var mochila = GetComponent<MochilaNpc>();
            // Uses the tier the gear was given at, so the weapon matches what it carries, not the
            // current world tier.
            int tier = mochila != null ? mochila.TierEquipo : Companeros.TierMundo(); // el equipo que se le dio
            ArmaNpc.Empunar(_h, Skills.SkillType.None, MochilaRules.Equipo(Oficio, tier, SemillaNpc.De(_view.GetZDO()), RolNpc.Elegido(_view.GetZDO())));
        }

        /// <summary>Gira hacia el objetivo, sólo en horizontal.</summary>
        private void Mirar(Character objetivo)
        {
            if (objetivo == null || objetivo == _h) return;
            var hacia = objetivo.transform.position - transform.position;
            hacia.y = 0f;
            // Under 0.1 m apart the direction is too short to rotate toward, so the rotation is
            // kept.
            if (hacia.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(hacia.normalized);
        }

        private bool EsMago()
        {
            if (Oficio == Oficio.Mago) return true;
            // The role is read from the ZDO once and cached. For a Mago by trade it is never read,
            // so _rol keeps its default value.
            if (!_rolLeido) { _rolLeido = true; _rol = RolNpc.De(_view.GetZDO()); }
            return MochilaRules.EsMago(_rol);
        }

        /// <summary>Apoyo al grupo: cuenta heridos y envenenados cerca, deja que ApoyoRules
        /// decida el hechizo y lo lanza a quien lo necesita; si lanza, hace una pausa corta.</summary>
        private bool Apoyar()
        {
            int tier = Nivel();
            Character herido = null, sucio = null, defendido = null, tanque = null, acosado = null;
            // Starting at 0.6 means herido is the lowest ally under 0.6. On a tie the first one
            // found is kept.
            float minimo = 0.6f;
            int faltan = 0, sucios = 0;
            var me = GetComponent<CompaneroNpc>();
            long lider = me != null ? me.LiderId : 0;
            // With no leader, EsAliado accepts only tamed creatures. The caster itself still
            // counts through c == _h.
            if (lider == 0 && _h.GetHealthPercentage() >= 0.6f) return false; // sin líder y sano: nada que apoyar

            // Bucle a mano, sin LINQ: corre a menudo.
            var todos = Character.GetAllCharacters();
            for (int i = 0; i < todos.Count; i++)
            {
                // Vivos, aliados y a menos de RadioApoyo.
                var c = todos[i];
                if (c == null || c.IsDead()) continue;
                if (c != _h && !EsAliado(c, lider)) continue;
                if ((c.transform.position - transform.position).sqrMagnitude > RadioApoyo * RadioApoyo) continue;
                if (c is Player jugador && jugador.GetPlayerID() == lider && LineaVision.Libre(_h, c))
                    defendido = c;
                if (EstadoMalo(c)) { sucios++; if (sucio == null) sucio = c; }
                // Once both a tank and a harassed ally are found, the line-of-sight tests for this
                // block stop.
                if (c != _h && (tanque == null || acosado == null) && LineaVision.Libre(_h, c))
                {
                    bool amenaza = CombateNpc.Amenazado(c, RadioAmenazaAliado);
                    if (amenaza && acosado == null) acosado = c;               // el primer aliado amenazado
                    if (tanque == null && EsTanqueEnCombate(c, amenaza)) tanque = c;
                }

                var p = c.GetHealthPercentage();
                if (p >= 0.6f) continue;
                if (c != _h && !LineaVision.Libre(_h, c)) continue; // herido al otro lado de una pared: no vale
                faltan++;
                if (p < minimo) { minimo = p; herido = c; }
            }

            // Si tiene enemigo delante también cuenta para decidir.
            var enemigo = _ai.GetTargetCreature();
            bool atacando = enemigo != null && !enemigo.IsDead();
            // A health below 0.35 for the worst wounded is passed as the critical case.
            string id = ApoyoRules.Decidir(tier, faltan, minimo < 0.35f, sucios, atacando, _listoEn, Time.time);
            if (id == null) return false;

            // The cooldown is stamped before casting, so it is spent even if the recital is
            // refused.
            _listoEn[id] = Time.time + ApoyoRules.EsperaDe(id);
            // Protection target priority: tank first, then the first harassed ally, then the
            // visible leader.
            Lanzar(id, Destino(id, herido, sucio, tanque ?? acosado ?? defendido));

            // Pausa propia tras apoyar, más corta para el ingeniero.
            float pausa = PausaApoyo * (Especialidad() == EspecialidadCombate.Santo ? 0.6f : 1f);
            // Replaces the longer pause Lanzar has just set.
            _siguiente = Time.time + pausa * Random.Range(0.8f, 1.2f);
            return true;
        }

        /// <summary>A quién va el hechizo: los de a uno, al herido, al sucio o al protegido
        /// según su tipo; los demás, a sí mismo.</summary>
        private Character Destino(string id, Character herido, Character sucio, Character protegido)
        {
            // Spells that are not single-target always go to the caster.
            if (!ApoyoRules.AUno(id)) return _h;
            var hechizo = ApoyoRules.Buscar(id);
            if (hechizo.Tipo == ApoyoRules.Tipo.CuraUno) return herido ?? _h;
            if (hechizo.Tipo == ApoyoRules.Tipo.Purificar) return sucio ?? _h;
            return protegido ?? _h;
        }

        /// <summary>Defensa propia: con enemigo y herido, o amenazado de cerca, lanza el mejor
        /// hechizo propio que tenga listo.</summary>
        private bool Protegerse()
        {
            // Having a target counts as combat only when its own health is under 70%.
            bool enCombate = _ai.GetTargetCreature() != null && _h.GetHealthPercentage() < 0.7f;
            bool amenazado = CombateNpc.Amenazado(_h, RadioAmenazaPropia);
            if (!enCombate && !amenazado) return false;

            string id = ApoyoRules.MejorPropia(Nivel(), _listoEn, Time.time);
            if (id == null) return false;

            // El combatiente lo tiene listo antes.
            float espera = ApoyoRules.EsperaDe(id) * (Especialidad() == EspecialidadCombate.Archimago ? 0.6f : 1f);
            _listoEn[id] = Time.time + espera;
            Lanzar(id, _h);
            return true;
        }

        /// <summary>Tanque aliado que está en combate o amenazado.</summary>
        private static bool EsTanqueEnCombate(Character c, bool amenazado)
        {
            var otro = CombateNpc.De(c);
            return otro != null && otro.Perfil.Rol == 1 && (amenazado || otro.EnCombate);
        }

        /// <summary>Nivel de magia de apoyo: por el tier del mundo si es mago de oficio, si no
        /// por su rango.</summary>
        private int Nivel()
        {
            if (Oficio == Oficio.Mago) return ApoyoRules.NivelMagia(Companeros.TierMundo());
            return ApoyoRules.NivelMagia(Rango());
        }

        private EspecialidadCombate Especialidad()
        {
            var ai = CombateNpc.De(_h);
            return ai != null ? ai.Especialidad : EspecialidadCombate.Ninguna;
        }

        /// <summary>Envenenado o ardiendo.</summary>
        private static bool EstadoMalo(Character c)
        {
            var se = c.GetSEMan();
            for (int i = 0; i < EstadosMalos.Length; i++)
                if (se.HaveStatusEffect(EstadosMalos[i])) return true;
            return false;
        }

        private static bool EsAliado(Character c, long lider)
        {
            if (c.IsTamed()) return true;
            if (lider == 0) return false; // sin líder no hay grupo
            var jugador = c as Player;
            if (jugador != null) return jugador.GetPlayerID() == lider;
            var comp = Companeros.De(c); // compañero del mismo líder
            return comp != null && comp.LiderId == lider;
        }

        /// <summary>El rango sale de la ficha; sin ficha, novicio.</summary>
        private int Rango()
        {
            var ficha = GetComponent<FichaNpc>();
            if (ficha == null || string.IsNullOrEmpty(ficha.Rango)) return 0;
            // An unknown rank gives -1 from IndexOf and is clamped to novice (0).
            return Mathf.Max(0, System.Array.IndexOf(FuerzaRules.RangosAventurero, ficha.Rango));
        }

        private readonly Dictionary<string, float> _listoEn = new Dictionary<string, float>();

        // Bastones que puede empuñar para recitar.
        private static readonly string[] Bastones = { "MT_BastonMaestro", "StaffFireball" };
        /// <summary>
        /// Hashes are computed once and shared by every instance.
        /// </summary>
        private static readonly int[] EstadosMalos = { "Poison".GetStableHashCode(), "Burning".GetStableHashCode() };
    }

    /// <summary>Añade el cerebro de mago a los NPC cuyo oficio es de mago.</summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    public static class MagoNpcPatch
    {
        private static void Postfix(Character __instance)
        {
            var mochila = __instance.GetComponent<MochilaNpc>();
            // Aventurero NPCs get the component too. EsMago then filters them by their role.
            if (mochila == null || (mochila.Oficio != Oficio.Aventurero && mochila.Oficio != Oficio.Mago)) return;
            // Avoids a second brain if Awake runs again on the same object.
            if (__instance.GetComponent<MagoNpc>() != null) return;
            var mago = __instance.gameObject.AddComponent<MagoNpc>();
            mago.Oficio = mochila.Oficio; // el mismo cerebro para ambos oficios
        }
    }
}
