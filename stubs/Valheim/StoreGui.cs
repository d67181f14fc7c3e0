// Stand-in for Valheim's StoreGui (assembly_valheim): a trader's shop window.
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    private static StoreGui m_instance;
    public static StoreGui instance => m_instance;

    public GameObject m_rootPanel;

    private void Awake()
    {
        m_instance = this;
        if (m_rootPanel != null)
            m_rootPanel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    private void Update()
    {
        if (IsVisible() && ZInput.GetKeyDown(KeyCode.Escape))
            Hide();
    }

    public void Hide()
    {
        if (m_rootPanel != null)
            m_rootPanel.SetActive(false);
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_rootPanel != null && m_instance.m_rootPanel.activeSelf;

    // The trader whose shop is open.
    private Trader m_trader;

    public void Show(Trader trader)
    {
        m_trader = trader;
        if (m_rootPanel != null)
            m_rootPanel.SetActive(true);
    }
}
