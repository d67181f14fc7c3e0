/*
 * Plays a synthesized murmuring voice over every player who is reciting or channelling. Each
 * frame, Update writes the local player's state as a 0/1 integer in that player's ZDO and reads
 * the same key back for each player. Players with the flag get a looping 3D AudioSource attached
 * and faded in. The others are faded out. The looping clips are built once per voice (man or
 * woman) by mixing two Sintetizar passes that use different Estilo presets. The clips are cached
 * in static fields until Recrear clears them.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// Murmullo de quien recita o canaliza: se marca en el ZDO del jugador y cada cliente
    /// reproduce, sobre cada jugador marcado, una voz sintetizada (hombre o mujer).
    /// </summary>
    public class MurmulloMagia : MonoBehaviour
    {
        /// <summary>
        /// The ZDO is keyed by the stable hash of this string, so every client reads and writes the
        /// same entry.
        /// </summary>
        private const string ClaveRed = "mt_murmullo";
        /// <summary>
        /// The peak amplitude that Mezclar scales the final mixed clip to.
        /// </summary>
        private const float Volumen = 0.45f;

        private static readonly int Hash = ClaveRed.GetStableHashCode();
        /// <summary>
        /// Reads VisEquipment's private m_modelIndex field through Harmony; EsMujer treats value 1
        /// as a woman's voice.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> Modelo = AccessTools.FieldRefAccess<VisEquipment, int>("m_modelIndex");

        private static AudioClip _hombre;
        private static AudioClip _mujer;

        /// <summary>
        /// The last value this client wrote successfully to its own ZDO, so the ZDO is only written
        /// when the state changes.
        /// </summary>
        private bool _marcado;
        /// <summary>
        /// One reusable AudioSource per player; sources that fade out stay here and are restarted
        /// when that player recites again.
        /// </summary>
        private readonly Dictionary<Player, AudioSource> _fuentes = new Dictionary<Player, AudioSource>();
        /// <summary>
        /// Scratch list of keys to drop after enumerating _fuentes, because removing entries while
        /// enumerating a Dictionary throws.
        /// </summary>
        private readonly List<Player> _quitar = new List<Player>();

        /// <summary>
        /// Lighter preset: bright, with a pitched-up octave layer mixed at 0.3 and heavy reverb;
        /// its pitch factor is 1.1.
        /// </summary>
        private static readonly Estilo Etereo = new Estilo
        {
            Nombre = "ethereal", Voz = 0.6f, Aire = 0.4f, SilabaMin = 0.45f, SilabaVar = 0.3f, Pausa = 0.05f,
            Tono = 1.1f, Vibrato = 0.02f, Octava = 2f, OctavaMezcla = 0.3f, Brillo = 0.45f, Reverb = 0.7f
        };

        /// <summary>
        /// Humming preset: fixed formants, a low drone and a swept formant pair, pitched down to
        /// 0.95.
        /// </summary>
        private static readonly Estilo Mana = new Estilo
        {
            Nombre = "mana resonance", Voz = 0.5f, Aire = 0.25f, SilabaMin = 0.6f, SilabaVar = 0.4f, Pausa = 0.04f,
            Tono = 0.95f, Vibrato = 0.02f, Dron = 0.45f, Brillo = 0.4f, Barrido = 0.8f, Reverb = 0.7f, Tarareo = true
        };

        // Formantes (F1, F2) de las vocales a, e, i, o, u
        private static readonly float[,] Formantes = new float[,]
        {
            { 730f, 1090f }, { 530f, 1840f }, { 300f, 2200f }, { 570f, 840f }, { 320f, 870f }
        };

        private void Update()
        {
            // Recitation counts only while the local player is alive and Caster reports reciting
            // or has an active channel.
            Player local = Player.m_localPlayer;
            bool recitando = local != null && !local.IsDead() && (Caster.IsReciting || Caster.Canalizando != null);

            if (local != null && recitando != _marcado)
            {
                ZNetView nview = local.GetComponent<ZNetView>();
                // Only the owner may write its ZDO. _marcado is updated only after a successful
                // write, so a failed attempt is retried on the next frame.
                if (nview != null && nview.IsValid() && nview.IsOwner())
                {
                    nview.GetZDO().Set(Hash, recitando ? 1 : 0, false);
                    _marcado = recitando;
                }
            }

            // If the voice setting is missing, Auto is used, which picks the voice from the
            // player's model.
            Voz voz = MTMagiaPlugin.VozMurmullo != null ? (Voz)MTMagiaPlugin.VozMurmullo.Value : Voz.Auto;

            foreach (Player jugador in Player.GetAllPlayers())
            {
                if (jugador == null) continue;

                ZNetView nview = jugador.GetComponent<ZNetView>();
                // A player is voiced only when the setting is not Off, the player is alive and the
                // player's ZDO carries the flag.
                bool suena = voz != Voz.Apagado && nview != null && nview.IsValid()
                             && nview.GetZDO().GetInt(Hash, 0) == 1 && !jugador.IsDead();

                AudioSource fuente;
                _fuentes.TryGetValue(jugador, out fuente);

                if (!suena)
                {
                    if (fuente != null) Apagar(fuente);
                    continue;
                }

                if (fuente == null)
                {
                    // Sources are created lazily on a player's first recitation and kept
                    // afterwards.
                    _fuentes[jugador] = fuente = Crear(jugador);
                }

                AudioClip clip = Clip(EsMujer(jugador, voz));
                // Reassigning only on a change keeps a playing source from being reset each frame.
                if (fuente.clip != clip)
                {
                    fuente.clip = clip;
                }
                // Fades toward the configured volume at 1.5 units per second, so going from 0 to
                // 0.45 takes about 0.3 s.
                fuente.volume = Mathf.MoveTowards(fuente.volume, MTMagiaPlugin.VolumenMurmullo.Value, Time.deltaTime * 1.5f);
                if (!fuente.isPlaying)
                {
                    // Starting at a random point in the loop keeps several players reciting at
                    // once from sounding in unison.
                    fuente.time = Random.Range(0f, clip.length);
                    fuente.Play();
                }
            }

            foreach (KeyValuePair<Player, AudioSource> par in _fuentes)
            {
                // A destroyed Player or AudioSource compares equal to null in Unity, so entries
                // for players who left are collected here.
                if (par.Key == null || par.Value == null)
                {
                    _quitar.Add(par.Key);
                }
            }
            foreach (Player jugador in _quitar)
            {
                _fuentes.Remove(jugador);
            }
            _quitar.Clear();
        }

        private static void Apagar(AudioSource src)
        {
            // Fades out at 3 units per second, twice as fast as the fade-in, and stops the source
            // once it is nearly silent.
            src.volume = Mathf.MoveTowards(src.volume, 0f, Time.deltaTime * 3f);
            if (src.volume <= 0.001f && src.isPlaying)
            {
                src.Stop();
            }
        }

        private static AudioSource Crear(Player p)
        {
            GameObject go = new GameObject("MT_Murmullo");
            go.transform.SetParent(p.transform, false);
            // Sits about head height above the player. Sound is fully 3D and falls off linearly
            // from 2 m to silence at 16 m.
            go.transform.localPosition = Vector3.up * 1.6f;

            AudioSource src = go.AddComponent<AudioSource>();
            src.loop = true;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = 16f;
            src.volume = 0f;
            return src;
        }

        private bool EsMujer(Player p, Voz voz)
        {
            if (voz == Voz.Mujer) return true;
            if (voz == Voz.Hombre) return false;

            // Any exception while reading the equipment, for example from the field accessor,
            // falls back to the man's voice.
            try
            {
                VisEquipment vis = Campos.VisEquipo(p);
                return vis != null && Modelo(vis) == 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Olvida los clips para que se vuelvan a sintetizar.</summary>
        public static void Recrear()
        {
            _mujer = null;
            _hombre = null;
        }

        private static AudioClip Clip(bool mujer)
        {
            if (mujer)
            {
                if (_mujer == null)
                {
                    // The woman's voice uses a higher base pitch (212 Hz versus 112 Hz), formants
                    // raised by 16% and a different random seed.
                    _mujer = Mezclar(212f, 1.16f, 7, "MT_MurmulloMujer");
                }
                return _mujer;
            }

            if (_hombre == null)
            {
                _hombre = Mezclar(112f, 1f, 3, "MT_MurmulloHombre");
            }
            return _hombre;
        }

        private static AudioClip Mezclar(float f0, float formantes, int semilla, string nombre)
        {
            // Each preset scales the base pitch by its own Tono. For the man's voice this gives
            // 112 × 0.95 = 106.4 Hz for the resonance layer and 112 × 1.1 = 123.2 Hz for the
            // ethereal layer.
            float[] resonancia = Sintetizar(f0 * Mana.Tono, formantes, semilla, Mana);
            float[] etereo = Sintetizar(f0 * Etereo.Tono, formantes, semilla + 11, Etereo);

            int largo = Mathf.Min(resonancia.Length, etereo.Length);
            float[] mezcla = new float[largo];
            // The small starting value avoids dividing by zero if the mix is silent.
            float pico = 0.0001f;
            for (int i = 0; i < largo; i++)
            {
                mezcla[i] = resonancia[i] * 0.6f + etereo[i] * 0.5f;
                pico = Mathf.Max(pico, Mathf.Abs(mezcla[i]));
            }

            float escala = Volumen / pico;
            for (int i = 0; i < largo; i++)
            {
                mezcla[i] *= escala;
            }

            // A mono, non-streamed clip at 22050 Hz, matching the rate Sintetizar uses.
            AudioClip clip = AudioClip.Create(nombre, largo, 1, 22050, false);
            clip.SetData(mezcla, 0);
            return clip;
        }

        /// <summary>Cinco segundos de voz a 22050 Hz: sílabas con formantes, ruido de aire y efectos del estilo.</summary>
        private static float[] Sintetizar(float f0, float escalaFormantes, int semilla, Estilo est)
        {
            // 5 seconds × 22050 samples per second. Unset samples stay zero, which is how pauses
            // become silence.
            int total = 110250;
            float[] muestras = new float[total];
            // A fixed seed makes each voice come out the same every time it is synthesized.
            System.Random rnd = new System.Random(semilla);

            float fase = 0f;
            float fase2 = 0f;
            float faseOctava = 0f;

            Resonador formante1 = new Resonador();
            Resonador formante2 = new Resonador();
            Resonador soplo = new Resonador();
            Resonador formante1Ancho = new Resonador();
            Resonador octava = new Resonador();

            // Pulso glotal: media onda seno en el 40 % del ciclo, sin continua
            float Pulso(float ph) => (ph < 0.4f ? Mathf.Sin(ph / 0.4f * Mathf.PI) : 0f) - 0.25f;

            int pos = 0;
            while (pos < total)
            {
                // Humming always uses fixed formants of 250/650 Hz. Otherwise each syllable picks
                // one of the five vowels at random.
                int vocal = est.Tarareo ? 4 : rnd.Next(5);
                // Syllable length in samples. For Etereo it ranges from 22050 × 0.45 = 9922 to
                // 22050 × 0.75 = 16537.
                int largoSilaba = (int)(22050f * (est.SilabaMin + est.SilabaVar * (float)rnd.NextDouble()));
                // Each syllable's pitch varies randomly by ±8% around f0.
                float tono = f0 * (0.92f + 0.16f * (float)rnd.NextDouble());
                float fa = est.Tarareo ? 250f : Formantes[vocal, 0];
                float fb = est.Tarareo ? 650f : Formantes[vocal, 1];

                // Ajustar only changes the coefficients and keeps each resonator's past outputs,
                // so the filters run on across syllable boundaries.
                formante1.Ajustar(fa * escalaFormantes, 90f, 22050);
                formante1Ancho.Ajustar(fa * escalaFormantes, 160f, 22050);
                formante2.Ajustar(fb * escalaFormantes, 120f, 22050);
                octava.Ajustar(fa * escalaFormantes, 110f, 22050);

                if (est.Barrido > 0f)
                {
                    // The sweep value is taken once per syllable, from a sine that completes one
                    // cycle every 55125 samples. F1 is raised by the same factor that F2 is
                    // divided by.
                    float barrido = 1f + est.Barrido * 0.25f * Mathf.Sin(pos * 2f * Mathf.PI / 55125f);
                    formante1.Ajustar(fa * escalaFormantes * barrido, 90f, 22050);
                    formante2.Ajustar(fb * escalaFormantes / barrido, 120f, 22050);
                }
                soplo.Ajustar(2800f * escalaFormantes, 900f, 22050);

                for (int j = 0; j < largoSilaba && pos < total; j++, pos++)
                {
                    float avance = (float)j / largoSilaba;
                    // Linear rise over the first 15% of the syllable and fall over the last 30%.
                    // For example, at 10% progress the gain is 0.667 and at 85% it is 0.5.
                    float envolvente = Mathf.Clamp01(avance / 0.15f) * Mathf.Clamp01((1f - avance) / 0.3f);
                    float vibrato = 1f + 0.01f * Mathf.Sin(pos * 0.002f) + est.Vibrato * Mathf.Sin(34.55752f * pos / 22050f);

                    // Phase is kept in cycles from 0 to 1 and wrapped by subtracting 1, which
                    // holds as long as the step stays below one cycle per sample.
                    fase += tono * vibrato / 22050f;
                    if (fase >= 1f) fase -= 1f;
                    float pulso = Pulso(fase);

                    // A second glottal source at a multiple of the pitch. Neither preset here sets
                    // SegundaVoz, so this is off for both.
                    if (est.SegundaVoz > 0f)
                    {
                        fase2 += tono * est.SegundaVoz * vibrato / 22050f;
                        if (fase2 >= 1f) fase2 -= 1f;
                        pulso = 0.6f * pulso + 0.6f * Pulso(fase2);
                    }

                    float ruido = (float)rnd.NextDouble() * 2f - 1f;
                    float sonora = formante1.Paso(pulso) * 0.6f + formante2.Paso(pulso) * 0.4f;
                    float aire = soplo.Paso(ruido) * 0.35f + formante1Ancho.Paso(ruido) * 0.15f;

                    if (est.Octava > 0f)
                    {
                        faseOctava += tono * est.Octava * vibrato / 22050f;
                        if (faseOctava >= 1f) faseOctava -= 1f;
                        sonora += est.OctavaMezcla * octava.Paso(Pulso(faseOctava));
                    }

                    float muestra = envolvente * (sonora * est.Voz + aire * est.Aire);
                    if (est.Anillo > 0f)
                    {
                        muestra = Mathf.Lerp(muestra, muestra * Mathf.Sin(2f * Mathf.PI * est.Anillo * pos / 22050f), est.AnilloMezcla);
                    }
                    muestras[pos] = muestra;
                }

                // After each syllable, a random chance equal to Pausa inserts 0.05 to 0.15 s of
                // silence by skipping ahead.
                if (rnd.NextDouble() < est.Pausa)
                {
                    pos += (int)(22050f * (0.05f + 0.1f * (float)rnd.NextDouble()));
                }
            }

            if (est.Dron > 0f)
            {
                for (int n = 0; n < total; n++)
                {
                    float seg = n / 22050f;
                    // The drone adds two sines at 0.5 and 0.75 times f0, with an amplitude that
                    // pulses slowly between 0.5 and 1.
                    float pulsacion = 0.75f + 0.25f * Mathf.Sin(2.5132742f * seg);
                    muestras[n] += est.Dron * 0.12f * pulsacion
                                   * (Mathf.Sin(2f * Mathf.PI * f0 * 0.5f * seg) + 0.6f * Mathf.Sin(2f * Mathf.PI * f0 * 0.75f * seg));
                }
            }

            if (est.Brillo > 0f)
            {
                float[] intervalos = new float[] { 1f, 1.125f, 1.25f, 1.5f, 1.667f, 2f };
                // Number of sparkles. With Brillo 0.45 this is (int)6.75 + 1 = 7.
                int destellos = (int)(15f * est.Brillo) + 1;
                for (int q = 0; q < destellos; q++)
                {
                    int inicio = rnd.Next(total);
                    float frec = f0 * 8f * intervalos[rnd.Next(intervalos.Length)];
                    int duracion = (int)(22050f * (0.4f + 0.5f * (float)rnd.NextDouble()));
                    for (int j = 0; j < duracion; j++)
                    {
                        float seg = j / 22050f;
                        float caida = Mathf.Exp(-seg * 6f);
                        // Indices wrap around the buffer, so a sparkle that starts near the end
                        // continues at the start, which the looping clip plays right after.
                        int idx = (inicio + j) % total;
                        muestras[idx] += est.Brillo * 0.08f * caida
                                         * (Mathf.Sin(2f * Mathf.PI * frec * seg) + 0.3f * Mathf.Sin(2f * Mathf.PI * frec * 2.76f * seg));
                    }
                }
            }

            if (est.Reverb > 0f)
            {
                int[] retardos = new int[] { 815, 1565, 2491, 3814 };
                for (int pasada = 0; pasada < 2; pasada++)
                {
                    foreach (int retardo in retardos)
                    {
                        for (int n = 0; n < total; n++)
                        {
                            // This works in place, so each pass feeds already-reverberated samples
                            // back in. The wraparound index carries the tail onto the start of the
                            // loop.
                            muestras[n] += muestras[(n - retardo + total) % total] * est.Reverb * 0.22f;
                        }
                    }
                }
            }

            if (est.Eco > 0f)
            {
                int retardo = 2646;
                // Running backwards means each sample adds an earlier sample that has not yet been
                // echoed, which gives a single echo rather than a feedback chain.
                for (int n = total - 1; n >= retardo; n--)
                {
                    muestras[n] += muestras[n - retardo] * est.Eco;
                }
            }

            float pico = 0.0001f;
            for (int n = 0; n < total; n++)
            {
                pico = Mathf.Max(pico, Mathf.Abs(muestras[n]));
            }

            // Normaliza y suaviza entrada y salida para que el bucle no chasquee
            int rampa = 1102;
            for (int n = 0; n < total; n++)
            {
                // Each preset's output is normalized to a 0.5 peak before Mezclar mixes and
                // rescales the two layers.
                float ganancia = 0.5f / pico;
                if (n < rampa)
                {
                    // Linear fades over 1102 samples at each end. Halfway through the ramp, at n =
                    // 551, the gain is halved.
                    ganancia *= (float)n / rampa;
                }
                if (n > total - rampa)
                {
                    ganancia *= (float)(total - n) / rampa;
                }
                muestras[n] *= ganancia;
            }
            return muestras;
        }

        /// <summary>
        /// Any numeric field left at zero disables its effect, because every effect checks for a
        /// value above 0. Tono defaults to 1, which leaves the pitch unchanged.
        /// </summary>
        private sealed class Estilo
        {
            public string Nombre;
            public float Voz;
            public float Aire;
            public float SilabaMin;
            public float SilabaVar;
            public float Pausa;
            public float Vibrato;
            public float SegundaVoz;
            public float Eco;
            public float Dron;
            public float Brillo;
            public float Anillo;
            public float AnilloMezcla;
            public float Octava;
            public float OctavaMezcla;
            public float Barrido;
            public float Reverb;
            public bool Tarareo;
            public float Tono = 1f;
        }

        /// <summary>Resonador de dos polos.</summary>
        private sealed class Resonador
        {
            private float _a1;
            private float _a2;
            private float _g;
            private float _y1;
            private float _y2;

            public void Ajustar(float centro, float ancho, int frecuencia)
            {
                // Pole radius derived from the bandwidth. For 90 Hz at 22050 Hz, r ≈ 0.9873. The
                // gain 1 − r scales the input down as the resonance becomes narrower.
                float r = Mathf.Exp(-Mathf.PI * ancho / frecuencia);
                _a1 = 2f * r * Mathf.Cos(2f * Mathf.PI * centro / frecuencia);
                _a2 = -r * r;
                _g = 1f - r;
            }

            public float Paso(float x)
            {
                // Two-pole recursion that uses the previous two outputs, which are kept between
                // calls.
                float y = _g * x + _a1 * _y1 + _a2 * _y2;
                _y2 = _y1;
                _y1 = y;
                return y;
            }
        }

        /// <summary>
        /// Numeric values match the integer read from the voice setting in Update.
        /// </summary>
        public enum Voz
        {
            Auto = 0,
            Hombre = 1,
            Mujer = 2,
            Apagado = 3,
        }
    }
}
