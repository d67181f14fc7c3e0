// Stand-in for Valheim's MessageHud (assembly_valheim): centre and top-left messages; each one is printed to
// standard output as it is shown ("[Center] text", "[TopLeft] text").
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    // Room each unlock message takes in the queue, and the queue's message objects.
    public int m_maxUnlockMsgSpace = 110;
    private System.Collections.Generic.List<GameObject> m_unlockMessages = new System.Collections.Generic.List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (string.IsNullOrEmpty(text))
            return;
        string texto = Localization.instance.Localize(text);
        if (amount > 1)
            texto += " x" + amount;
        // Only printed here; the game shows it on screen.
        System.Console.WriteLine("[" + type + "] " + texto);
    }
}
