// Tajos viajeros, anillos y cupulas de viento.
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Corte A Dos Aguas: no hay anillo, hay un TAJO de luz —una cortina de acero finisimo, brillante,
    /// apenas inclinada— que crece mientras avanza. El tajo entero avanza con vida propia (viaja solo)
    /// y raspa todo lo que cruza. Sobre el salen hilos de viento propios que se quedan atras en una cola.
    /// </summary>
    public class TajoVolador : MonoBehaviour
    {
        /// <summary>
        /// Hit data handed to Golpear; if it or its Autor is null, the slash still travels and
        /// draws but damages nothing.
        /// </summary>
        private Golpe _golpe;
        private Vector3 _dir;
        /// <summary>
        /// Horizontal unit vector across the slash, the cross product of world up and the travel
        /// direction; threads are spread and pushed sideways along it.
        /// </summary>
        private Vector3 _lado;
        private float _velocidad;
        private float _alcance;
        /// <summary>
        /// Distance already covered; it starts at zero, only grows in Update, and the flight ends
        /// once it reaches _alcance or the map stops it.
        /// </summary>
        private float _recorrido;
        /// <summary>
        /// Half the hit width, used both for the sideways hit test in Golpear and to place the
        /// threads across the curtain.
        /// </summary>
        private float _medioAncho;
        private float _vida;
        /// <summary>
        /// Scale of the curtain quad: the quad covers 0.9 units, so dividing the width by 0.9 makes
        /// it span the full width. Example: Ancho 2 with conToki gives 2.3 / 0.9 ≈ 2.56.
        /// </summary>
        private float _tamano;
        /// <summary>
        /// Last fade given to Pintar, kept so Hilos can derive the thread alpha from it in the same
        /// frame.
        /// </summary>
        private float _fade;
        /// <summary>
        /// How many seconds of history each thread keeps, so faster slashes get shorter tails in
        /// time but similar tails in distance.
        /// </summary>
        private float _colaHilos;
        /// <summary>
        /// Seconds since Terminar; Hilos uses it to fade the threads out over 0.3 s.
        /// </summary>
        private float _finVida;
        private DefTecnica _def;
        private MeshRenderer _arco;
        private MeshRenderer _nucleo;
        private ParticleSystem _chispas;
        private Light _luz;
        private Transform _helices;
        private LineRenderer[] _heliceLr;
        /// <summary>
        /// Once set, Update no longer moves, hits or paints; it only lets the threads shrink and
        /// fade until the delayed Destroy.
        /// </summary>
        private bool _terminado;
        private readonly List<Hilo> _hilos = new List<Hilo>();
        /// <summary>
        /// Guarantees each character is hit at most once per slash, even though the sweep runs
        /// every frame.
        /// </summary>
        private readonly HashSet<Character> _golpeados = new HashSet<Character>();

        /// <summary>
        /// Width profile along each thread line, thin at one end, thickest at 70% and a little
        /// thinner at the other end.
        /// </summary>
        private static readonly AnimationCurve AnchoHilo = new AnimationCurve(
            new Keyframe(0f, 0.005f), new Keyframe(0.7f, 0.06f), new Keyframe(1f, 0.03f));
        private static readonly AnimationCurve AnchoHelice = new AnimationCurve(
            new Keyframe(0f, 0.010f), new Keyframe(0.5f, 0.05f), new Keyframe(1f, 0.005f));

        /// <summary>
        /// One trailing thread: U is its fixed position across the width, roughly from -1 to 1, and
        /// Fase is a random offset for its wobble. P and T are parallel lists of sampled positions
        /// and their times, oldest first; they are always added to and removed from together, so
        /// their counts match.
        /// </summary>
        private sealed class Hilo
        {
            public LineRenderer Lr;
            public float U;
            public float Fase;
            public readonly List<Vector3> P = new List<Vector3>(40);
            public readonly List<float> T = new List<float>(40);
        }

        /// <summary>
        /// Builds the moving object and sets every field before its first Update. Movement and hits
        /// run whether or not effects are on; the curtain, threads, helices, sparks and light are
        /// only created when EfectosTajo is enabled, and every later use checks them for null.
        /// </summary>
        public static void Lanzar(Golpe golpe, DefTecnica d, Vector3 origen, Vector3 dir,
                                  float alcance, bool conToki)
        {
            GameObject go = new GameObject("MT_TajoVolador_" + d.Clave);
            go.transform.position = origen;
            go.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            TajoVolador t = go.AddComponent<TajoVolador>();
            t._golpe = golpe;
            t._def = d;
            t._dir = dir;
            // Unit vector pointing to one side of the travel direction, level with the ground.
            t._lado = Vector3.Cross(Vector3.up, dir).normalized;
            t._velocidad = d.Velocidad;
            t._alcance = alcance;
            // Toki widens the slash by 15%. Example: Ancho 2 gives a half width of 1.15 with Toki
            // and 1 without.
            t._medioAncho = d.Ancho * (conToki ? 1.15f : 1f) * 0.5f;
            t._tamano = d.Ancho * (conToki ? 1.15f : 1f) / 0.9f;
            // Example: Velocidad 30 keeps 3/30 = 0.1 s; Velocidad 10 gives 0.3, clamped to 0.2; a
            // speed below 1 counts as 1, so it also clamps to 0.2.
            t._colaHilos = Mathf.Clamp(3f / Mathf.Max(1f, d.Velocidad), 0.03f, 0.2f);

            if (MTEspadaPlugin.EfectosTajo.Value)
            {
                t._arco = TajoRecursos.Arco(go.transform, "Arco");
                t._nucleo = TajoRecursos.Arco(go.transform, "Nucleo");
                foreach (MeshRenderer mr in new[] { t._arco, t._nucleo })
                {
                    if (mr != null)
                    {
                        // el quad se inclina, asi la cortina queda casi de pie y mirando al frente
                        mr.transform.localRotation = Quaternion.Euler(62f, 0f, 0f);
                    }
                }
                // El nucleo va delante para que el tajo se lea aunque se disipe por detras
                if (t._nucleo != null)
                {
                    t._nucleo.transform.localPosition = new Vector3(0f, 0f, -0.02f);
                }

                // LunaCreciente gets 9 threads, LuzLarga 5 and every other technique 7.
                int hilos = d.Id == Tecnica.LunaCreciente ? 9 : d.Id == Tecnica.LuzLarga ? 5 : 7;
                t.CrearHilos(hilos);
                // Only TajoAire and Supersonica get the spinning helices, with 2 and 3 spirals
                // respectively.
                if (d.Id == Tecnica.TajoAire || d.Id == Tecnica.Supersonica)
                {
                    t.CrearHelices(d.Id == Tecnica.Supersonica ? 3 : 2);
                }
                t._chispas = TajoRecursos.Particulas(go.transform,
                    Color.Lerp(d.Color, Color.white, 0.5f), 0.5f, 0.09f, 120, 0.2f);

                GameObject luzGo = new GameObject("Luz");
                luzGo.transform.SetParent(go.transform, false);
                // The light starts at zero intensity; Pintar sets it to 2.2 times the fade, so it
                // follows the curtain's fade in and out.
                t._luz = PRIRONOR.Core.Vfx.LucesMagicas.Registrar(luzGo.AddComponent<Light>());
                t._luz.type = LightType.Point;
                t._luz.color = d.Color;
                t._luz.range = 3f + d.Ancho;
                t._luz.intensity = 0f;
                t._luz.shadows = LightShadows.None;

                // With Toki, an extra burst of 10 sparks is thrown mostly forward from the launch
                // point.
                if (conToki && t._chispas != null)
                {
                    for (int k = 0; k < 10; k++)
                    {
                        TajoRecursos.Emitir(t._chispas, origen + Random.insideUnitSphere * 0.4f,
                            Random.insideUnitSphere * 2f + dir * 3f);
                    }
                }

                // Abanico de viento que sale del filo
                TrazosViento.Abanico(origen - dir * 0.3f, dir, Mathf.Clamp(alcance * 0.3f, 1.8f, 4f),
                    d.Id == Tecnica.LunaCreciente ? 6 : 4, d.Color, 1f);
            }

            // Painting with fade 0 leaves the first frame invisible; Update then fades the slash
            // in over its first 0.05 s.
            t.Pintar(0f);
        }

        /// <summary>
        /// Spreads n threads evenly across the width, with a little jitter, and gives centre
        /// threads thicker lines than edge ones. Example n = 7: U is about -0.95, -0.63, -0.32, 0,
        /// 0.32, 0.63, 0.95, each shifted by up to ±0.05. A U of 0.95 gets a width multiplier of
        /// about 0.73 against 1.3 at the centre, and LunaCreciente scales all of them by 1.4.
        /// </summary>
        private void CrearHilos(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Hilo h = new Hilo();
                // Posiciones fijas a lo ancho del tajo con un poco de azar
                h.U = n == 1 ? 0f : Mathf.Lerp(-0.95f, 0.95f, i / (n - 1f)) + Random.Range(-0.05f, 0.05f);
                h.Fase = Random.value * 10f;
                h.Lr = TajoRecursos.NuevaLinea(transform, true, AnchoHilo);
                h.Lr.widthMultiplier = Mathf.Lerp(1.3f, 0.7f, Mathf.Abs(h.U))
                                     * (_def.Id == Tecnica.LunaCreciente ? 1.4f : 1f);
                _hilos.Add(h);
            }
        }

        /// <summary>
        /// Draws n fixed spirals in local space behind the slash, from z = -largo up to -0.2. Only
        /// the parent transform turns, rotated every frame in Update, so the points are never
        /// rebuilt. Each spiral starts 2π/n apart, turns 1.1 times, widens from 35% of its radius
        /// to the full radius towards the front, and is squashed to 60% vertically. Example:
        /// alcance 20 gives largo 3.2 (capped); alcance 6 gives 2.1.
        /// </summary>
        private void CrearHelices(int n)
        {
            GameObject go = new GameObject("Helices");
            go.transform.SetParent(transform, false);
            _helices = go.transform;
            _heliceLr = new LineRenderer[n];
            float largo = Mathf.Min(3.2f, _alcance * 0.35f);
            float radio = _medioAncho * (_def.Id == Tecnica.Supersonica ? 0.55f : 0.38f);
            for (int i = 0; i < n; i++)
            {
                const int puntos = 28;
                LineRenderer lr = TajoRecursos.NuevaLinea(_helices, false, AnchoHelice);
                lr.positionCount = puntos;
                for (int j = 0; j < puntos; j++)
                {
                    float p = j / (float)(puntos - 1);
                    float ang = i * Mathf.PI * 2f / n + p * Mathf.PI * 2.2f;
                    float r = Mathf.Lerp(radio * 0.35f, radio, p);
                    lr.SetPosition(j, new Vector3(Mathf.Cos(ang) * r, Mathf.Sin(ang) * r * 0.6f,
                                                  Mathf.Lerp(-largo, -0.2f, p)));
                }
                _heliceLr[i] = lr;
            }
        }

        /// <summary>Recoloca cortina, nucleo, luz y helices con un desvanecimiento concreto.</summary>
        private void Pintar(float fade)
        {
            // Stored so Hilos, which runs right after, reads this frame's fade.
            _fade = fade;
            // Crece mientras viaja: presencia de verdad, no un quad fijo
            float arcoPx = _tamano * (1f + 0.25f * Mathf.Clamp01(_recorrido / Mathf.Max(1f, _alcance)));
            if (_arco != null)
            {
                _arco.transform.localScale = new Vector3(arcoPx, arcoPx, 1f);
                TajoRecursos.Pintar(_arco, _def.Color, 0.69f, _def.Arco, 0.16f,
                    1.3f, 3.2f * fade, 0.45f);
            }
            if (_nucleo != null)
            {
                // The core is drawn 3% smaller and whiter than the curtain, and brighter (4
                // against 3.2 times the fade).
                _nucleo.transform.localScale = new Vector3(arcoPx * 0.97f, arcoPx * 0.97f, 1f);
                TajoRecursos.Pintar(_nucleo, Color.Lerp(_def.Color, Color.white, 0.75f), 0.69f,
                    _def.Arco * 0.9f, 0.045f, 1.3f, 4f * fade, 0.45f);
            }
            if (_luz != null)
            {
                _luz.intensity = 2.2f * fade;
            }
            if (_heliceLr != null)
            {
                foreach (LineRenderer lr in _heliceLr)
                {
                    // Helix alpha flickers between 85% and 100% of 0.75 × fade, driven by a sine
                    // of the game time.
                    TajoRecursos.Colorear(lr, _def.Color,
                        0.75f * fade * (0.85f + 0.15f * Mathf.Sin(Time.time * 20f)));
                }
            }
        }

        private void Update()
        {
            _vida += Time.deltaTime;

            if (_terminado)
            {
                _finVida += Time.deltaTime;
                Hilos(false);
                return;
            }

            // The step is clamped to the remaining range, so the slash never goes past _alcance
            // even after a long frame.
            float paso = Mathf.Min(_velocidad * Time.deltaTime, _alcance - _recorrido);
            Vector3 aqui = transform.position;
            Vector3 a = aqui + _dir * paso;
            // Looks slightly past the step for obstacles, ignoring triggers. A hit on something
            // that belongs to a Character does not count as map, so bodies never stop the slash;
            // only the world does.
            bool mapa = Physics.Raycast(aqui, _dir, out RaycastHit hitMapa, paso + 0.05f,
                                        TajoRecursos.Obstaculos, QueryTriggerInteraction.Ignore)
                        && hitMapa.collider.GetComponentInParent<Character>() == null;
            if (mapa)
            {
                a = hitMapa.point;
            }
            // Hits are checked along the whole segment travelled this frame, before moving, so
            // fast slashes cannot skip over a target between frames.
            Golpear(aqui, a);
            transform.position = a;
            // Uses the real distance moved, which is shorter than the step when the map stopped
            // the slash.
            _recorrido += Vector3.Distance(aqui, a);

            // Remolino que lo acompana
            if (_helices != null)
            {
                _helices.Rotate(0f, 0f,
                    (_def.Id == Tecnica.Supersonica ? 1400f : 900f) * Time.deltaTime, Space.Self);
            }

            // Fades in over the first 0.05 s and out over the last quarter of the range. Example:
            // alcance 20 at recorrido 17 gives desv = 3 / 5 = 0.6.
            float apar = Mathf.Clamp01(_vida / 0.05f);
            float desv = Mathf.Clamp01((_alcance - _recorrido) / (_alcance * 0.25f));
            Pintar(apar * desv);
            Hilos(true);

            // The 0.01 tolerance ends the flight even when float rounding leaves it a hair short
            // of the full range.
            if (mapa || _recorrido >= _alcance - 0.01f)
            {
                Terminar(mapa ? hitMapa.point : a);
            }
        }

        /// <summary>Los hilos siguen al tajo y se van quedando atras en una cola corta.</summary>
        private void Hilos(bool vivo)
        {
            // While alive, each call adds one sample per thread and then drops samples older than
            // _colaHilos; after Terminar no samples are added, so every tail empties within
            // _colaHilos and its line is hidden.
            float t = Time.time;
            // While alive, alpha never drops below 0.8 × 0.3 = 0.24, so the threads stay visible
            // while the curtain fades in and out; after the end it falls linearly to 0 over 0.3 s.
            float baseAlpha = vivo ? 0.8f * Mathf.Max(_fade, 0.3f)
                                   : 0.8f * Mathf.Clamp01(1f - _finVida / 0.3f);
            foreach (Hilo h in _hilos)
            {
                if (vivo)
                {
                    float u = h.U;
                    // Cada hilo sale de su sitio a lo ancho del tajo; los de los bordes van algo atras
                    // y algo mas altos, y todos ondulan un poco.
                    Vector3 p = transform.position
                                + _lado * u * _medioAncho * 1.05f
                                - _dir * (u * u) * _medioAncho * 0.6f
                                + Vector3.up * (Mathf.Sin(t * 17f + h.Fase) * 0.06f + (u * u) * 0.10f);
                    // Each new sample is the thread's current point. Edge threads sit back and
                    // higher by U²: at U = 0.95 they trail by about 0.54 × the half width and rise
                    // 0.09, plus a wobble of ±0.06.
                    h.P.Add(p);
                    h.T.Add(t);
                }
                // Samples are removed from the front because they are appended in time order, so
                // the oldest is always first.
                while (h.T.Count > 0 && t - h.T[0] > _colaHilos)
                {
                    h.T.RemoveAt(0);
                    h.P.RemoveAt(0);
                }
                int n = h.P.Count;
                // Fewer than two points cannot form a line, so the line is emptied rather than
                // drawn.
                if (n < 2)
                {
                    h.Lr.positionCount = 0;
                    continue;
                }
                h.Lr.positionCount = n;
                // La cola se abre hacia los lados como un abanico y sube ligeramente
                float arrastre = _def.Id == Tecnica.LunaCreciente ? 9f : 6f;
                for (int i = 0; i < n; i++)
                {
                    float edad = t - h.T[i];
                    // Older samples are pushed sideways in the direction of U's sign and upward,
                    // fanning the tail open. The extra 0.15 × Sign(U) makes even near-centre
                    // threads drift; Mathf.Sign returns 1 for 0, so a thread at U = 0 goes to the
                    // _lado side. Example: age 0.1 s, U 0.95, drag 6 gives 1.1 × 0.1 × 6 = 0.66
                    // sideways and 0.12 up.
                    Vector3 empuje = _lado * (h.U + 0.15f * Mathf.Sign(h.U)) * edad * arrastre
                                     + Vector3.up * edad * 1.2f;
                    h.Lr.SetPosition(i, h.P[i] + empuje);
                }
                TajoRecursos.Colorear(h.Lr, _def.Color, baseAlpha);
            }
        }

        /// <summary>Aplica el golpe a todo lo que el tajo cruza.</summary>
        private void Golpear(Vector3 a, Vector3 b)
        {
            if (_golpe == null || _golpe.Autor == null)
            {
                return;
            }
            // Scans every character each frame; the filters are the hit set, the Golpe's target
            // check and then a shape test.
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (_golpeados.Contains(ch) || !_golpe.EsObjetivo(ch))
                {
                    continue;
                }
                Vector3 c = ch.GetCenterPoint();
                // Distancia del personaje a la cinta del tajo entre a y b, solo en el plano del suelo
                Vector3 masCerca = PuntoEnSegmento(a, b, c);
                Vector3 plano = c - masCerca;
                // Vertical tolerance is 3 for flyers or 1.6 otherwise, plus 30% of the character's
                // height. Beyond that the character is skipped whatever the ground distance.
                float alto = (ch.IsFlying() ? 3f : 1.6f) + ch.GetHeight() * 0.3f;
                if (Mathf.Abs(plano.y) > alto)
                {
                    continue;
                }
                plano.y = 0f;
                // The ground test is a capsule around this frame's path. Example: half width 1 and
                // radius 0.5 allow a horizontal distance of up to 1.5.
                if (plano.magnitude > _medioAncho + ch.GetRadius())
                {
                    continue;
                }
                // The character is added to the hit set before the Golpe is applied, so the same
                // character cannot be hit twice.
                _golpeados.Add(ch);
                _golpe.Aplicar(ch, c, _dir);
                if (_chispas != null)
                {
                    for (int k = 0; k < 14; k++)
                    {
                        TajoRecursos.Emitir(_chispas, c + Random.insideUnitSphere * 0.3f,
                            _dir * 4f + Random.insideUnitSphere * 3f);
                    }
                }
                TrazosViento.Rizos(c, _dir, 3, _def.Color, 1f);
            }
        }

        /// <summary>
        /// Closest point to p on segment a–b, found by projecting p and clamping to the ends. A
        /// zero-length step, such as a frame with zero delta time, returns a.
        /// </summary>
        private static Vector3 PuntoEnSegmento(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            if (l < 0.00001f)
            {
                return a;
            }
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        private void Terminar(Vector3 punto)
        {
            // Setting this first means Update from now on only runs the fade-out branch.
            _terminado = true;
            // Chispas que se sueltan al final
            if (_chispas != null)
            {
                for (int i = 0; i < 20; i++)
                {
                    TajoRecursos.Emitir(_chispas, punto + Random.insideUnitSphere * _medioAncho * 0.5f,
                        Random.insideUnitSphere * 3f - _dir * 1.5f);
                }
            }
            if (MTEspadaPlugin.EfectosTajo.Value)
            {
                TrazosViento.Rizos(punto, _dir, _def.Id == Tecnica.LunaCreciente ? 6 : 4,
                                   _def.Color, 1.2f + _medioAncho * 0.5f);
            }
            // La cortina desaparece al instante; solo quedan las chispas, los hilos y los rizos de viento
            if (_arco != null)
            {
                // Curtain, core, light and helices are destroyed at once; the threads are kept
                // because they live on the root and still need to fade.
                Destroy(_arco.gameObject);
            }
            if (_nucleo != null)
            {
                Destroy(_nucleo.gameObject);
            }
            if (_luz != null)
            {
                Destroy(_luz.gameObject);
            }
            if (_helices != null)
            {
                Destroy(_helices.gameObject);
            }
            // The 0.7 s delay outlasts the 0.3 s thread fade and the tail length, which is at most
            // 0.2 s.
            Destroy(gameObject, 0.7f);
        }
    }

    /// <summary>Anillos de viento, estocadas y cupulas que se abren y se desvanecen.</summary>
    public class TajoAnillo : MonoBehaviour
    {
        private MeshRenderer _arco;
        private Color _color;
        /// <summary>
        /// Seconds since creation; it drives both the growth and the fill in Pintar.
        /// </summary>
        private float _t;
        private float _duracion;
        private float _arcoGrados;
        /// <summary>
        /// Start and end quad scales; Pintar blends between them over _duracion.
        /// </summary>
        private float _escala0;
        private float _escala1;
        /// <summary>
        /// Chooses an ease-out growth with a fill that starts nearly full, instead of a linear
        /// growth with a fill that opens from empty.
        /// </summary>
        private bool _crece;

        /// <summary>El barrido en circulo: el anillo lleva su radio real.</summary>
        public static void Lanzar(Player p, DefTecnica d, float radio, bool conToki)
        {
            // Every effect here is visual only, so with effects off nothing is created at all.
            if (!MTEspadaPlugin.EfectosTajo.Value)
            {
                return;
            }
            // Remolino y corte se abren alrededor del jugador, a la altura de la cintura
            bool remolino = d.Id == Tecnica.CorteRio || d.Id == Tecnica.DanzaCorriente;
            // CorteRio and DanzaCorriente count as whirl types: they start at 0.6 above the player
            // instead of 1 and add the river wave.
            Vector3 origen = p.transform.position + Vector3.up * (remolino ? 0.6f : 1f);
            if (remolino)
            {
                // Agua mansa de rio: ola + oleaje arremolinado en vez de corona de viento
                OlaCircular.Barrido(origen, radio);
            }
            // El quad cubre 0.9; la escala final ha de abarcar el radio real de verdad
            float esc = radio / 0.45f;
            // Both scales are equal and crece is false, so this crown does not grow; its arc fills
            // linearly from empty over 0.32 s.
            TajoAnillo anillo = Crear(origen, d.Color, d.Arco, esc, esc, 0.32f, false);
            if (anillo != null)
            {
                // Corona PARADA a la altura de la cintura, alrededor del jugador: el viento la recorre.
                anillo.transform.rotation = Quaternion.LookRotation(-p.transform.forward, Vector3.up)
                                            * Quaternion.Euler(90f, 0f, 0f);
            }
            // El viento gira alrededor del filo
            TrazosViento.Giro(origen, radio, remolino ? 6 : 8, -1f,
                remolino ? d.Color : Color.Lerp(d.Color, Color.white, 0.3f), remolino ? 2.4f : 1.3f);
            if (conToki)
            {
                // With Toki, a second, smaller whirl 0.2 higher is added, tinted orange except for
                // the whirl types.
                TrazosViento.Giro(origen + Vector3.up * 0.2f, radio * 0.7f, 4, -1f,
                    remolino ? d.Color : Color.Lerp(d.Color, new Color(1f, 0.6f, 0.15f), 0.5f), 1.2f);
            }
            GameObject go = new GameObject("MT_Anillo_" + d.Clave);
            go.transform.position = origen;
            // Las motas salen de un ANILLO que cubre el diametro entero: en el remolino saltan hacia
            // fuera y arriba, en el corte se barren a lo largo del circulo.
            ParticleSystem sp = TajoRecursos.Particulas(go.transform,
                d.Color, remolino ? 0.9f : 0.45f, remolino ? 0.11f : 0.06f,
                300, remolino ? 1.2f : 0f);
            if (remolino)
            {
                // En billboard y mucho mas grandes, para que se vean de lejos
                sp.GetComponent<ParticleSystemRenderer>().sharedMaterial =
                    PRIRONOR.Core.Vfx.MaterialesCompartidos.Particulas(false, PRIRONOR.Core.Vfx.Texturas.Punto());
                ParticleSystem.MainModule mSp = sp.main;
                mSp.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.26f);
                // Sin color por vida: las motas conservan su color durante toda su vida
                ParticleSystem.ColorOverLifetimeModule cSp = sp.colorOverLifetime;
                cSp.enabled = false;
            }
            // The whirl types emit 90 motes thrown outward and upward; the others emit 40 that
            // sweep along the circle with a slight outward push.
            int n = remolino ? 90 : 40;
            for (int i = 0; i < n; i++)
            {
                float ang = Random.value * Mathf.PI * 2f;
                Vector3 radial = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                Vector3 tang = new Vector3(-radial.z, 0f, radial.x);
                // Motes start between 75% and 105% of the radius, so they fill a band around the
                // edge and not the centre.
                Vector3 pos = origen + radial * radio * Random.Range(0.75f, 1.05f)
                                     + Vector3.up * Random.Range(-0.2f, 0.25f);
                Vector3 vel = remolino
                    ? radial * Random.Range(2f, 4.5f) + Vector3.up * Random.Range(1.5f, 3.5f)
                    : -tang * Random.Range(4f, 7f) + radial * 1.5f;
                TajoRecursos.Emitir(sp, pos, vel);
            }
            // The particle holder is removed after 1.6 s, independently of the ring, which lives
            // only 0.32 s.
            Destroy(go, 1.6f);
        }

        /// <summary>Backstep / Danza Paso Risueno: corona espiral que se abre sobre los pies.</summary>
        public static void Cupula(Vector3 centro, Color c, float radio)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value)
            {
                return;
            }
            float esc = radio / 0.45f;
            // Eje desfasado para tejer la espiral
            float fase = Random.Range(0f, 60f);
            // Makes 12 arcs: six pairs, each pair offset 30° in yaw, with tilts alternating
            // between 35° and 55°. In each pair one arc tips one way and the other the opposite
            // way, which weaves the spiral.
            for (int i = 0; i < 6; i++)
            {
                TajoAnillo a = Crear(centro, c, 150f, esc * 0.7f, esc, 0.30f, true);
                if (a != null)
                {
                    a.transform.rotation = Quaternion.Euler(0f, fase + i * 60f, 0f)
                                           * Quaternion.Euler(-(35f + 20f * (i % 2)), 0f, 0f);
                }
                TajoAnillo b = Crear(centro, c, 150f, esc * 0.7f, esc, 0.30f, true);
                if (b != null)
                {
                    b.transform.rotation = Quaternion.Euler(0f, fase + 30f + i * 60f, 0f)
                                           * Quaternion.Euler(35f + 20f * (i % 2), 0f, 0f);
                }
            }
            TrazosViento.Giro(centro, radio * 0.8f, 6, i01(),
                Color.Lerp(c, Color.white, 0.3f), 1.1f);
            // The lower whirl uses the opposite sign to the upper one, so the two always turn
            // against each other, whichever sign i01 picked.
            TrazosViento.Giro(centro - Vector3.up * radio * 0.55f, radio * 0.7f, 5, -i01(),
                Color.Lerp(c, Color.white, 0.3f), 1f);
        }

        /// <summary>
        /// Returns -1 or 1 with even odds; used as a random turning direction.
        /// </summary>
        private static float i01()
        {
            return Random.value < 0.5f ? -1f : 1f;
        }

        /// <summary>Lumbra Tecleante: 4 anillos volando hacia delante.</summary>
        public static void Estocada(Vector3 origen, Vector3 dir, float alcance, Color c, bool eco)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value)
            {
                return;
            }
            Secuencia t = Secuencia.Nueva();
            // Four rings at quarter points of the range. Each appears at the time it would take to
            // travel there at 45 units per second. Example: alcance 8 gives rings at 2, 4, 6 and 8
            // m, appearing after about 0.044, 0.089, 0.133 and 0.178 s.
            float d = alcance / 4f;
            float base0 = eco ? 0.75f : 1.1f;
            for (int i = 1; i <= 4; i++)
            {
                Vector3 pos = origen + dir * (d * i);
                // Each ring is 12% smaller than base0. Example: base0 1.1 gives 0.968, 0.836,
                // 0.704 and 0.572; an echo starts from 0.75.
                float esc = base0 * (1f - 0.12f * i);
                // pos and esc are declared inside the loop, so each delayed action keeps its own
                // values.
                t.En(d * i / 45f, () =>
                {
                    TajoAnillo a = Crear(pos, c, 330f, esc * 0.35f, esc, 0.30f, true);
                    if (a != null)
                    {
                        a.transform.rotation = Quaternion.LookRotation(dir, Vector3.up)
                                               * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
                    }
                });
            }
        }

        /// <summary>Pry: golpes de presion que avanzan.</summary>
        public static void Punetazos(Vector3 origen, Vector3 dir, Color c, int golpes)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value)
            {
                return;
            }
            Secuencia t = Secuencia.Nueva();
            Vector3 lado = Vector3.Cross(Vector3.up, dir).normalized;
            // Rings come every 0.06 s at random points 1–1.6 m ahead; zero or negative golpes
            // produces nothing.
            for (int i = 0; i < golpes; i++)
            {
                Vector3 pos = origen + dir * Random.Range(1f, 1.6f)
                              + lado * Random.Range(-0.45f, 0.45f)
                              + Vector3.up * Random.Range(-0.25f, 0.25f);
                t.En(i * 0.06f, () =>
                {
                    TajoAnillo a = Crear(pos, c, 360f, 0.12f, 0.55f, 0.18f, true);
                    if (a != null)
                    {
                        a.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
                    }
                    TrazosViento.Rizos(pos, dir, 2, c, 0.6f);
                });
            }
        }

        /// <summary>Danza Paso Risueno: tres coronas que se suceden alrededor.</summary>
        public static void Danza(Vector3 centro, Vector3 fwd, Color c, float radio)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value)
            {
                return;
            }
            Secuencia t = Secuencia.Nueva();
            for (int i = 0; i < 3; i++)
            {
                // Crowns at 40%, 70% and 100% of the radius, each 120° further round and 0.15
                // lower, appearing 0.09 s apart.
                float esc = radio * (0.4f + 0.3f * i) / 0.45f;
                float giro = 120f * i;
                Vector3 pos = centro + Vector3.up * (0.25f - 0.15f * i);
                Color col = c;
                t.En(0.09f * i, () =>
                {
                    TajoAnillo a = Crear(pos, col, 300f, esc, esc, 0.34f, false);
                    if (a != null)
                    {
                        a.transform.rotation = Quaternion.LookRotation(
                            Quaternion.Euler(0f, giro, 0f) * -fwd, Vector3.up) * Quaternion.Euler(90f, 0f, 0f);
                    }
                });
            }
        }

        /// <summary>Cielo Abierto: coronas escalonadas + oleadas de viento.</summary>
        public static void Tormenta(Vector3 centro, Color c, float radio)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value)
            {
                return;
            }
            Secuencia t = Secuencia.Nueva();
            float esc = radio / 0.45f;
            float giro0 = Random.Range(0f, 360f);
            // El acero blanco de los rizos
            Color acero = new Color(0.85f, 0.92f, 1f);
            for (int i = 0; i < 3; i++)
            {
                // Copy of the loop counter: the delayed actions run after the loop, and a `for`
                // variable captured directly would by then read 3 in every action.
                int k = i;
                t.En(0.12f * i, () =>
                {
                    // Crowns rise by 0.35 from -0.2, and each one grows larger than the last; the
                    // whirl direction alternates with k.
                    TajoAnillo a = Crear(centro + Vector3.up * (0.35f * k - 0.2f),
                        Color.Lerp(c, Color.white, 0.2f), 330f, esc * (0.3f + 0.2f * k),
                        esc * (0.55f + 0.25f * k), 0.35f, true);
                    if (a != null)
                    {
                        a.transform.rotation = Quaternion.Euler(90f, giro0 + 120f * k, 0f);
                    }
                    TrazosViento.Giro(centro + Vector3.up * (0.35f * k - 0.2f),
                        radio * (0.55f + 0.25f * k), 4, k % 2 == 0 ? -1f : 1f,
                        Color.Lerp(c, Color.white, 0.3f), 1.2f);
                    // Rizos de viento que suben desde el borde de cada corona
                    for (int j = 0; j < 3; j++)
                    {
                        // Each wind curl starts on the edge of its crown, at a random direction,
                        // and rises straight up.
                        Vector2 h = Random.insideUnitCircle.normalized * radio * (0.55f + 0.25f * k);
                        TrazosViento.Rizos(centro + new Vector3(h.x, 0.35f * k, h.y),
                                           Vector3.up, 2, acero, 0.5f);
                    }
                });
            }
        }

        /// <summary>
        /// El hechizo cortado: dos tajos en miniatura cruzados, una onda, dos medias lunas de fuego
        /// que se abren a los lados y rizos de viento hacia delante y hacia atras.
        /// </summary>
        public static void HechizoCortado(Vector3 pos, Vector3 dir, float tam = 1f)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value)
            {
                return;
            }
            Color verde = new Color(0.8f, 0.7f, 1f);
            Color fuego = new Color(1f, 0.55f, 0.15f);
            // A near-zero direction falls back to world forward, so the look rotations below
            // always have an axis.
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = Vector3.forward;
            }
            // Dos tajos cruzados, cada uno inclinado a su manera
            Tajo.SpawnAt(pos, dir, verde, 3.2f * tam, 0.45f, 45f);
            Tajo.SpawnAt(pos, dir, verde, 3.2f * tam, 0.45f, -45f);
            Onda(pos, dir, verde, 1.8f * tam);
            Vector3 lado = Vector3.Cross(Vector3.up, dir).normalized;
            // If dir is vertical, the cross product is zero and normalizing leaves it zero, so a
            // fixed side vector is used instead.
            if (lado.sqrMagnitude < 0.01f)
            {
                lado = Vector3.right;
            }
            // Medias lunas de fuego que se abren a cada lado del corte
            foreach (float s in new[] { -1f, 1f })
            {
                // Two 170° fire crescents, one on each side, opening from 0.6 to 1.6 times tam
                // over 0.5 s.
                TajoAnillo a = Crear(pos + lado * 0.2f * s, fuego, 170f, 0.6f * tam, 1.6f * tam, 0.5f, true);
                if (a != null)
                {
                    a.transform.rotation = Quaternion.LookRotation(lado * s, Vector3.up)
                                           * Quaternion.Euler(0f, 0f, 90f);
                }
            }
            TrazosViento.Rizos(pos, dir, 4, verde, 1.1f * tam);
            TrazosViento.Rizos(pos, -dir, 4, fuego, 0.9f * tam);
        }

        /// <summary>Corte Gemelo Reflejo: una onda delante y, en el punto medio, un corte que se parte.</summary>
        public static void CorteHechizo(Vector3 origen, Vector3 dir, float alcance, Color c, bool eco)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value)
            {
                return;
            }
            Onda(origen + dir * 0.8f, dir, c, eco ? 1f : 1.5f);
            Secuencia t = Secuencia.Nueva();
            Vector3 lado = Vector3.Cross(Vector3.up, dir).normalized;
            // The split happens at 45% of the range, timed as if travelling at 60 units per
            // second. Example: alcance 10 gives 4.5 m after 0.075 s.
            Vector3 medio = origen + dir * (alcance * 0.45f);
            Color fuego = new Color(1f, 0.55f, 0.15f);
            float esc = eco ? 0.7f : 1f;
            // En el punto medio se parte en dos medias lunas de fuego
            t.En(alcance * 0.45f / 60f, () =>
            {
                foreach (float s in new[] { -1f, 1f })
                {
                    TajoAnillo a = Crear(medio + lado * 0.25f * s, fuego, 170f, 0.5f * esc, 1.3f * esc, 0.4f, true);
                    if (a != null)
                    {
                        a.transform.rotation = Quaternion.LookRotation(lado * s, Vector3.up)
                                               * Quaternion.Euler(0f, 0f, 90f);
                    }
                }
                TrazosViento.Rizos(medio, dir, 3, c, 0.9f);
                TrazosViento.Rizos(medio, -dir, 3, fuego, 0.7f);
            });
        }

        /// <summary>El viento de remate: un arco que se abre y unos rizos en su sitio.</summary>
        public static void Onda(Vector3 pos, Vector3 fwd, Color c, float tam)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value)
            {
                return;
            }
            // A 300° arc that grows from 0.5 to 1.6 times tam over 0.25 s.
            TajoAnillo a = Crear(pos, c, 300f, tam * 0.5f, tam * 1.6f, 0.25f, true);
            if (a != null)
            {
                a.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);
            }
            TrazosViento.Rizos(pos, fwd, 5, c, tam * 0.9f);
        }

        /// <summary>
        /// Shared factory for every ring. If TajoRecursos.Arco returns no renderer, the empty
        /// object is destroyed and null is returned, which is why every caller checks for null.
        /// </summary>
        private static TajoAnillo Crear(Vector3 pos, Color c, float arco, float escala0,
                                        float escala1, float duracion, bool crece)
        {
            GameObject go = new GameObject("MT_TajoAnillo");
            go.transform.position = pos;
            MeshRenderer m = TajoRecursos.Arco(go.transform, "Arco");
            if (m == null)
            {
                Destroy(go);
                return null;
            }
            TajoAnillo t = go.AddComponent<TajoAnillo>();
            t._arco = m;
            t._color = c;
            t._arcoGrados = arco;
            t._escala0 = escala0;
            t._escala1 = escala1;
            t._duracion = duracion;
            t._crece = crece;
            // Painting once right away makes the first rendered frame show the starting scale
            // instead of the default one.
            t.Pintar();
            return t;
        }

        private void Pintar()
        {
            float k = Mathf.Clamp01(_t / _duracion);
            // Growing rings ease out with 1 − (1 − k)²: at k = 0.5 they are already 75% of the way
            // from escala0 to escala1. The others scale linearly.
            float esc = Mathf.Lerp(_escala0, _escala1, _crece ? 1f - (1f - k) * (1f - k) : k);
            _arco.transform.localScale = new Vector3(esc, esc, 1f);
            // Los que crecen arrancan ya casi enteros y terminan de completarse
            TajoRecursos.Pintar(_arco, _color, _crece ? 0.69f + 0.31f * k : k, _arcoGrados,
                _crece ? 0.05f : 0.12f, 0.6f, 3f, 0.45f);
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // The ring is destroyed as soon as its time is up, without a last paint at k = 1.
            if (_t >= _duracion)
            {
                Destroy(gameObject);
                return;
            }
            Pintar();
        }
    }

    /// <summary>
    /// Has no members, so it can only mark which objects carry it.
    /// </summary>
    public class MarcaFina : MonoBehaviour
    {
    }
}
