// Stand-in for Valheim's ZSFX (assembly_valheim): a sound effect object with its clips (played silently).
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
}
