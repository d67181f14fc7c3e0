using System;
using System.Collections;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // Temporizador de los conjuros sostenidos. Los Attack de las armas son corutinas
    // ligadas al estado del ataque, y el suelo de un conjuro largo tendría que
    // sobrevivir a este (dura casi su entero enfriamiento): se ejecuta aquí.
    public class SpellRunner : MonoBehaviour
    {
        /// <summary>
        /// Set by the most recent Awake. While it is null, Repeat and After silently drop the
        /// action.
        /// </summary>
        public static SpellRunner Instance;

        private void Awake() { Instance = this; }

        public static void Repeat(float interval, float duration, Action tick)
        {
            if (Instance != null) Instance.StartCoroutine(Instance.RepeatRoutine(interval, duration, WithCharge(tick)));
        }

        // Un único disparo tras un retardo.
        public static void After(float delay, Action action)
        {
            if (Instance != null) Instance.StartCoroutine(Instance.AfterRoutine(delay, WithCharge(action)));
        }

        // Cada paso corre en el ámbito de su lanzamiento: si vuelve al jugador, las criaturas
        // que salgan de él llevan su color; si entra en otro ámbito, este no se mancha.
        private static Action WithCharge(Action a)
        {
            // The context is captured when the step is scheduled, not when it runs.
            Fx.Contexto ctx = Fx.Capturar();
            return delegate
            {
                Fx.Contexto antes = Fx.Aplicar(ctx);
                try { a(); }
                finally { Fx.Aplicar(antes); }
            };
        }

        private IEnumerator RepeatRoutine(float interval, float duration, Action tick)
        {
            float end = Time.time + duration;
            // The first tick runs at once, then one each interval until duration passes. For
            // example, interval 0.5 and duration 2 tick near 0, 0.5, 1 and 1.5.
            while (Time.time < end)
            {
                try { tick(); }
                catch (Exception e) { MTMagiaPlugin.Log.LogError(e); yield break; }
                yield return new WaitForSeconds(interval);
            }
        }

        private IEnumerator AfterRoutine(float delay, Action action)
        {
            yield return new WaitForSeconds(delay);
            try { action(); } catch (Exception e) { MTMagiaPlugin.Log.LogError(e); }
        }
    }
}
