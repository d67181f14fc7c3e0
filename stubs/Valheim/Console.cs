// Stand-in for Valheim's Console (assembly_valheim): the F5 console; Print writes to standard output.
using UnityEngine;

public class Console : Terminal
{
    private static Console m_instance;
    private bool m_visible;

    public static Console instance => m_instance;

    protected override void Awake()
    {
        base.Awake();
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    // F5 opens and closes the console window; Escape closes it.
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5))
            m_visible = !m_visible;
        else if (m_visible && Input.GetKeyDown(KeyCode.Escape))
            m_visible = false;
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.m_visible;
    }

    public void Print(string text)
    {
        AddString(text);
    }
}
