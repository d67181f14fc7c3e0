// Stand-in for Valheim's DamageText (assembly_valheim): the floating numbers and words over hit characters.
// Each text is a TextMeshPro label kept in m_worldTexts until it fades.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public GameObject m_gui;
        public float m_timer;
        public TMP_Text m_textField;
    }

    public static DamageText instance;

    public float m_textDuration = 1.5f;
    public float m_maxTextDistance = 30f;
    public int m_largeFontSize = 16;
    public int m_smallFontSize = 8;
    public float m_smallFontDistance = 10f;

    private List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldTextInstance w = m_worldTexts[i];
            w.m_timer += dt;
            if (w.m_timer > m_textDuration)
            {
                Object.Destroy(w.m_gui);
                m_worldTexts.RemoveAt(i);
                continue;
            }
            Color c = w.m_textField.color;
            c.a = 1f - Mathf.Pow(w.m_timer / m_textDuration, 3f);
            w.m_textField.color = c;
        }
    }

    // A hit's number, worded by how the target's resistances took it.
    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType texto;
        switch (type)
        {
            case HitData.DamageModifier.Immune:
            case HitData.DamageModifier.Ignore: texto = TextType.Immune; break;
            case HitData.DamageModifier.Resistant:
            case HitData.DamageModifier.VeryResistant:
            case HitData.DamageModifier.SlightlyResistant: texto = TextType.Resistant; break;
            case HitData.DamageModifier.Weak:
            case HitData.DamageModifier.VeryWeak:
            case HitData.DamageModifier.SlightlyWeak: texto = TextType.Weak; break;
            default: texto = TextType.Normal; break;
        }
        // Valheim packs the hit into a routed network call so that every client shows the number,
        // while this stub shows it only on the machine that called ShowText.
        ShowText(texto, pos, dmg, player);
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        ShowText(type, pos, dmg.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), player);
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        Vector3 ojo = GameCamera.instance != null ? GameCamera.instance.transform.position : pos;
        float distance = Vector3.Distance(ojo, pos);
        if (distance > m_maxTextDistance)
            return;
        AddInworldText(type, pos, distance, text, player);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        GameObject gui = new GameObject("DamageText");
        gui.transform.SetParent(transform, false);
        TextMeshProUGUI campo = gui.AddComponent<TextMeshProUGUI>();
        campo.fontSize = distance > m_smallFontDistance ? m_smallFontSize : m_largeFontSize;
        campo.color = ColorDeTipo(type, mySelf);
        campo.text = TextoDeTipo(type, text);
        // The stored world position is never read again in this stub, so the label stays where it
        // was created; Valheim's DamageText moves each label every frame to the camera's screen
        // point for that position and lets it rise as it fades.
        m_worldTexts.Add(new WorldTextInstance { m_worldPos = pos, m_gui = gui, m_timer = 0f, m_textField = campo });
    }

    private static string TextoDeTipo(TextType type, string text)
    {
        switch (type)
        {
            case TextType.Heal: return "+" + text;
            case TextType.TooHard: return Localization.instance.Localize("$msg_toohard");
            case TextType.Blocked: return Localization.instance.Localize("$msg_blocked: ") + text;
            case TextType.Immune: return Localization.instance.Localize("$msg_immune");
            default: return text;
        }
    }

    private static Color ColorDeTipo(TextType type, bool mySelf)
    {
        switch (type)
        {
            case TextType.Heal: return new Color(0.5f, 1f, 0.5f, 1f);
            case TextType.Weak: return new Color(1f, 0.9f, 0.3f, 1f);
            case TextType.Resistant: return new Color(0.6f, 0.6f, 0.6f, 1f);
            case TextType.Immune:
            case TextType.TooHard: return new Color(0.6f, 0.6f, 0.6f, 1f);
            case TextType.Bonus: return new Color(1f, 0.6f, 0.2f, 1f);
            default: return mySelf ? new Color(1f, 0.3f, 0.3f, 1f) : Color.white;
        }
    }
}
