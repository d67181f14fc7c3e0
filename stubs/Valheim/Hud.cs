// Stand-in for Valheim's Hud (assembly_valheim): the in-game HUD root, the loading screen, the eitr bar and the
// food slots, the hover text under the crosshair. Its parts are set on the object before it wakes (as on the game's prefab); it draws nothing.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public CanvasGroup m_loadingScreen;
    public Animator m_eitrAnimator;
    public RectTransform m_eitrBarRoot;
    public Image[] m_foodBars;
    public Image[] m_foodIcons;
    public TMP_Text[] m_foodTime;
    public TMP_Text m_hoverName;

    public bool m_userHidden;

    // The bars, the food row and the status effect list, as on the game's prefab.
    public RectTransform m_healthPanel;
    public GuiBar m_healthBarFast;
    public TMP_Text m_healthText;
    public RectTransform m_staminaBar2Root;
    public GuiBar m_staminaBar2Fast;
    public TMP_Text m_staminaText;
    public GuiBar m_eitrBarFast;
    public GuiBar m_eitrBarSlow;
    public TMP_Text m_eitrText;
    public GameObject m_foodBarRoot;
    public RectTransform m_statusEffectListRoot;
    public RectTransform m_statusEffectTemplate;
    private readonly System.Collections.Generic.List<RectTransform> m_statusIcons = new System.Collections.Generic.List<RectTransform>();

    // Seconds the loading screen takes to fade once the player is in the world.
    public float m_fadeDuration = 1f;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (m_loadingScreen != null)
            m_loadingScreen.alpha = 1f;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (ZInput.GetKeyDown(KeyCode.F3) && ZInput.GetKey(KeyCode.LeftControl))
            m_userHidden = !m_userHidden;
        Player player = Player.m_localPlayer;
        UpdateBlackScreen(player, dt);
        if (m_rootObject != null)
            m_rootObject.SetActive(!m_userHidden && player != null);
        if (player != null)
            UpdateEitr(player, dt);
        if (player != null)
            UpdateBars(player);
        if (player != null && m_hoverName != null)
            UpdateCrosshair(player);
    }

    // Under the crosshair, the hover text of what the player looks at (what /interact would use): a creature's own
    // (Character) only when nothing else on it gives one.
    private void UpdateCrosshair(Player player)
    {
        GameObject mirado = player.GetHoverObject();
        Hoverable h = mirado == null ? null : mirado.GetComponentsInParent<Hoverable>().OrderBy(c => c is Character).FirstOrDefault();
        m_hoverName.text = h != null ? h.GetHoverText() : "";
    }

    // The loading screen covers the world until the local player is in it (and while it teleports).
    private void UpdateBlackScreen(Player player, float dt)
    {
        if (m_loadingScreen == null)
            return;
        bool tapar = player == null || player.IsTeleporting();
        float paso = m_fadeDuration > 0f ? dt / m_fadeDuration : 1f;
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, tapar ? 1f : 0f, paso);
        m_loadingScreen.gameObject.SetActive(m_loadingScreen.alpha > 0f);
    }

    // The eitr bar shows while the player has eitr and it is not full.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateEitr(Player player, float dt)
    {
        if (m_eitrAnimator == null)
            return;
        float max = player.GetMaxEitr();
        m_eitrAnimator.SetBool("Visible", max > 0f && player.GetEitr() < max);
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    public bool IsVisible() => m_rootObject != null && m_rootObject.activeSelf;

    // Health, stamina and eitr: each bar's fill and its number; the food slots with their time left; the status effects
    // with an icon, each with its name and time.
    private void UpdateBars(Player player)
    {
        Barra(m_healthBarFast, m_healthText, player.GetHealth(), player.GetMaxHealth());
        Barra(m_staminaBar2Fast, m_staminaText, player.GetStamina(), player.GetMaxStamina());
        Barra(m_eitrBarFast, m_eitrText, player.GetEitr(), player.GetMaxEitr());
        if (m_eitrBarSlow != null) m_eitrBarSlow.SetValue(player.GetMaxEitr() > 0f ? player.GetEitr() / player.GetMaxEitr() : 0f);
        if (m_eitrBarRoot != null && m_eitrAnimator != null)
        {
            CanvasGroup g = m_eitrBarRoot.GetComponent<CanvasGroup>();
            if (g != null) g.alpha = m_eitrAnimator.GetBool("Visible") ? 1f : 0f;
        }
        UpdateFood(player);
        UpdateStatusEffects(player.GetSEMan()?.GetStatusEffects());
    }

    private static void Barra(GuiBar barra, TMP_Text texto, float valor, float maximo)
    {
        if (barra != null) barra.SetValue(maximo > 0f ? valor / maximo : 0f);
        if (texto != null) texto.text = Mathf.CeilToInt(valor).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void UpdateFood(Player player)
    {
        if (m_foodIcons == null) return;
        System.Collections.Generic.List<Player.Food> comidas = player.GetFoods();
        for (int i = 0; i < m_foodIcons.Length; i++)
        {
            Player.Food f = i < comidas.Count ? comidas[i] : null;
            if (m_foodIcons[i] != null)
            {
                m_foodIcons[i].gameObject.SetActive(f != null);
                if (f != null) m_foodIcons[i].sprite = f.m_item.GetIcon();
            }
            if (m_foodBars != null && i < m_foodBars.Length && m_foodBars[i] != null)
                m_foodBars[i].gameObject.SetActive(f != null);
            if (m_foodTime != null && i < m_foodTime.Length && m_foodTime[i] != null)
            {
                m_foodTime[i].gameObject.SetActive(f != null);
                if (f != null)
                    m_foodTime[i].text = f.m_time >= 60f ? Mathf.CeilToInt(f.m_time / 60f) + "m" : Mathf.FloorToInt(f.m_time) + "s";
            }
        }
    }

    private void UpdateStatusEffects(System.Collections.Generic.List<StatusEffect> efectos)
    {
        if (m_statusEffectListRoot == null || m_statusEffectTemplate == null) return;
        var conIcono = new System.Collections.Generic.List<StatusEffect>();
        if (efectos != null)
            foreach (StatusEffect se in efectos)
                if (se != null && se.m_icon != null) conIcono.Add(se);
        while (m_statusIcons.Count > conIcono.Count)
        {
            Destroy(m_statusIcons[m_statusIcons.Count - 1].gameObject);
            m_statusIcons.RemoveAt(m_statusIcons.Count - 1);
        }
        while (m_statusIcons.Count < conIcono.Count)
        {
            RectTransform e = Instantiate(m_statusEffectTemplate, m_statusEffectListRoot);
            e.gameObject.SetActive(true);
            e.anchoredPosition = new Vector2(-m_statusIcons.Count * 50f, 0f);
            m_statusIcons.Add(e);
        }
        for (int i = 0; i < conIcono.Count; i++)
        {
            StatusEffect se = conIcono[i];
            Transform e = m_statusIcons[i];
            Image icono = e.Find("Icon")?.GetComponent<Image>();
            if (icono != null) icono.sprite = se.m_icon;
            TMP_Text nombre = e.Find("Name")?.GetComponent<TMP_Text>();
            if (nombre != null) nombre.text = Localization.instance != null ? Localization.instance.Localize(se.m_name) : se.m_name;
            TMP_Text tiempo = e.Find("TimeText")?.GetComponent<TMP_Text>();
            if (tiempo != null) tiempo.text = se.GetIconText();
        }
    }
}
