// Stand-in for Valheim's Talker (assembly_valheim): the kinds of chat message a character says.
using UnityEngine;

/// <summary>
/// Only the enum here; the game's Talker also has members.
/// </summary>
public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}
