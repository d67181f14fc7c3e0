// Stand-in for Valheim's Hud (assembly_valheim): the in-game HUD root, the loading screen, the eitr bar and the
// food slots. Its parts are set on the object before it wakes (as on the game's prefab); it draws nothing.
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

    public bool m_userHidden;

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
}
