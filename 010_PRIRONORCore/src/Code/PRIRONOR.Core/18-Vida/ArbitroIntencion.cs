/*
 * Routes every MonsterAI.UpdateAI call through a per-NPC arbiter component, looked up by the AI's
 * instance id in a static dictionary. Each tick the Harmony prefix picks one intention in a fixed
 * order: forced return to the anchor, combat, alert, guard work, then idle. When the arbiter moves
 * the NPC itself, the prefix returns false and the original update is skipped. The postfix then
 * handles swimming after the leader and keeps furniture use while idle. Arbiters register when
 * woken or enabled and unregister when disabled or destroyed; AIs without one get only a
 * guild-shield target check.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// Coordina la intención por encima de la autonomía existente. Los módulos competitivos
    /// siguen encargándose de atacar, mantenerse cerca, asistir o repartir utilidad; este
    /// árbitro fija un piso de prioridad alto sólo cuando hay un estado ganador y reutiliza la
    /// ruta de movimiento existente para recuperar el ancla.
    /// </summary>
    public sealed class ArbitroIntencionNpc : MonoBehaviour
    {
        // Registro por id de instancia del MonsterAI, para que el parche encuentre su árbitro.
        internal static readonly Dictionary<int, ArbitroIntencionNpc> ArbitrosPorAiId
            = new Dictionary<int, ArbitroIntencionNpc>(64);

        private MonsterAI _ai;
        private int _aiId;
        private Character _personaje;
        private CompaneroNpc _companero;
        private MuebleNpc _mueble;
        private OcioNpc _ocio;
        private bool _regresando;

        public PrioridadIntencion IntencionActual { get; private set; } = PrioridadIntencion.Ocio;

        public static ArbitroIntencionNpc Obtener(MonsterAI ai)
        {
            if (ai == null) return null;
            ArbitrosPorAiId.TryGetValue(ai.GetInstanceID(), out ArbitroIntencionNpc a);
            return a;
        }

        private void Awake()
        {
            _ai = GetComponent<MonsterAI>();
            _personaje = GetComponent<Character>();
            _companero = GetComponent<CompaneroNpc>();
            _mueble = GetComponent<MuebleNpc>();
            _ocio = GetComponent<OcioNpc>();
            // Registering by the cached id lets OnDisable and OnDestroy remove the entry without
            // touching _ai again; the indexer overwrites, so registering twice does no harm.
            if (_ai != null) { _aiId = _ai.GetInstanceID(); ArbitrosPorAiId[_aiId] = this; }
        }

        private void OnEnable()
        {
            if (_ai != null) { _aiId = _ai.GetInstanceID(); ArbitrosPorAiId[_aiId] = this; }
        }
        /// <summary>
        /// _aiId stays 0 only when no MonsterAI was found, so there is no entry to remove.
        /// </summary>
        private void OnDisable() { if (_aiId != 0) ArbitrosPorAiId.Remove(_aiId); }
        private void OnDestroy() { if (_aiId != 0) ArbitrosPorAiId.Remove(_aiId); }

        internal bool EjecutarPrefix(MonsterAI ai, float dt)
        {
            if (_companero != null && _companero.Anclado)
            {
                // A RadioAncla of zero or less falls back to the leash length Correa.
                float radio = _companero.RadioAncla > 0f ? _companero.RadioAncla : _companero.Correa;
                float distancia = Vector3.Distance(transform.position, _companero.Ancla);
                // The result is stored and passed back in on the next tick, so the rule sees
                // whether the NPC was already returning.
                _regresando = PersecucionNpcRules.Regresando(_regresando, distancia, radio);
                if (_regresando)
                {
                    IntencionActual = PrioridadIntencion.RetornoForzado;
                    Campos.ObjetivoIA(ai) = null;
                    Campos.MoverAI(ai, dt, _companero.Ancla, 1.5f, true);
                    // Clearing the target and returning false skips the original UpdateAI, so only
                    // MoverAI drives the NPC toward the anchor this tick.
                    return false;
                }
            }
            else if (_companero != null && _companero.Siguiendo)
            {
                // Si el líder se fue muy lejos, lo sigue en vez de plantarse.
                var lider = _companero.Lider;
                // Beyond 48 units from a living leader, the original update still runs, but with
                // no target and a follow target, so the NPC moves after the leader instead of
                // fighting.
                if (lider != null && !lider.IsDead() && Vector3.Distance(transform.position, lider.transform.position) > 48f)
                {
                    IntencionActual = PrioridadIntencion.RetornoForzado;
                    Campos.ObjetivoIA(ai) = null;
                    if (ai.GetFollowTarget() == null && _companero.PuntoSeguimiento != null) ai.SetFollowTarget(_companero.PuntoSeguimiento);
                    return true;
                }
            }

            if (_companero != null) _companero.InterrumpirSiHayPeligro();
            var objetivo = ai.GetTargetCreature();
            if (objetivo != null && !objetivo.IsDead())
            {
                if (_companero != null && _companero.Anclado)
                {
                    float radioCombate = _companero.RadioAncla > 0f ? _companero.RadioAncla : _companero.Correa;
                    // The target's distance to the anchor is tested, not the NPC's. With a radius
                    // of 10, a target 15 units from the anchor is dropped even if the NPC is close
                    // to it.
                    if (!PersecucionNpcRules.ObjetivoDentro(Vector3.Distance(objetivo.transform.position, _companero.Ancla), radioCombate))
                    {
                        Campos.ObjetivoIA(ai) = null;
                        objetivo = null;
                    }
                }
                else if (_companero != null && _companero.Siguiendo && !_companero.PuedePerseguir(objetivo))
                {
                    Campos.ObjetivoIA(ai) = null;
                    objetivo = null;
                }
                if (objetivo != null && !objetivo.IsDead())
                {
                    IntencionActual = PrioridadIntencion.Combate;
                    // Dropping the follow target lets the original update pursue the creature
                    // instead of trailing the leader.
                    if (ai.GetFollowTarget() != null) ai.SetFollowTarget(null);
                    return true;
                }
            }

            // An alert or following NPC keeps the original behaviour; only the label changes.
            if (ai.IsAlerted()) { IntencionActual = PrioridadIntencion.Alerta; return true; }
            if (_companero != null && _companero.Siguiendo) { IntencionActual = PrioridadIntencion.TrabajoGuardia; return true; }
            // An idle anchored NPC more than 4 units from its anchor walks back; this uses a
            // different speed value and flag than the forced return above.
            if (_companero != null && _companero.Anclado && Vector3.Distance(transform.position, _companero.Ancla) > 4f)
            {
                IntencionActual = PrioridadIntencion.RetornoForzado;
                Campos.MoverAI(ai, dt, _companero.Ancla, 2.5f, false);
                return false;
            }

            IntencionActual = PrioridadIntencion.Ocio;
            return true;
        }

        internal void EjecutarPostfix(MonsterAI ai, float dt)
        {
            // Harmony runs postfixes even when the prefix skipped the original, so this runs on
            // every tick.
            if (_companero != null) { _companero.NadarTrasLider(); if (_personaje != null) NadoNpc.Orientar(_personaje); }
            // En ocio mantiene el uso del mueble.
            if (IntencionActual == PrioridadIntencion.Ocio && _mueble != null) _mueble.Mantener();
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    internal static class ArbitroMonsterAIPatch
    {
        private static bool Prefix(MonsterAI __instance, float dt)
        {
            // Without an arbiter, a target inside the guild shield is dropped only when the
            // attacker stands outside it; the original update always runs.
            if (!ArbitroIntencionNpc.ArbitrosPorAiId.TryGetValue(__instance.GetInstanceID(), out ArbitroIntencionNpc arbitro) || arbitro == null)
            {
                var objetivo = __instance.GetTargetCreature();
                if (objetivo != null
                    && Planos.EscudoGremio.Protege(objetivo.transform.position)
                    && !Planos.EscudoGremio.Protege(__instance.transform.position))
                    Campos.ObjetivoIA(__instance) = null;
                return true;
            }
            return arbitro.EjecutarPrefix(__instance, dt);
        }

        private static void Postfix(MonsterAI __instance, float dt)
        {
            if (!ArbitroIntencionNpc.ArbitrosPorAiId.TryGetValue(__instance.GetInstanceID(), out ArbitroIntencionNpc arbitro) || arbitro == null) return;
            arbitro.EjecutarPostfix(__instance, dt);
        }
    }
}
