/*
 * A Harmony postfix on Humanoid.StartAttack spends Norte stance charges. When the local, armed
 * player starts an attack at least 0.5 s after the last technique use, it takes one charge from
 * SE_PosturaNorte and sets the 0.8 s BloqueoHasta deadline. It then launches the whirlwind 0.15 s
 * later through a coroutine. Secuencia runs queued actions once their delay passes and then
 * destroys its own GameObject.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Cargas del remolino (Norte): cada ataque manual con cargas consume una,
    /// bloquea 0,8 s y lanza el remolino.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    public static class RemolinoCargas
    {
        public static float BloqueoHasta;

        /// <summary>
        /// The Norte rank is mapped to 0..1 over ranks 2 to 6, then rounded half up. Rank 4 gives
        /// 0.5, so 6.5 + 0.5 floors to 7. Rank 2 or lower gives 3, and rank 6 or higher gives 10.
        /// </summary>
        public static int Cargas(Player p) => Mathf.FloorToInt(Mathf.Lerp(3f, 10f, Mathf.Clamp01((Estilos.Rank(p, Estilo.Norte) - 2) / 4f)) + 0.5f);
        /// <summary>
        /// This uses the same scale over 10..20, so rank 4 gives 15.
        /// </summary>
        public static int Segundos(Player p) => Mathf.FloorToInt(Mathf.Lerp(10f, 20f, Mathf.Clamp01((Estilos.Rank(p, Estilo.Norte) - 2) / 4f)) + 0.5f);

        static void Postfix(Humanoid __instance, bool __result)
        {
            Player p = __instance as Player;
            if (!__result || p == null || p != Player.m_localPlayer || !Maestria.Armed(p)) return;

            // Solo el disparo manual consume la carga.
            if (Time.time - Tecnicas.UltimoUso < 0.5f) return;

            SE_PosturaNorte se = p.GetSEMan()?.GetStatusEffect(SE_PosturaNorte.Hash) as SE_PosturaNorte;
            if (se == null || se.Cargas <= 0) return;

            se.Cargas--;
            BloqueoHasta = Time.time + 0.8f;
            p.StartCoroutine(Soltar(p));
        }

        static IEnumerator Soltar(Player p)
        {
            yield return new WaitForSeconds(0.15f);
            // The player may have died or changed during the delay, so it is checked again.
            if (p == null || p.IsDead() || p != Player.m_localPlayer) yield break;
            Tecnicas.Def(Tecnica.RemolinoNorte).Ejecutar(p, Manto.Active, 0.6f, eco: true);
        }
    }

    public class Secuencia : MonoBehaviour
    {
        float _t;
        readonly List<float> _cuando = new List<float>();
        readonly List<System.Action> _que = new List<System.Action>();

        public static Secuencia Nueva()
        {
            GameObject go = new GameObject("MT_Secuencia");
            return go.AddComponent<Secuencia>();
        }

        public Secuencia En(float segundos, System.Action accion) { _cuando.Add(segundos); _que.Add(accion); return this; }

        void Update()
        {
            _t += Time.deltaTime;
            // Looping backwards keeps RemoveAt from skipping entries. Each action is removed
            // before it runs, so one that throws is not retried.
            for (int i = _cuando.Count - 1; i >= 0; i--)
            {
                if (_t < _cuando[i]) continue;
                var a = _que[i];
                _cuando.RemoveAt(i); _que.RemoveAt(i);
                try { a(); } catch (System.Exception e) { Debug.LogWarning("[PRIRONOR Espada] Visual de técnica: " + e.Message); }
            }
            // If nothing was queued with En, the object is destroyed on its first Update.
            if (_cuando.Count == 0) Destroy(gameObject);
        }
    }
}
