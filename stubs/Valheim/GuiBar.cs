// Stand-in for Valheim's GuiBar (assembly_valheim): a UI bar whose fill (m_bar) is m_width wide at full value.
using UnityEngine;
using UnityEngine.UI;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;

    private float m_width;
    private float m_value = 1f;
    private Image m_barImage;

    private void Awake()
    {
        if (m_bar == null) return;
        m_width = m_bar.sizeDelta.x;
        m_barImage = m_bar.GetComponent<Image>();
    }

    public void SetWidth(float width)
    {
        m_width = width;
        Ajustar();
    }

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp01(value);
        Ajustar();
    }

    public void SetColor(Color color)
    {
        if (m_barImage != null) m_barImage.color = color;
    }

    private void Ajustar()
    {
        if (m_bar != null) m_bar.sizeDelta = new Vector2(m_width * m_value, m_bar.sizeDelta.y);
    }
}
