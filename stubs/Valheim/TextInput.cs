// Stand-in for Valheim's TextInput (assembly_valheim): the dialog for typing a text (signs, tags).
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;

    private void Awake()
    {
        instance = this;
        if (m_panel != null)
            m_panel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// Only Escape is handled here, and it only hides the panel; unlike the game's dialog, no text
    /// is typed or submitted.
    /// </summary>
    private void Update()
    {
        if (IsVisible() && ZInput.GetKeyDown(KeyCode.Escape))
            Hide();
    }

    public void Hide()
    {
        if (m_panel != null)
            m_panel.SetActive(false);
    }

    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeSelf;
}
