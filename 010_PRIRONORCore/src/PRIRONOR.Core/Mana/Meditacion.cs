using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Managers;

namespace PRIRONOR.Core.Mana;

/// <summary>
/// Meditación: con una tecla el jugador se sienta y medita. La misma tecla, dejar de estar sentado o quedarse sin eitr la cortan.
/// Cada segundo cuesta eitr y entrena Meditación y Control (y Reserva, por debajo de su tope). El tiempo meditado carga
/// "Mente en calma", que mejora la regeneración y el mana máximo según el nivel de Meditación.
/// </summary>
public class Meditacion : MonoBehaviour
{
    public static bool Active { get; private set; }

    /// <summary>True mientras se paga el coste de un segundo de meditación.</summary>
    public static bool Paying { get; private set; }

    public const string ButtonName = "MT_Meditar";

    public static void RegisterInput()
    {
        if (MTKeys.Meditar.Value != KeyCode.None)
            InputManager.Instance.AddButton("mushokutensei.core",
                new ButtonConfig { Name = ButtonName, Key = MTKeys.Meditar.Value, ActiveInCustomGUI = false });
    }

    /// <summary>Nivel de la técnica (1–10) según la habilidad Meditación.</summary>
    public static int Level(Player p) => Mathf.Clamp(Mathf.FloorToInt(p.GetSkillLevel(MTSkills.Meditacion) / 10f) + 1, 1, 10);

    float _tick, _meditatedSeconds, _buffSeconds, _todaySeconds;
    int _day = -1;

    static Meditacion _instance;
    float _aviso;
    GameObject _aura;

    void Update()
    {
        Player p = Player.m_localPlayer;

        // Death or a missing player clears Active without calling Stop, so no Mente en calma is
        // applied for that session.
        if (p == null || p.IsDead()) { Active = false; return; }

        float dt = Time.deltaTime;

        if (!Active)
        {
            Aura(null);

            // The same key toggles meditation: here it starts it, and further down it stops it.
            if (MTKeys.Meditar.Value != KeyCode.None && MTKeys.Down(MTKeys.Meditar) && CanTakeInput()) TryStart(p);

            return;
        }

        Aura(p);

        // De vez en cuando, el estado de lo ganado.
        if ((_aviso -= dt) <= 0f)
        {
            // _aviso is not reset when a session starts, so the first status message can appear at
            // once. After that it repeats every 3 seconds.
            _aviso = 3f;
            p.Message(MessageHud.MessageType.Center, _buffSeconds >= 30f
                ? I18n.Tr.Get("core_meditating_s_calm_mind_min", _meditatedSeconds, _buffSeconds / 60f)
                : I18n.Tr.Get("core_meditating_s_calm_mind_30", _meditatedSeconds));
        }

        // Leaving the sit emote, pressing the key again, or dropping to 1.5 eitr or less ends the
        // session. Starting needs more than 2.
        if (!p.InEmote() || (MTKeys.Meditar.Value != KeyCode.None && MTKeys.Down(MTKeys.Meditar) && CanTakeInput()) || p.GetEitr() <= 1.5f)
        { Stop(p); return; }

        _tick += dt;

        // Subtracting keeps the remainder. With 0.3 s frames the tick goes 0.3, 0.6, 0.9, 1.2,
        // runs Second, and carries 0.2. At most one second is paid per frame.
        if (_tick >= 1f)
        {
            _tick -= 1f;
            Second(p);
        }
    }

    // La tecla no cuenta mientras el chat, la consola, los menús, el inventario, una entrada de texto o el mapa están abiertos.
    static bool CanTakeInput() => (Chat.instance == null || !Chat.instance.HasFocus())
        && !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen();

    /// <summary>
    /// With yaSentado the player is already sitting, so there is no failure message and no new sit
    /// emote.
    /// </summary>
    void TryStart(Player p, bool yaSentado = false)
    {
        if (!p.IsOnGround() || p.IsAttached() || p.GetEitr() <= 2f)
        { if (!yaSentado) p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("core_can_t_meditate_now")); return; }

        if (Agotamiento.IsExhausted(p))
        { p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("core_are_too_exhausted_meditate")); return; }

        if (!yaSentado && !p.IsSitting())
            p.StartEmote("sit", false);

        // Only the per-session counters restart; _todaySeconds and _day carry across sessions.
        Active = true;
        _tick = 0f;
        _meditatedSeconds = 0f;
        _buffSeconds = 0f;
        p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("core_meditate_mana_flows_through_body"));
    }

    /// <summary>Halo azul/blanco bajo los pies.</summary>
    void Aura(Player p)
    {
        if (p == null)
        {
            if (_aura != null) { Destroy(_aura); _aura = null; }
            return;
        }

        if (_aura != null) return;

        // Without the shader no aura is made, and creation is tried again on every active frame.
        Shader sh = Shader.Find("Sprites/Default");
        if (sh == null) return;

        _aura = new GameObject("MT_MeditacionAura");
        _aura.transform.SetParent(p.transform, false);
        _aura.transform.localPosition = Vector3.up * 0.2f;

        var ps = _aura.AddComponent<ParticleSystem>();
        // A freshly added ParticleSystem may already be playing. Stopping and clearing first lets
        // the settings below take effect before any particle is emitted.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = true;
        main.startLifetime = 2.2f;
        main.startSpeed = 0.35f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 0.75f, 1f, 0.9f), new Color(0.75f, 0.9f, 1f, 0.7f));
        // In world space, emitted particles stay behind when the player moves, while the emitter
        // ring follows the player.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 120;

        var em = ps.emission;
        em.rateOverTime = 22f;

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 0.8f;
        shape.rotation = new Vector3(-90f, 0f, 0f); // anillo horizontal bajo los pies

        var col = ps.colorOverLifetime;
        col.enabled = true;
        // Alpha fades in over the first 20% of a particle's life and fades out by its end.
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) }
        );
        col.color = grad;

        // Each aura creates its own Material from the shader.
        _aura.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(sh);

        var luz = _aura.AddComponent<Light>();
        luz.color = new Color(0.5f, 0.75f, 1f);
        luz.range = 3f;
        luz.intensity = 0.8f;

        ps.Play();
    }

    /// <summary>
    /// Interrupt acts through the last instance that ran Awake.
    /// </summary>
    void Awake() => _instance = this;

    /// <summary>Corta la meditación en curso.</summary>
    public static void Interrupt()
    {
        if (Active && Player.m_localPlayer != null && _instance != null)
            _instance.Stop(Player.m_localPlayer);
    }

    void Second(Player p)
    {
        // Cada segundo se paga el coste de la meditación.
        Paying = true;
        // Paying is true only for the duration of this call.
        p.UseEitr(CoreConfig.MeditacionCosto.Value);
        Paying = false;

        _meditatedSeconds++;

        // A Heat effect area within 1 m counts as a rest zone.
        bool zonaDescanso = EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 1f) != null;
        // Descansado (cama/hoguera).
        bool descansado = p.GetSEMan().HaveStatusEffect("Rested".GetStableHashCode());

        // Segundos meditados en el día de juego.
        int dia = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        if (dia != _day) { _day = dia; _todaySeconds = 0f; }
        _todaySeconds++;

        // bonoEntorno is 1, 1.25 when Rested, 1.5 in a rest zone, and 1.75 with both. At 1.75,
        // Meditación rises 0.35 and Control 0.035 per second. Reserva gets cost /
        // ManaPorPuntoDeExperiencia × bonoEntorno, e.g. a cost of 2 at 10 mana per point gives 0.2
        // at bonus 1.
        float bonoEntorno = 1f + (zonaDescanso ? 0.5f : 0f) + (descansado ? 0.25f : 0f);

        p.RaiseSkill(MTSkills.Meditacion, 0.2f * bonoEntorno);
        p.RaiseSkill(MTSkills.Control, 0.02f * bonoEntorno);

        // Reserva solo sube por debajo del tope configurado.
        if (p.GetSkillLevel(MTSkills.Reserva) < CoreConfig.MeditacionTopeReserva.Value)
            p.RaiseSkill(MTSkills.Reserva, CoreConfig.MeditacionCosto.Value / CoreConfig.ManaPorPuntoDeExperiencia.Value * bonoEntorno);

        // Cuanto más tiempo se medita, más dura el buff, hasta el tope del nivel.
        _buffSeconds += 2f * (zonaDescanso ? 1.5f : 1f);
        // Buff time grows 2 s per second, or 3 s in a rest zone, capped at (5 + level) minutes. At
        // level 1 the 360 s cap is reached after 180 s, or 120 s in a rest zone. The 30 s minimum
        // takes 15 s, or 10 s.
        _buffSeconds = Mathf.Min(_buffSeconds, SE_MenteEnCalma.MaxDuration(Level(p)));
    }

    void Stop(Player p)
    {
        Active = false;

        // StopEmote is called by reflection, and only while the player is still in an emote.
        if (p.InEmote())
            Traverse.Create(p).Method("StopEmote").GetValue();

        // With less than 30 s of buff accumulated, nothing is applied.
        if (_buffSeconds >= 30f)
            SE_MenteEnCalma.Apply(p, _buffSeconds);
        else
            p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("core_meditation_too_short_calm_mind"));
    }
}

/// <summary>
/// Status effect "Mente en calma": mientras dura, más regeneración de mana y más mana máximo según el nivel de Meditación.
/// </summary>
public class SE_MenteEnCalma : StatusEffect
{
    public const string Name = "MT_MenteEnCalma";
    public static readonly int Hash = Name.GetStableHashCode();

    /// <summary>Duración máxima en segundos según nivel: (5 + nivel) minutos.</summary>
    public static float MaxDuration(int level) => (5f + level) * 60f;

    public static void Register(Sprite icon)
    {
        SE_MenteEnCalma se = ScriptableObject.CreateInstance<SE_MenteEnCalma>();
        se.name = Name;
        se.m_name = I18n.Tr.Token("core_se_mente_calma");
        se.m_tooltip = I18n.Tr.Token("core_se_mente_calma_tt");
        se.m_icon = icon;
        se.m_ttl = 60f; // lo ajusta Apply tras crearlo

        ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
    }

    /// <summary>Aplica o refresca el buff con la duración indicada.</summary>
    public static void Apply(Player p, float seconds)
    {
        SEMan sem = p.GetSEMan();
        // Removing first makes every call start a new effect with the given duration.
        sem.RemoveStatusEffect(Hash, true);

        StatusEffect se = sem.AddStatusEffect(Hash, true, 0, 0f, -1);

        // The duration is set on the instance SEMan returns and replaces the 60 s set at
        // registration. The message shows even if adding failed.
        if (se != null) se.m_ttl = seconds;

        p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("core_calm_mind_min", seconds / 60f));
    }

    /// <summary>Bonus de mana máximo del buff según nivel de Meditación.</summary>
    public static float ManaBonus(Player p)
        => p.GetSEMan().HaveStatusEffect(Hash) ? Meditacion.Level(p) * CoreConfig.BuffManaPorNivel.Value : 0f;

    /// <summary>
    /// Regen scales by 1 + level × BuffRegenPorNivel: level 4 with 0.1 gives ×1.4. ManaBonus uses
    /// the same level, e.g. level 3 with 0.05 gives 0.15, which the {0:P0} tooltip shows as 15 %.
    /// </summary>
    public override void ModifyEitrRegen(ref float eitrRegen)
    {
        if (m_character is Player p) eitrRegen *= 1f + Meditacion.Level(p) * CoreConfig.BuffRegenPorNivel.Value;
    }

    public override string GetTooltipString()
    {
        if (!(m_character is Player p)) return m_tooltip;

        int lvl = Meditacion.Level(p);

        return m_tooltip + "\n\n" + I18n.Tr.Get("core_meditation_level") + string.Format(": <color=#c9a0ff>{0}</color>\n", lvl) + I18n.Tr.Get("core_max_mana") + string.Format(": <color=#c9a0ff>+{0:P0}</color>\n", lvl * CoreConfig.BuffManaPorNivel.Value)
            + I18n.Tr.Get("core_mana_regeneration") + string.Format(": <color=#c9a0ff>+{0:P0}</color>", lvl * CoreConfig.BuffRegenPorNivel.Value);
    }
}

/// <summary>
/// Insignias de talento mágico: tres status effects descriptivos, sin efecto mecánico, que muestran el mana propio
/// y el multiplicador de Reserva del jugador.
/// </summary>
public class SE_Talento : StatusEffect
{
    // Nombres de las tres insignias.
    private static readonly string[] Names = { "MT_TalentoNormal", "MT_TalentoGranReserva", "MT_TalentoLaplace" };

    public static void Register(string iconDir)
    {
        string[] icons = { "insignia_talento_normal", "insignia_talento_gran_reserva", "insignia_factor_laplace" };
        string[] names = { I18n.Tr.Token("core_se_talento_0"), I18n.Tr.Token("core_se_talento_1"), I18n.Tr.Token("core_se_talento_2") };
        string[] tips = { I18n.Tr.Token("core_se_talento_0_tt"), I18n.Tr.Token("core_se_talento_1_tt"), I18n.Tr.Token("core_se_talento_2_tt") };

        for (int i = 0; i < Names.Length; i++)
        {
            SE_Talento se = ScriptableObject.CreateInstance<SE_Talento>();
            se.name = Names[i];
            se.m_name = names[i];
            se.m_tooltip = tips[i];
            se.m_icon = MTSkills.LoadIcon(iconDir, icons[i]);
            se.m_ttl = 0f; // permanente
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
        }
    }

    /// <summary>Quita al jugador las insignias de talento que lleve.</summary>
    public static void Apply(Player p)
    {
        if (p == null) return;

        SEMan sem = p.GetSEMan();
        string wanted = null;

        foreach (string n in Names)
        {
            int hash = n.GetStableHashCode();

            if (n == wanted)
            { if (!sem.HaveStatusEffect(hash)) sem.AddStatusEffect(hash, false, 0, 0f, -1); }
            else if (sem.HaveStatusEffect(hash)) sem.RemoveStatusEffect(hash, false);
        }
    }

    private Player P => m_character as Player;

    private static float OwnMana(Player p) => ManaRules.OwnManaTotal(p);

    public override string GetIconText()
    {
        if (P == null) return "";
        // Shows own mana times the Reserva multiplier, e.g. 100 × 1.5 appears as "150 " followed
        // by the mana word.
        return string.Format("{0:0} ", OwnMana(P) * Talento.ReservaMult(P)) + I18n.Tr.Get("core_mana_2");
    }

    public override string GetTooltipString()
    {
        if (P == null) return m_tooltip;

        float reserva = P.GetSkillLevel(MTSkills.Reserva);
        float prop = OwnMana(P);
        float mult = Talento.ReservaMult(P);

        return m_tooltip + "\n\n"
            + I18n.Tr.Get("core_reserve_magic_rank_meditation_control", reserva, prop, mult, prop * mult);
    }
}
