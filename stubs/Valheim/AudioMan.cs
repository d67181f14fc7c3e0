// Stand-in for Valheim's AudioMan (assembly_valheim): the game's audio manager and its mixer groups.
using UnityEngine;
using UnityEngine.Audio;

public class AudioMan : MonoBehaviour
{
    private static AudioMan m_instance;

    public AudioMixerGroup m_ambientMixer;
    public AudioMixerGroup m_masterMixer;

    public static AudioMan instance => m_instance;

    private void Awake()
    {
        m_instance = this;
        if (m_ambientMixer == null) m_ambientMixer = new AudioMixerGroup { name = "Ambient" };
        if (m_masterMixer == null) m_masterMixer = new AudioMixerGroup { name = "Master" };
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }
}
