// Stand-in for Valheim's Sign (assembly_valheim): a sign piece whose text is kept in its ZDO.
using UnityEngine;

public class Sign : MonoBehaviour
{
    public string m_name = "sign";
    public int m_characterLimit = 50;
    public string m_defaultText = "";

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetText()
    {
        if (m_nview == null || !m_nview.IsValid())
            return m_defaultText;
        return m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText);
    }

    /// <summary>
    /// No ward check here, unlike the game, which calls PrivateArea.CheckAccess first.
    /// </summary>
    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid())
            return;
        if (text != null && text.Length > m_characterLimit)
            text = text.Substring(0, m_characterLimit);
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_text, text ?? "");
    }
}
