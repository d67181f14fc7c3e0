// Stand-in for Valheim's Chat (assembly_valheim): chat lines and speech bubbles over characters; each one is
// printed to standard output as it appears ("[Chat] name: text"). The chat input is never focused.
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;

    private bool m_hasFocus;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public bool HasFocus() => m_hasFocus;

    // A bubble over a character; shown only to a player within cullDistance of it.
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        if (talker == null || string.IsNullOrEmpty(text))
            return;
        Player yo = Player.m_localPlayer;
        if (yo != null && Vector3.Distance(yo.transform.position, talker.transform.position) > cullDistance)
            return;
        Imprimir(topic, text);
    }

    // A line in the chat window.
    public void AddString(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;
        Imprimir("", text);
    }

    // What the local player says.
    public void SendText(Talker.Type type, string text)
    {
        Player yo = Player.m_localPlayer;
        if (yo == null || string.IsNullOrEmpty(text))
            return;
        Imprimir(yo.GetPlayerName(), text);
    }

    private static void Imprimir(string nombre, string texto)
    {
        Localization loc = Localization.instance;
        string quien = string.IsNullOrEmpty(nombre) ? "" : loc.Localize(nombre) + ": ";
        System.Console.WriteLine("[Chat] " + quien + loc.Localize(texto));
    }
}
