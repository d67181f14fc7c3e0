/*
 * Spawns arrival effects for companions. Acudir and Aparecer both go through Efecto, which puts
 * smoke and a flash at the origin when that origin is real, and smoke, the game's landing effect
 * and a ring of flames at the destination. Every object created here is destroyed on a timer.
 * Small MonoBehaviours dim the light and stop the flames emitting before that happens. Acudir also
 * makes the companion's body burn for two seconds, through a coroutine run on one of its own
 * components.
 */
using System.Collections;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    // Efectos de humo, luz y llamas cuando un compañero llega o aparece.
    public static class LlegadaNpc
    {
        /// <summary>
        /// Colour of the orange flash light that goes with each smoke puff.
        /// </summary>
        private static readonly Color Naranja = new Color(1f, 0.55f, 0.15f);
        // Origen ficticio: Efecto no pinta nada en el punto de partida cuando recibe este valor.
        private static readonly Vector3 Lejos = new Vector3(-30000f, 0f, -30000f);

        public static void Acudir(Character c, Vector3 desde, Vector3 hasta)
        {
            if (c == null)
            {
                return;
            }

            // Replaces the origin with Lejos, so no origin smoke is drawn, in two cases: the
            // companion comes from within 10 m of Descanso.Limbo (a squared distance of 100 or
            // less), or the move is 4 m or less. Example: a move from 3 m away passes Lejos, and
            // Efecto then skips the origin.
            Efecto((desde - Descanso.Limbo).sqrMagnitude <= 100f || Vector3.Distance(desde, hasta) <= 4f ? Lejos : desde, hasta);

            // The coroutine needs a MonoBehaviour on the character to run on. Without one the
            // smoke still appears, but the body does not burn.
            var mb = c.GetComponent<MonoBehaviour>();
            if (mb != null)
            {
                mb.StartCoroutine(Arder(c));
            }
        }

        public static void Aparecer(Vector3 donde)
        {
            Efecto(Lejos, donde);
        }

        // Humo en el origen (si es real) y humo, polvo y llamas en el destino.
        public static void Efecto(Vector3 desde, Vector3 hasta)
        {
            // Lejos has x = -30000, below the -20000 cut, so this filters out the placeholder
            // origin. Any origin with x above -20000 gets smoke at 0.8 scale.
            if (desde.x > -20000f)
            {
                Humo(desde, 0.8f);
            }

            Humo(hasta, 1f);
            Juego("fx_land", hasta);
            Columna(hasta);
        }

        // El cuerpo de Touki arde los primeros segundos y luego se apaga.
        private static IEnumerator Arder(Character c)
        {
            // Publishes the burning values (1, true, 10). Two seconds later it resets them with
            // (0, false, 0). The reset is skipped if the character is gone or dead by then.
            PRIRONOR.Core.Vfx.ToukiVisual.Publicar(c, 1f, true, 10);
            yield return new WaitForSeconds(2f);
            if (c != null && !c.IsDead())
            {
                PRIRONOR.Core.Vfx.ToukiVisual.Publicar(c, 0f, false, 0);
            }
        }

        private static void Humo(Vector3 p, float escala)
        {
            // If ZNetScene is not ready or the prefab is missing, Juego returns null. The cloud is
            // then skipped, but the flash below is still created.
            var nube = Juego("vfx_odin_despawn", p);
            if (nube != null)
            {
                nube.transform.localScale *= escala;
            }

            // The flash sits 1.2 m above the point, and its range scales with the smoke: 7 m at
            // scale 1, 5.6 m at 0.8.
            Destello(p + Vector3.up * 1.2f, escala);
        }

        private static GameObject Juego(string prefab, Vector3 p)
        {
            var pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            // Returns null rather than throwing, so every caller must check the result.
            return pre != null ? Object.Instantiate(pre, p, Quaternion.identity) : null;
        }

        // Seis llamas en círculo a distintas alturas.
        private static void Columna(Vector3 p)
        {
            var cont = new GameObject("MT_LlegadaToki");
            cont.transform.position = p;
            for (var i = 0; i < 6; i++)
            {
                // Steps of π/3 (60°) place the six flames evenly on a circle of 0.55 m radius.
                // Their heights cycle 0.2, 0.8, 1.4 m through i % 3.
                var ang = i * Mathf.PI / 3f;
                var hijo = new GameObject("p");
                hijo.transform.SetParent(cont.transform, false);
                hijo.transform.localPosition = new Vector3(Mathf.Cos(ang) * 0.55f, 0.2f + (i % 3) * 0.6f, Mathf.Sin(ang) * 0.55f);
                var llama = PRIRONOR.Core.Vfx.ToukiManos.Flame(hijo.transform, 0.25f, 0.18f, 0.4f);
                var emis = llama.emission;
                emis.rateOverTime = 70f;
                llama.Play();
            }

            // The container is destroyed at 1.4 s. ApagarLlamas stops emission at 0.8 s, which
            // leaves 0.6 s for the particles already emitted to fade out.
            Object.Destroy(cont, 1.4f);
            cont.AddComponent<ApagarLlamas>().En = 0.8f;
        }

        private static void Destello(Vector3 p, float escala)
        {
            var luz = new GameObject("MT_LlegadaLuz") { transform = { position = p } };
            var l = PRIRONOR.Core.Vfx.LucesMagicas.Registrar(luz.AddComponent<Light>());
            l.color = Naranja;
            l.range = 7f * escala;
            l.intensity = 3f;
            luz.AddComponent<ApagarLuz>();
            // ApagarLuz ramps the intensity from 3 to 0 over 0.6 s, so the light is already dark
            // when it is destroyed at 0.7 s.
            Object.Destroy(luz, 0.7f);
        }

        private class ApagarLuz : MonoBehaviour
        {
            private Light _l;
            private float _t;

            private void Awake()
            {
                _l = GetComponent<Light>();
            }

            private void Update()
            {
                _t += Time.deltaTime;
                if (_l != null)
                {
                    // Lerp clamps its factor, so after 0.6 s the intensity stays at 0. The
                    // starting value of 3 matches the one set in Destello.
                    _l.intensity = Mathf.Lerp(3f, 0f, _t / 0.6f);
                }
            }
        }

        private class ApagarLlamas : MonoBehaviour
        {
            public float En;
            private float _t;
            private bool _hecho;

            private void Update()
            {
                _t += Time.deltaTime;
                // _hecho makes the emission shutdown run only once, even though Update keeps
                // running until Destroy.
                if (_hecho || _t < En)
                {
                    return;
                }

                _hecho = true;
                foreach (var ps in GetComponentsInChildren<ParticleSystem>())
                {
                    var emis = ps.emission;
                    emis.rateOverTime = 0f;
                }
            }
        }
    }
}
