// Stand-in for Valheim's EnemyHud (assembly_valheim): the name/health bars over characters near the local player.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
        public float m_hoverTimer;
    }

    private static EnemyHud m_instance;
    public static EnemyHud instance => m_instance;

    public float m_maxShowDistance = 10f;
    public float m_hoverShowDuration = 60f;

    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    private readonly List<Character> m_quitar = new List<Character>();

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
            return;
        Vector3 centro = player.transform.position;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == player || c.IsDead())
                continue;
            if (Vector3.Distance(centro, c.transform.position) <= m_maxShowDistance)
                ShowHud(c, false);
        }
        UpdateHuds(player, Time.deltaTime);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ShowHud(Character c, bool isMount)
    {
        if (m_huds.TryGetValue(c, out HudData hud))
        {
            hud.m_hoverTimer = 0f;
            return;
        }
        GameObject gui = new GameObject("EnemyHud");
        gui.transform.SetParent(transform, false);
        GameObject nombre = new GameObject("Name");
        nombre.transform.SetParent(gui.transform, false);
        TextMeshProUGUI texto = nombre.AddComponent<TextMeshProUGUI>();
        texto.text = Localization.instance.Localize(c.GetHoverName());
        // The stub's hud has only a name label, with no health bar, and it is never placed over
        // the character; Valheim's EnemyHud moves each hud to the character's screen point every
        // frame and fills in its health bars.
        m_huds.Add(c, new HudData { m_character = c, m_gui = gui, m_name = texto, m_hoverTimer = 0f });
    }

    private void UpdateHuds(Player player, float dt)
    {
        m_quitar.Clear();
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
        {
            HudData hud = kv.Value;
            hud.m_hoverTimer += dt;
            Character c = kv.Key;
            bool lejos = c == null || c.IsDead() || hud.m_hoverTimer > m_hoverShowDuration
                         || Vector3.Distance(player.transform.position, c.transform.position) > m_maxShowDistance;
            if (lejos)
                m_quitar.Add(c);
        }
        foreach (Character c in m_quitar)
        {
            Object.Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
    }
}
