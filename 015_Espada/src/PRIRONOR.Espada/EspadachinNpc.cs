/*
 * Gives NPC swordsmen ranged and close sword techniques run by a small decision loop. A Harmony
 * postfix on Character.Awake attaches the component to NPCs whose trade is Espadero or Armero. On
 * the owning client, every 0.4 s, it picks the first available action in a fixed priority: a guard
 * when low on health and close to the target, area techniques when enemies crowd around it, a
 * close-range bounce, then ranged cuts with line of sight. Parry and dodge events from CombateNpc
 * add reactions for the DiosAgua and DiosNorte specialties. Each technique has its own cooldown,
 * and any action sets a shared pause before the next one.
 */
using HarmonyLib;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Espada
{
    // Espadachín como enemigo: guardia con poca vida, técnicas contra grupos,
    // de cerca y a media distancia según su especialidad.
    public class EspadachinNpc : MonoBehaviour
    {
        private Humanoid _h;
        private MonsterAI _ai;
        private ZNetView _view;
        private CombateNpc _combate;
        private float _siguienteMirada;
        /// <summary>
        /// Shared pause after any action, before the next decision may act.
        /// </summary>
        private float _libre;
        private float _guardiaLista;
        /// <summary>
        /// Ready times indexed by the technique's enum value. A value of 32 or more is never ready.
        /// </summary>
        private readonly float[] _lista = new float[32];

        private const float Mirar = 0.4f;
        private const float Poder = 1f;
        private const float PocaVida = 0.5f;
        private const float DuracionGuardia = 6f;
        private const float EsperaGuardia = 22f;
        private const float EsperaEntreTecnicas = 2.5f;
        private const float RespiroDiosEspada = 0.6f;
        private const float PocaVidaMuralla = 0.7f;
        private const float EsperaGuardiaMuralla = 0.7f;
        private const float AlcanceRemolino = 5f;

        private void Awake()
        {
            _h = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            // The random start of 1 to 3 s keeps freshly spawned swordsmen from acting on their
            // first check.
            _libre = Time.time + UnityEngine.Random.Range(1f, 3f);
        }

        private void Start()
        {
            _combate = GetComponent<CombateNpc>();
            if (_combate == null)
            {
                return;
            }
            _combate.Paro += AlParar;
            _combate.Esquivo += AlEsquivar;
        }

        /// <summary>
        /// Unsubscribes so the combat component does not keep calling handlers on a destroyed
        /// object.
        /// </summary>
        private void OnDestroy()
        {
            if (_combate == null)
            {
                return;
            }
            _combate.Paro -= AlParar;
            _combate.Esquivo -= AlEsquivar;
        }

        private EspecialidadCombate Especialidad
            => _combate != null ? _combate.Especialidad : EspecialidadCombate.Ninguna;

        private void AlParar(Character atacante)
        {
            // Only the DiosAgua specialty answers a parry. If DanzaCorriente cannot be used, it
            // throws a TajoAire at the attacker instead.
            if (Especialidad != EspecialidadCombate.DiosAgua || atacante == null ||
                atacante.IsDead() || !Puede())
            {
                return;
            }
            if (!Usar(Tecnica.DanzaCorriente))
            {
                Volar(Tecnica.TajoAire, atacante);
            }
        }

        private void AlEsquivar(Character atacante)
        {
            // Only the DiosNorte specialty answers a dodge, and only when the attacker is within 5
            // m.
            if (Especialidad != EspecialidadCombate.DiosNorte || atacante == null ||
                atacante.IsDead() || !Puede())
            {
                return;
            }
            if (Vector3.Distance(transform.position, atacante.transform.position) <= AlcanceRemolino)
            {
                Usar(Tecnica.RemolinoNorte);
            }
        }

        private void Update()
        {
            if (Time.time < _siguienteMirada)
            {
                return;
            }
            _siguienteMirada = Time.time + Mirar;
            if (Time.time < _libre || !Puede())
            {
                return;
            }
            Character objetivo = _ai.GetTargetCreature();
            if (objetivo == null || objetivo.IsDead())
            {
                return;
            }
            float dist = Vector3.Distance(transform.position, objetivo.transform.position);
            bool muralla = Especialidad == EspecialidadCombate.Muralla;
            // A Muralla guards below 70% health and waits 22 × 0.7 = 15.4 s before guarding again,
            // while the others guard below 50% and wait 22 s. Both require the target to be closer
            // than 6 m.
            if (_h.GetHealthPercentage() < (muralla ? PocaVidaMuralla : PocaVida) &&
                dist < 6f && Time.time >= _guardiaLista && TecnicasHumanoides.Guardia(_h, 6f))
            {
                _guardiaLista = Time.time + EsperaGuardia * (muralla ? EsperaGuardiaMuralla : 1f);
                Hecho();
                return;
            }
            // Enemies within 4.5 m choose the area technique: three or more try TormentaAcero, and
            // two or more try RemolinoNorte.
            int cerca = EnemigosCerca(4.5f);
            if (cerca >= 3 && Usar(Tecnica.TormentaAcero))
            {
                return;
            }
            if (cerca >= 2 && Usar(Tecnica.RemolinoNorte))
            {
                return;
            }
            // Below 3.5 m it uses RebotesAgua half the time when an enemy is close, and
            // ReboteNorte otherwise.
            if (dist < 3.5f && Usar(cerca >= 1 && UnityEngine.Random.value < 0.5f
                ? Tecnica.RebotesAgua : Tecnica.ReboteNorte))
            {
                return;
            }
            if (dist >= 5f && dist <= 14f && LineaVision.Libre(_h, objetivo))
            {
                // Beyond 9 m it prefers TajoAire. Between 5 and 9 m it picks JuicioTrueno when a
                // random value is below Mirar (0.4), and Segador otherwise. TajoAire is the
                // fallback if the preferred cut fails.
                Tecnica preferida = dist > 9f ? Tecnica.TajoAire
                    : (UnityEngine.Random.value < Mirar ? Tecnica.JuicioTrueno : Tecnica.Segador);
                if (Volar(preferida, objetivo))
                {
                    return;
                }
                Volar(Tecnica.TajoAire, objetivo);
            }
        }

        /// <summary>
        /// Techniques run only on the network owner and only for a live NPC that is not attacking,
        /// staggering or swimming. Its profile must have rank 6 or more and a role that is not a
        /// mage.
        /// </summary>
        private bool Puede()
        {
            if (_h == null || _ai == null || _view == null || !_view.IsValid() ||
                !_view.IsOwner() || _h.IsDead())
            {
                return false;
            }
            if (_h.InAttack() || _h.IsStaggering() || _h.IsSwimming())
            {
                return false;
            }
            if (_combate == null || _combate.Perfil.Rango < 6)
            {
                return false;
            }
            return !MochilaRules.EsMago((MochilaRules.RolAventurero)_combate.Perfil.Rol);
        }

        private bool Usar(Tecnica t)
        {
            if (!Lista(t) || !TecnicasHumanoides.Anillo(_h, t, Poder))
            {
                return false;
            }
            Gastar(t);
            return true;
        }

        private bool Volar(Tecnica t, Character objetivo)
        {
            if (!Lista(t))
            {
                return false;
            }
            // The cut starts 0.8 units in front of the center point, and the body is turned toward
            // the target before the direction is aimed at the target's center.
            Vector3 desde = _h.GetCenterPoint() + transform.forward * 0.8f;
            _h.SetLookDir((objetivo.transform.position - transform.position).normalized, 0f);
            if (!TecnicasHumanoides.TajoDir(_h, (objetivo.GetCenterPoint() - desde).normalized, Poder,
                (int)t))
            {
                return false;
            }
            Gastar(t);
            return true;
        }

        private bool Lista(Tecnica t)
        {
            return (int)t < _lista.Length && Time.time >= _lista[(int)t];
        }

        private void Gastar(Tecnica t)
        {
            DefTecnica def = Tecnicas.Def(t);
            // A technique with no definition gets a 10 s cooldown.
            _lista[(int)t] = Time.time + (def != null ? def.Enfriamiento : 10f);
            Hecho();
        }

        private void Hecho()
        {
            // The DiosEspada specialty waits 2.5 × 0.6 = 1.5 s between techniques, and the others
            // wait 2.5 s.
            _libre = Time.time + EsperaEntreTecnicas
                * (Especialidad == EspecialidadCombate.DiosEspada ? RespiroDiosEspada : 1f);
        }

        /// <summary>
        /// Counts live hostile characters within the radius, comparing squared distances so no
        /// square root is taken.
        /// </summary>
        private int EnemigosCerca(float radio)
        {
            int n = 0;
            float r2 = radio * radio;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != _h && !c.IsDead() && BaseAI.IsEnemy(_h, c) &&
                    (c.transform.position - transform.position).sqrMagnitude <= r2)
                {
                    n++;
                }
            }
            return n;
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    public static class EspadachinNpcPatch
    {
        private static void Postfix(Character __instance)
        {
            MochilaNpc npc = __instance.GetComponent<MochilaNpc>();
            // The component is added only once per character, and only to NPCs with one of the two
            // sword trades.
            if (npc == null || (npc.Oficio != Oficio.Espadero &&
                npc.Oficio != Oficio.Armero) || __instance.GetComponent<EspadachinNpc>() != null)
            {
                return;
            }
            __instance.gameObject.AddComponent<EspadachinNpc>();
        }
    }
}
