// Stand-in for Valheim's RuneStone (assembly_valheim): a standing stone whose runes the player reads (its text shows on screen).
using System.Runtime.CompilerServices;
using UnityEngine;

public class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Rune stone";
    public string m_text = "";

    public string GetHoverText() => m_name + "\n[E] Read";

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Player p = character as Player;
        // This stub shows the text as a centre message, whereas the game opens it in its text
        // viewer.
        if (p != null) p.Message(MessageHud.MessageType.Center, string.IsNullOrEmpty(m_text) ? m_name : m_text);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
