// Stand-in for Unity's AudioClip (UnityEngine.AudioModule): keeps its samples, channels and frequency; plays nothing.
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private float[] m_muestras = new float[0];
        private int m_muestrasPorCanal;
        private int m_canales = 1;
        private int m_frecuencia = 44100;

        public int channels { get { return m_canales; } }
        public int frequency { get { return m_frecuencia; } }
        public float length { get { return m_frecuencia > 0 ? (float)m_muestrasPorCanal / m_frecuencia : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name,
                m_muestrasPorCanal = lengthSamples,
                m_canales = channels,
                m_frecuencia = frequency,
                m_muestras = new float[lengthSamples * channels]
            };
        }

        // offsetSamples cuenta muestras por canal; los datos van intercalados por canal.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || m_muestras.Length == 0) return false;
            int inicio = offsetSamples * m_canales;
            for (int i = 0; i < data.Length; i++) m_muestras[(inicio + i) % m_muestras.Length] = data[i];
            return true;
        }

    }
}
