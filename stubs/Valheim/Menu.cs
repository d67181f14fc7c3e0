// Stand-in for Valheim's Menu (assembly_valheim): the Esc game menu; Escape opens it when nothing else is open,
// and closes it.
using UnityEngine;

public class Menu : MonoBehaviour
{
    private static Menu m_instance;
    public static Menu instance => m_instance;

    public GameObject m_root;

    private void Awake()
    {
        m_instance = this;
        if (m_root != null)
            m_root.SetActive(false);
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape))
            return;
        if (IsVisible())
            Hide();
        else if (!InventoryGui.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible() && !TextInput.IsVisible() && !Console.IsVisible())
            Show();
    }

    public void Show()
    {
        if (m_root != null)
            m_root.SetActive(true);
    }

    public void Hide()
    {
        if (m_root != null)
            m_root.SetActive(false);
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_root != null && m_instance.m_root.activeSelf;
}
