using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Core.Planos;

namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// Elección de objetivos de los NPC: qué criaturas se ignoran (muñecos,
    /// animales en doma, presas pacíficas que el NPC no caza, enemigos lejanos),
    /// cuál es el enemigo más cercano y si hay peligro cerca. La capa de control
    /// puede inyectar quién caza mediante el delegado PuedeCazar.
    /// </summary>
    public static class Presas
    {
        /// <summary>Alcance con el que un compañero busca amenazas cuando no tiene objetivo válido.</summary>
        public const float Alcance = 25f;

        /// <summary>Decide si un NPC caza presas pacíficas.</summary>
        public static System.Func<Character, bool> PuedeCazar = (Character c) => false;

        /// <summary>Bicho quieto y no hostil (venado, jabalí en reposo): el único animal que se come sin abrir manada.</summary>
        public static bool Pacifico(Character c)
        {
            if (c == null || c.IsBoss() || c is Player) return false;
            BaseAI baseAi = c.GetBaseAI();
            if (baseAi == null) return false;
            if (baseAi is AnimalAI) return true;
            MonsterAI mAi = baseAi as MonsterAI;
            return mAi != null && mAi.m_passiveAggresive && mAi.GetTargetCreature() == null && !mAi.IsAlerted();
        }

        /// <summary>Muñeco de paja de entrenamiento.</summary>
        public static bool EsMuneco(Character c) => c != null && c.m_faction == Character.Faction.TrainingDummy;

        /// <summary>Animal con IA de animal que no es un jugador.</summary>
        public static bool Inofensivo(Character c)
        {
            return c != null && !(c is Player) && c.GetBaseAI() is AnimalAI;
        }

        /// <summary>Domesticación en curso: tame-time-left del ZDO por debajo de m_tamingTime, o el animal ya alimentado.
        /// Un animal ya domado no cuenta.</summary>
        public static bool EnDoma(Character c)
        {
            Tameable tam = c != null ? c.GetComponent<Tameable>() : null;
            if (tam == null || c.IsTamed()) return false;
            ZNetView nvView = c.GetComponent<ZNetView>();
            ZDO zdo = nvView != null && nvView.IsValid() ? nvView.GetZDO() : null;
            return zdo != null && zdo.GetFloat(ZDOVars.s_tameTimeLeft, tam.m_tamingTime) < tam.m_tamingTime || !tam.IsHungry();
        }

        /// <summary>Muñecos de paja y animales en doma SIEMPRE se saltan; si DomaNpc.Respeta, también los salvajes.</summary>
        public static bool Intocable(Character yo, Character c)
        {
            return EsMuneco(c) || EnDoma(c) || (DomaNpc.Respeta(yo) && DomaNpc.Salvaje(c));
        }

        public static bool Ignorar(Character yo, Character c)
        {
            return Intocable(yo, c) || (Pacifico(c) && !PuedeCazar(yo)) || Lejano(yo, c);
        }

        /// <summary>El NPC no ataca muy lejos: a más de 25 m de él y de su líder ni lo mira, salvo que le haya agredido o ataque a los suyos.</summary>
        public static bool Lejano(Character yo, Character c)
        {
            if (yo == null || c == null || c is Player) return false;
            CompaneroNpc mi = yo.GetComponent<CompaneroNpc>();
            if (mi != null && mi.EsAgresorReciente(c)) return false;
            Player lider = mi != null ? mi.Lider : null;
            Vector3 pc = c.transform.position;
            if ((pc - yo.transform.position).sqrMagnitude <= 625f) return false;
            if (lider != null && (pc - lider.transform.position).sqrMagnitude <= 625f) return false;
            MonsterAI mAi = c.GetBaseAI() as MonsterAI;
            Character objetivo = mAi != null ? mAi.GetTargetCreature() : null;
            if (objetivo != null && (objetivo == yo || objetivo == lider || objetivo.GetComponent<CompaneroNpc>() != null)) return false;
            return true;
        }

        /// <summary>Enemigo más cercano en radio, medido desde el NPC o desde
        /// su líder. Quien ataca a un aliado cercano tiene prioridad aunque
        /// esté fuera del radio. GetAllCharacters() se recorre una sola vez.</summary>
        public static Character EnemigoCercano(Character yo, float radio)
        {
            return EnemigoCercano(yo, radio, false);
        }

        internal static Character EnemigoCercano(Character yo, float radio, bool limitarCorrea)
        {
            if (yo == null || yo.IsDead()) return null;
            CompaneroNpc mi = yo.GetComponent<CompaneroNpc>();
            Player lider = mi != null && mi.Siguiendo ? mi.Lider : null;
            Vector3 pyo = yo.transform.position;
            Vector3 pLider = lider != null ? lider.transform.position : pyo;
            float r2 = radio * radio;
            Character mejor = null;
            float mejorD2 = float.MaxValue;
            List<Character> todos = Character.GetAllCharacters();
            for (int i = 0; i < todos.Count; i++)
            {
                Character c = todos[i];
                if (c == null || c == yo || c == lider || c.IsDead() || c.m_aiSkipTarget) continue;
                if (!BaseAI.IsEnemy(yo, c) || Ignorar(yo, c)) continue;
                if (limitarCorrea && mi != null && !mi.PuedePerseguir(c)) continue;
                BaseAI cAi = c.GetBaseAI();
                if (cAi != null && cAi.IsSleeping()) continue;
                Vector3 pc = c.transform.position;
                float dYo = (pc - pyo).sqrMagnitude;
                float dLider = (pc - pLider).sqrMagnitude;
                bool atacaAlLider = false;
                MonsterAI cmAi = cAi as MonsterAI;
                Character tgt = cmAi != null ? cmAi.GetTargetCreature() : null;
                if (tgt != null && !tgt.IsDead() && !BaseAI.IsEnemy(yo, tgt) && (pyo - tgt.transform.position).sqrMagnitude <= (radio + 10f) * (radio + 10f))
                    atacaAlLider = true;
                if (!atacaAlLider && dYo > r2 && dLider > r2) continue;        // ni de cerca ni atacando a un aliado
                float d = Mathf.Min(dYo, dLider);                       // la distancia menor al NPC o al líder
                float punt = atacaAlLider ? d * 0.09f : d;              // quien ataca a un aliado gana prioridad
                if (punt < mejorD2) { mejorD2 = punt; mejor = c; }
            }
            return mejor;
        }

        /// <summary>Resultado cacheado de EnPeligro por instancia.</summary>
        private struct PeligroCacheEntrada
        {
            public float ProximoCheck;
            public bool EnPeligro;
            public float Radio;
        }
        private static readonly Dictionary<int, PeligroCacheEntrada> CachePeligro = new Dictionary<int, PeligroCacheEntrada>(64);

        /// <summary>¿Hay peligro serio cerca? Cierto si el NPC ataca, tiene
        /// objetivo o hay un enemigo no ignorado dentro del radio, medido desde
        /// el NPC o desde su líder. Con el líder ausente la referencia cae al
        /// propio NPC. El resultado se cachea por instancia unos 0.25 s.</summary>
        public static bool EnPeligro(Character c, float radio = 18f)
        {
            if (c == null || c.IsDead()) return false;
            if (c.InAttack()) return true;
            MonsterAI mAi = c.GetBaseAI() as MonsterAI;
            if (mAi != null && mAi.GetTargetCreature() != null) return true;
            int id = c.GetInstanceID();
            float ahora = Time.time;
            PeligroCacheEntrada e;
            if (CachePeligro.TryGetValue(id, out e) && ahora < e.ProximoCheck && Mathf.Approximately(radio, e.Radio)) return e.EnPeligro;
            CompaneroNpc mi = c.GetComponent<CompaneroNpc>();
            Player lider = mi != null && mi.Siguiendo ? mi.Lider : null;
            Vector3 pos = c.transform.position;
            Vector3 pLider = lider != null ? lider.transform.position : pos;
            float r2 = radio * radio;
            bool resultado = false;
            List<Character> todos = Character.GetAllCharacters();
            for (int i = 0; i < todos.Count; i++)
            {
                Character o = todos[i];
                if (o == null || o == c || o == lider || o.IsDead() || !BaseAI.IsEnemy(c, o) || Ignorar(c, o)) continue;
                Vector3 pe = o.transform.position;
                if ((pe - pos).sqrMagnitude <= r2 || (pe - pLider).sqrMagnitude <= r2) { resultado = true; break; }
            }
            // Desfase de 0..100 ms por instancia para repartir las comprobaciones.
            float desplazamiento = ((id & 15) / 15f) * 0.10f;
            e.ProximoCheck = ahora + 0.25f + desplazamiento;
            e.EnPeligro = resultado;
            e.Radio = radio;
            CachePeligro[id] = e;
            return resultado;
        }
    }

    /// <summary>Si quien busca objetivo es un compañero y el hallado se
    /// ignora, prefiere a su agresor reciente o al enemigo más cercano. Las
    /// demás criaturas no domadas prefieren a los compañeros y a los de la
    /// facción de jugadores que perciben, y no atacan dentro del escudo desde
    /// fuera.</summary>
    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
    public static class PresasPatch
    {
        static void Postfix(BaseAI __instance, ref Character __result)
        {
            if (__instance == null) return;
            Character c = __instance.GetComponent<Character>();
            if (c == null || c.IsDead()) return;
            CompaneroNpc mi = __instance.GetComponent<CompaneroNpc>();
            if (mi != null)
            {
                if (__result == null || Presas.Ignorar(c, __result))
                {
                    if (mi.EsAgresorReciente(mi.UltimoAgresor)) __result = mi.UltimoAgresor;
                    else
                    {
                        Character amenaza = Presas.EnemigoCercano(c, Presas.Alcance);
                        if (amenaza != null) __result = amenaza;
                    }
                }
                return;
            }
            if (c.IsPlayer() || c.IsTamed()) return;                    // los domados se quedan de compañía
            if (__result != null && !EscudoGremio.Protege(c.transform.position) && EscudoGremio.Protege(__result.transform.position)) __result = null;
            float d0 = __result is Player ? Vector3.Distance(__result.transform.position, c.transform.position) : float.MaxValue;
            Character mejor = null;
            float mejorD2 = d0;
            List<Character> todos = Character.GetAllCharacters();
            for (int i = 0; i < todos.Count; i++)
            {
                Character o = todos[i];
                if (o == null || o == c || o.IsDead() || o.m_aiSkipTarget || !BaseAI.IsEnemy(c, o) || o is Player) continue;
                if (o.GetComponent<CompaneroNpc>() == null && o.m_faction != Character.Faction.Players) continue;   // solo compañeros y facción de jugadores
                if (!EscudoGremio.Protege(c.transform.position) && EscudoGremio.Protege(o.transform.position)) continue;
                if (!__instance.CanSenseTarget(o)) continue;
                float dd = Vector3.Distance(o.transform.position, c.transform.position);
                if (dd < mejorD2 || (dd < 5f && mejorD2 > 5f)) { mejorD2 = dd; mejor = o; } // en melee el primero gana
            }
            if (mejor != null) __result = mejor;
        }
    }

    /// <summary>Si el objetivo de la IA de un compañero es intocable, se
    /// suelta antes de que el juego actualice el objetivo.</summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    public static class SoltarMunecoPatch
    {
        static void Prefix(MonsterAI __instance)
        {
            Character tgt = Campos.ObjetivoIA(__instance);
            if (tgt != null && __instance.GetComponent<CompaneroNpc>() != null && Presas.Intocable(__instance.GetComponent<Character>(), tgt)) Campos.ObjetivoIA(__instance) = null;
        }
    }
}
