// Stand-in for Valheim's KeyHints (assembly_valheim): the key hints at the bottom of the screen; the combat hints show while
// the player is in the world with no inventory open. UpdateHints runs each frame (patched by MT HUD).
using System.Runtime.CompilerServices;
using UnityEngine;

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;

    public GameObject m_combatHints;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void Update()
    {
        UpdateHints();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        bool ver = player != null && !player.IsDead() && !InventoryGui.IsVisible();
        if (m_combatHints != null && m_combatHints.activeSelf != ver)
            m_combatHints.SetActive(ver);
    }
}
