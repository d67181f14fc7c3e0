// Stand-in for Unity's AudioSource (UnityEngine.AudioModule): keeps clip and settings; Play/Stop keep the state (playing lasts the clip's length); no sound.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        private bool m_sonando;
        private float m_inicio;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Último clip lanzado con PlayOneShot y su volumen.

        // Segundos desde Play (tiempo real, como el audio).
        public float time
        {
            get { return isPlaying ? Transcurrido() : 0f; }
            set { m_inicio = Time.unscaledTime - Mathf.Max(0f, value) / Mathf.Max(0.0001f, Mathf.Abs(pitch)); }
        }

        private float Transcurrido() { return (Time.unscaledTime - m_inicio) * Mathf.Abs(pitch); }

        public bool isPlaying
        {
            get
            {
                if (!m_sonando || clip == null) return false;
                if (loop) return true;
                if (Transcurrido() < clip.length) return true;
                m_sonando = false;
                return false;
            }
        }

        // playOnAwake: suena al activarse si ya tiene clip.
        private void OnEnable()
        {
            if (playOnAwake && clip != null) Play();
        }

        public void Play()
        {
            if (clip == null) return;
            m_sonando = true;
            m_inicio = Time.unscaledTime;
        }

        public void Stop() { m_sonando = false; }

        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
        }
    }
}
