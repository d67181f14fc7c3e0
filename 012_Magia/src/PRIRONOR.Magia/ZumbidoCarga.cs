/*
 * Makes spell-casting sounds, reaching Unity's AudioSource and AudioClip only through reflection,
 * so the code compiles without referencing the audio module. Sonar keeps one looping hum attached
 * to the current player alive by pushing a short deadline forward on each call. The hum's Update
 * then fades the volume, raises the pitch with charge progress, and destroys the object once the
 * deadline has passed and the volume has reached zero. Disparo and FuegoQueSeAleja instead create
 * short-lived objects that play once or fade out. Generated clips are cached per type in static
 * arrays, and the game's fire clip is looked up once and reused.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>Zumbido que sube de tono mientras se carga el lanzamiento.
    ///   Se engancha al jugador y suena mientras carga.</summary>
    public class ZumbidoCarga : MonoBehaviour
    {
        /// <summary>
        /// The single live hum. Sonar replaces it when the player changes, and Update clears it
        /// when the hum destroys itself.
        /// </summary>
        private static ZumbidoCarga _inst;
        /// <summary>
        /// Clip variant currently loaded into _src. The starting value of -1 makes the first Update
        /// load a clip.
        /// </summary>
        private int _tipo = -1;
        private int _clase = 1;
        private Component _src;
        /// <summary>
        /// Time.time until which the hum counts as charging. Each Sonar call sets it 0.15 s ahead,
        /// so if the calls stop, the hum fades out on its own.
        /// </summary>
        private float _hasta;
        private float _calor;
        private float _vol;
        /// <summary>
        /// Cached result of FuegoDelJuego, which may be null. _fuegoBuscado keeps a failed search
        /// from running again.
        /// </summary>
        private static object _fuegoJuego;
        private static bool _fuegoBuscado;
        /// <summary>
        /// Looping clips indexed by variant 1 to 6: 1 is the hum from Crear, 2 to 5 come from
        /// CrearFuego(1..4), and 6 is the game's fire clip or CrearFuego(1).
        /// </summary>
        private static readonly object[] _clips = new object[7];
        /// <summary>
        /// Both types are resolved by name at class load. If the audio module is not found they are
        /// null, and Sonar and Disparo return at once.
        /// </summary>
        private static readonly System.Type TSource = System.Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
        private static readonly System.Type TClip = System.Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule");

        /// <summary>Llámala cada tick mientras se carga.</summary>
        /// <param name="calor">Progreso de la carga, de 0 a 1.</param>
        /// <param name="clase">1 = cargando, 2 = fuego.</param>
        public static void Sonar(Player p, float calor, int clase = 1)
        {
            if (p == null || TSource == null || TClip == null) return;
            // A clase of 1 reads ZumbidoTipo; any other value reads ZumbidoFuego. A setting of 0
            // or less turns the sound off.
            int tipo = clase == 1 ? MTMagiaPlugin.ZumbidoTipo.Value : MTMagiaPlugin.ZumbidoFuego.Value;
            if (tipo <= 0) return;
            // The existing hum is reused only if it is parented to this player. Otherwise it is
            // destroyed and a new one is created 1.4 units above the player's origin.
            if (_inst == null || _inst.transform.parent != p.transform)
            {
                if (_inst != null) Object.Destroy(_inst.gameObject);
                var go = new GameObject("MT_ZumbidoCarga");
                go.transform.SetParent(p.transform, false);
                go.transform.localPosition = Vector3.up * 1.4f;
                _inst = go.AddComponent<ZumbidoCarga>();
            }
            // Sonar only updates state, and the hum's Update reads it next frame. A gap of more
            // than 0.15 s between calls ends the charging.
            _inst._hasta = Time.time + 0.15f;
            _inst._calor = Mathf.Clamp01(calor);
            _inst._clase = clase;
        }

        /// <summary>El sonido de fuego del juego. Se busca una sola vez en las hogueras:
        ///   primero en sus ZSFX y luego en sus fuentes de audio.</summary>
        internal static object FuegoDelJuego()
        {
            if (_fuegoBuscado) return _fuegoJuego;
            _fuegoBuscado = true;
            // Game prefabs are tried in order. Within each prefab, the first non-null first
            // element of a ZSFX m_audioClips array wins, before any AudioSource clip is checked.
            System.Reflection.FieldInfo fSrc = typeof(ZSFX).GetField("m_audioClips");
            string[] prefabs = { "fire_pit", "hearth", "bonfire", "piece_brazierfloor01" };
            foreach (string nombre in prefabs)
            {
                var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(nombre) : null;
                if (go == null) continue;
                foreach (var s in go.GetComponentsInChildren<ZSFX>(true))
                    if (fSrc != null && fSrc.GetValue(s) is System.Array arr && arr.Length > 0 && arr.GetValue(0) != null)
                        return _fuegoJuego = arr.GetValue(0);
                foreach (var aud in go.GetComponentsInChildren(TSource, true))
                {
                    var pc = TSource.GetProperty("clip");
                    object cl = pc != null ? pc.GetValue(aud, null) : null;
                    if (cl != null) return _fuegoJuego = cl;
                }
            }
            // The null result is cached too. Callers fall back: Update uses CrearFuego(1), and
            // FuegoQueSeAleja plays Disparo type 5.
            MTMagiaPlugin.Log.LogWarning("Sin sonido de hoguera del juego: se usa el rugido.");
            return null;
        }

        /// <summary>Fuego que vuela: sale de <paramref name="desde"/> y avanza en línea recta
        ///   con la velocidad dada; el objeto se destruye a los dos segundos.</summary>
        public static void FuegoQueSeAlejaYa(Vector3 desde, Vector3 dir, float velocidad)
        {
            // Volar moves the object every frame, and FuegoQueSeAleja hangs the looping source on
            // it. Destroying it at 2 s leaves time for Apagar's 1.5 s fade to finish.
            var vuela = new GameObject("MT_FuegoVueloSonido");
            vuela.transform.position = desde;
            vuela.AddComponent<Volar>().Vel = dir.normalized * velocidad;
            FuegoQueSeAleja(vuela);
            Object.Destroy(vuela, 2f);
        }

        /// <summary>Va detrás del proyectil, se apaga en segundo y medio y acaba destruyéndose.
        ///   Sin sonido de hoguera suena un disparo en su lugar.</summary>
        public static void FuegoQueSeAleja(GameObject proyectil)
        {
            object clip = FuegoDelJuego();
            if (proyectil == null || clip == null || TSource == null)
            {
                // Fallback when there is no fire clip or audio type: a type 5 shot at full volume
                // at the projectile's position.
                if (proyectil != null) Disparo(proyectil.transform.position, 5, 1f);
                return;
            }
            try
            {
                // Created as a child of the projectile, so it follows the projectile and is
                // destroyed along with it.
                var go = new GameObject("MT_FuegoVuela");
                go.transform.SetParent(proyectil.transform, false);
                Component src = go.AddComponent(TSource);
                Poner(src, "clip", clip);
                Poner(src, "loop", true);
                Poner(src, "spatialBlend", 1f);
                Poner(src, "minDistance", 3f);
                Poner(src, "maxDistance", 45f);
                Poner(src, "pitch", 1.25f);
                Poner(src, "volume", 0.9f * MTMagiaPlugin.ZumbidoVolumen.Value);
                if (AudioMan.instance != null) Poner(src, "outputAudioMixerGroup", AudioMan.instance.m_ambientMixer);
                TSource.GetMethod("Play", System.Type.EmptyTypes)?.Invoke(src, null);
                // Apagar lowers the volume linearly from 0.9 times the setting to zero over 1.5 s,
                // then destroys this child object.
                var apaga = go.AddComponent<Apagar>();
                apaga.Fuente = src;
            }
            catch (System.Exception e) { MTMagiaPlugin.Log.LogWarning("Fuego que se aleja: " + e.Message); }
        }

        /// <summary>Crepitación de hoguera hecha a mano, de un segundo, con variantes;
        ///   se usa cuando no hay sonido de fuego del juego o se pide otra variante.</summary>
        private static object CrearFuego(int variante)
        {
            // One second at 44100 Hz mono gives 44100 samples. The fixed seed 23 makes each
            // variant produce the same waveform every time.
            float dur = 1f;
            int n = (int)(44100 * dur);
            float[] data = new float[n];
            var rnd = new System.Random(23);
            float suave = 0f, viento = 0f;
            for (int i = 0; i < n; i++)
            {
                float x = i / 44100f;
                float white = (float)(rnd.NextDouble() * 2 - 1);
                // Two cascaded one-pole low-pass filters with coefficient 0.05: suave follows the
                // white noise and viento follows suave, which leaves a darker rumble.
                suave += (white - suave) * 0.05f;
                viento += (suave - viento) * 0.05f;
                // La crepitación: modulaciones a varias frecuencias y chasquidos al azar por encima.
                float crepi = 0.7f + 0.3f * Mathf.Sin(6 * Mathf.PI * x) * Mathf.Sin(10 * Mathf.PI * x);
                // Random spikes of up to ±1.5 occur with a per-sample chance of 0.012 for variant
                // 2 and 0.0015 otherwise. Variants 3 and 4 do not add them.
                float chasco = rnd.NextDouble() < (variante == 2 ? 0.012f : 0.0015f) ? (float)(rnd.NextDouble()*2-1) * 1.5f : 0f;
                switch (variante)
                {
                    case 2: data[i] = (viento * 2.5f * crepi + chasco) * 0.6f; break;   // soplete seco
                    case 3: data[i] = ((white - suave) * 0.35f + viento * 1.5f) * (0.9f + 0.1f * crepi) * 0.6f; break;  // llama azul
                    case 4: float tono = Mathf.Sin(2 * Mathf.PI * 180 * x + 2 * Mathf.Sin(14 * Mathf.PI * x)) * 0.35f
                                       + Mathf.Sin(2 * Mathf.PI * 360 * x) * 0.12f;       // helada: frío, un zumbido
                           data[i] = (tono + viento * 2f * crepi) * 0.55f; break;
                    default:             data[i] = (viento * 5f * crepi + chasco) * 0.55f; break;       // 1 fuego de campamento
                }
            }
            // AudioClip.Create(name, sample count, 1 channel, 44100 Hz, no streaming) is called
            // through reflection, then SetData writes the samples starting at offset 0.
            var clip = TClip.GetMethod("Create", new System.Type[] {typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool)})
                .Invoke(null, new object[] {"MT_ZumbidoFuego" + variante, n, 1, 44100, false});
            TClip.GetMethod("SetData", new System.Type[] {typeof(float[]), typeof(int)})?.Invoke(clip, new object[] {data, 0});
            return clip;
        }

        /// <summary>Sonido de disparo corto en un punto; el objeto se destruye al segundo.</summary>
        public static void Disparo(Vector3 pos, int tipo = 2, float volumen = 1f)
        {
            if (TSource == null || TClip == null) return;
            try
            {
                var go = new GameObject("MT_SonidoDisparo");
                go.transform.position = pos;
                Component src = go.AddComponent(TSource);
                // Only types 2 and 5 to 12 have clips; any other value becomes 2, so for example 3
                // or 13 plays type 2.
                if (tipo < 2 || tipo > 12 || (tipo > 2 && tipo < 5)) tipo = 2;
                // Each type's clip is built on first use and then kept in _clipsDisparo.
                Poner(src, "clip", _clipsDisparo[tipo] ?? (_clipsDisparo[tipo] = CrearDisparo(tipo)));
                Poner(src, "spatialBlend", 0.85f);  // casi posicional
                Poner(src, "minDistance", 2f);
                Poner(src, "maxDistance", 35f);
                Poner(src, "volume", 0.7f * volumen * MTMagiaPlugin.ZumbidoVolumen.Value);
                // Algo de variación de pitch para que dos disparos seguidos no suenen idénticos.
                Poner(src, "pitch", Random.Range(0.92f, 1.08f));
                if (AudioMan.instance != null) Poner(src, "outputAudioMixerGroup", AudioMan.instance.m_ambientMixer);
                TSource.GetMethod("Play", System.Type.EmptyTypes)?.Invoke(src, null);
                // Destroyed after 1 s, which is longer than the longest clip (0.7 s).
                Object.Destroy(go, 1f);
            }
            catch (System.Exception e) { MTMagiaPlugin.Log.LogWarning("Sonido de disparo: " + e.Message); }
        }

        /// <summary>Clips de disparo ya creados, por tipo (2 y de 5 a 12).</summary>
        private static readonly object[] _clipsDisparo = new object[13];

        /// <summary>
        /// Builds the one-shot clips. Duration by type is 0.7 s for 6, 0.6 s for 9, 0.55 s for 11,
        /// 0.3 s for 7, 0.25 s for 10, and 0.45 s otherwise; type 6 therefore has 30870 samples.
        /// The fixed seed 11 makes each type repeatable.
        /// </summary>
        private static object CrearDisparo(int tipo)
        {
            float dur = tipo == 6 ? 0.7f : tipo == 10 ? 0.25f : tipo == 11 ? 0.55f : tipo == 9 ? 0.6f : tipo == 7 ? 0.3f : 0.45f;
            int n = (int)(44100 * dur);
            float[] data = new float[n];
            var rnd = new System.Random(11);
            float suave = 0f, viento = 0f, phase = 0f, chor = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                float white = (float)(rnd.NextDouble() * 2 - 1);
                // The filter coefficient slides from 0.45 down to 0.04 across the clip, so the
                // noise starts bright and darkens.
                float k = Mathf.Lerp(0.45f, 0.04f, t);              // barrido inicial
                suave += (white - suave) * k;
                viento += (suave - viento) * k;
                // Shared envelope: it rises linearly over the first 4% (t*25) and then decays as
                // (1-t)^1.6. Types 6 and 7 use their own exponential decay instead.
                float env = Mathf.Min(1f, t * 25f) * Mathf.Pow(1f - t, 1.6f);
                float x = i / 44100f;
                switch (tipo)
                {
                    // Type 5 adds an extra filter step on top of the sweep, plus rare random
                    // spikes that shrink toward the end.
                    case 5: suave += (white - suave) * 0.06f;
                            float crepitar = rnd.NextDouble() < 0.004 ? (float)(rnd.NextDouble()*2-1) * 3f : 0f;
                            data[i] = (suave * 3f + crepitar*(1f-t)) * env * 1.4f; break;                  // fuego
                    case 6: float bronce = Mathf.Sin(2*Mathf.PI * 1760 * x) + 0.6f * Mathf.Sin(2*Mathf.PI * 2637 * x)
                                         + 0.4f * Mathf.Sin(2*Mathf.PI * 3520 * x);
                            data[i] = (bronce * 0.35f + (white - suave) * 0.15f) * Mathf.Exp(-t * 6f) * Mathf.Min(1f, t*80f); break;    // campana
                    case 7: float f7 = Mathf.Lerp(140f, 45f, t);
                            data[i] = (Mathf.Sin(2*Mathf.PI * f7 * x) * 0.9f + suave*1.2f) * Mathf.Exp(-t*7f) * Mathf.Min(1f, t*200f); break;  // grave seco
                    case 8: float f8 = Mathf.Lerp(2400f, 300f, t);                       // telefax
                            data[i] = (Mathf.Sign(Mathf.Sin(2*Mathf.PI * f8 * x)) * 0.25f + white * 0.25f * (1 - t)) * env; break;
                    default:
                            // Types 2, 9, 10, 11 and 12 land here. The tone sweeps 600→110 Hz for
                            // 9, 1500→600 Hz for 10, and 950→220 Hz for the rest; chillido sets
                            // how much slow noise is mixed in, and type 12 has none.
                            float f = tipo == 9 ? 600f : tipo == 10 ? 1500f : 950f;
                            float fin = tipo == 9 ? 110f : tipo == 10 ? 600f : 220f;
                            float chillido = tipo == 12 ? 0f : tipo == 9 ? 3f : tipo == 10 ? 1.5f : 2.5f;
                            float nivel = t;
                            // For type 11, nivel ramps from 0 to 1 over the first 40% and then
                            // restarts from 0 over the remaining 60%, so the sweep plays twice.
                            if (tipo == 11) nivel = t < 0.4f ? t/0.4f : (t-0.4f)/0.6f;   // 11: dos tramos
                            // Phase is accumulated one sample at a time, so the changing frequency
                            // does not make the waveform jump.
                            phase += 2f * Mathf.PI * Mathf.Lerp(f, fin, Mathf.Pow(nivel, 0.7f)) / 44100f;
                            float tono = Mathf.Sin(phase) + 0.3f * Mathf.Sin(phase * 2f);
                            chor += (white - chor) * 0.015f;
                            // a rises from 0 to 1 at nivel≈0.43, is back at 0 by nivel≈0.87, and
                            // stays at 0 after that. It is squared when the sample is written.
                            float a = Mathf.Sin(Mathf.PI * Mathf.Min(1f, nivel*1.15f));
                            if (tipo == 11 && t < 0.4f) a *= 0.6f;     // 11: el principio del aire, suave
                            data[i] = (tono * 0.42f + chor * chillido) * a * a;
                            break;
                }
            }
            var clip = TClip.GetMethod("Create", new System.Type[] {typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool)})
                .Invoke(null, new object[] {"MT_Disparo" + tipo, n, 1, 44100, false});
            TClip.GetMethod("SetData", new System.Type[] {typeof(float[]), typeof(int)})?.Invoke(clip, new object[] {data, 0});
            return clip;
        }

        /// <summary>
        /// Sets a public property by name through reflection. If the property does not exist,
        /// nothing happens.
        /// </summary>
        private static void Poner(object o, string prop, object valor)
        {
            var pi = o.GetType().GetProperty(prop);
            pi?.SetValue(o, valor, null);
        }

        /// <summary>
        /// The looping source starts playing at volume 0, so Update only has to change the clip,
        /// volume and pitch. If this fails, _src is null and Update runs only the fade timer and
        /// self-destruction.
        /// </summary>
        private void Awake()
        {
            try
            {
                _src = gameObject.AddComponent(TSource);
                Poner(_src, "loop", true);
                Poner(_src, "spatialBlend", 0.8f);  // casi 3D
                Poner(_src, "minDistance", 2f);
                Poner(_src, "maxDistance", 25f);
                Poner(_src, "volume", 0f);
                if (AudioMan.instance != null) Poner(_src, "outputAudioMixerGroup", AudioMan.instance.m_ambientMixer);
                TSource.GetMethod("Play", System.Type.EmptyTypes)?.Invoke(_src, null);
            }
            catch (System.Exception e) { MTMagiaPlugin.Log.LogWarning("Zumbido de carga: " + e.Message); _src = null; }
        }

        private void Update()
        {
            bool cargando = Time.time < _hasta;
            // Fuego: de 0,55 a 0,95; carga: de 0 a 0,65.
            float meta = !cargando ? 0f
                : _clase == 2 ? Mathf.Lerp(0.55f, 0.95f, _calor)
                : Mathf.Lerp(0f, 0.65f, Mathf.Pow(_calor, 0.8f));
            // The volume moves toward its target at 12 per second while charging and 3 per second
            // afterwards; fading from 0.65 to 0 takes about 0.22 s.
            _vol = Mathf.MoveTowards(_vol, meta, Time.deltaTime * (cargando ? 12f : 3f));

            if (_src != null)
            {
                int fuego = MTMagiaPlugin.ZumbidoFuego.Value;
                // The hum uses variant 1 if ZumbidoTipo > 0. Fire uses 1 + min(ZumbidoFuego, 5),
                // so settings 1 to 4 give variants 2 to 5, and 5 or more give variant 6.
                int tipoVar = _clase == 1
                    ? (MTMagiaPlugin.ZumbidoTipo.Value > 0 ? 1 : 0)
                    : (fuego > 0 ? 1 + Mathf.Min(fuego, 5) : 0);
                // The clip is replaced and restarted only when the variant changes, so the loop
                // does not restart every frame.
                if (tipoVar > 0 && tipoVar != _tipo)
                {
                    _tipo = tipoVar;
                    Poner(_src, "clip", _clips[tipoVar] ?? (_clips[tipoVar] = tipoVar == 6 ? FuegoDelJuego() ?? CrearFuego(1) : tipoVar >= 2 ? CrearFuego(tipoVar - 1) : Crear(tipoVar)));
                    _src.GetType().GetMethod("Play", System.Type.EmptyTypes)?.Invoke(_src, null);
                }
                // Variant 0 means the setting is off, so the volume is held at zero and the object
                // can be destroyed.
                if (tipoVar <= 0) _vol = 0f;
                Poner(_src, "volume", _vol * MTMagiaPlugin.ZumbidoVolumen.Value);
                // Carga: de 100 a 1800 Hz sobre 360, a la mitad; fuego: de 0,8 a 1,5.
                float hz = Mathf.Lerp(100f, 1800f, _calor) / 360f;
                Poner(_src, "pitch", _clase == 2 ? Mathf.Lerp(0.8f, 1.5f, _calor) : Mathf.Clamp(hz * 3f/6f, 0.12f, 3f));
            }

            // Once the deadline has passed and the volume is zero, the object is destroyed and
            // _inst is cleared, so the next Sonar call builds a fresh hum.
            if (!cargando && _vol <= 0f) { Object.Destroy(gameObject); _inst = null; }
        }

        /// <summary>El zumbido de carga hecho a mano: ruido filtrado y un tono de 110 Hz
        ///   con un pulso lento; el pitch de la fuente lo sube mientras se carga.</summary>
        private static object Crear(int tipo)
        {
            // One second with seed 7. The 110 Hz tone and the sin² pulse (six swells per second)
            // both complete whole cycles in the clip, so neither jumps at the loop point.
            float dur = 1f;
            int n = (int)(44100 * dur);
            float[] data = new float[n];
            var rnd = new System.Random(7);
            float suave = 0f;
            for (int i = 0; i < n; i++)
            {
                float x = i / 44100f;
                float white = (float)(rnd.NextDouble() * 2 - 1);
                suave += (white - suave) * 0.08f;
                float env = 0.35f + 0.65f * Mathf.Pow(Mathf.Sin(6 * Mathf.PI * x), 2);
                float tono = Mathf.Sin(2 * Mathf.PI * 110 * x) * 0.25f;
                data[i] = (suave * 2.2f + tono) * env * 0.6f;
            }
            var clip = TClip.GetMethod("Create", new System.Type[] {typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool)})
                .Invoke(null, new object[] {"MT_ZumbidoPiedra" + tipo, n, 1, 44100, false});
            TClip.GetMethod("SetData", new System.Type[] {typeof(float[]), typeof(int)})?.Invoke(clip, new object[] {data, 0});
            return clip;
        }

        /// <summary>Un fuego que vuela: se aleja a la velocidad dada, para que se oiga
        ///   ir recto en vez de estar pegado al lanzador.</summary>
        private class Volar : MonoBehaviour
        {
            /// <summary>
            /// Velocity in world units per second, added each frame scaled by deltaTime.
            /// </summary>
            public Vector3 Vel;
            private void Update() { transform.position += Vel * Time.deltaTime; }
        }

        private class Apagar : MonoBehaviour
        {
            public Component Fuente;
            private float _t;
            private void Update()
            {
                _t += Time.deltaTime;
                // k falls linearly from 1 to 0 over 1.5 s; at 0.75 s the volume is 0.45 times the
                // setting.
                float k = Mathf.Clamp01(1f - _t / 1.5f);
                if (Fuente != null) ZumbidoCarga.Poner(Fuente, "volume", 0.9f * k * MTMagiaPlugin.ZumbidoVolumen.Value);
                if (_t >= 1.5f) Object.Destroy(gameObject);
            }
        }
    }
}
