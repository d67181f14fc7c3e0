/*
 * Drives the mantle each frame: a tap charges it, a hold of 0.6 s turns it off, and while it is
 * on, regen timers are zeroed, charge is spent and running trains Dominio. The mantle's state
 * lives in Manto, while this component keeps only press timing, accumulators and cached bar texts.
 * Update runs in order: session reset, switch-off checks, regen, input, level announcements,
 * upkeep. OnGUI draws the charge bar with its title and figures. RegisterInput adds the button
 * through Jotunn and falls back to B when no key is set.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Core.Touki;

// Manto Toki: pulsar lo carga, mantener pulsado lo apaga. Mientras está activo gasta carga,
// entrena el dominio al correr y dibuja su barra.
public class MantoController : MonoBehaviour
{
    public const string ButtonName = "MT_Manto";
    private const float HoldToTurnOff = 0.6f;

    /// <summary>
    /// Field refs let Update write Player's private regen timers every frame.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, float> RegenStamina =
        AccessTools.FieldRefAccess<Player, float>("m_staminaRegenTimer");
    private static readonly AccessTools.FieldRef<Player, float> RegenEitr =
        AccessTools.FieldRefAccess<Player, float>("m_eitrRegenTimer");

    /// <summary>
    /// -1 means no press is being tracked; otherwise it holds the Time.time of the press.
    /// </summary>
    private float _pressTime = -1f;
    /// <summary>
    /// Set once the hold has turned the mantle off, so the release does not also call ChargeUp and
    /// the hold fires only once.
    /// </summary>
    private bool _handledHold;
    /// <summary>
    /// -1 makes the first Update treat the level as changed and announce it.
    /// </summary>
    private int _lastLevel = -1;
    private float _runXpTimer;
    private float _mantoSeconds;

    // Textos de la barra, rehechos solo cuando cambian
    private int _nivel = -1;
    private int _carga = -1;
    private int _tope = -1;
    private string _titulo;
    private string _cifras;
    private string _idioma;

    public static void RegisterInput()
    {
        InputManager.Instance.AddButton("mushokutensei.core", new ButtonConfig
        {
            Name = ButtonName,
            Key = MTKeys.Manto != null && MTKeys.Manto.Value != KeyCode.None ? MTKeys.Manto.Value : KeyCode.B,
            ActiveInCustomGUI = false
        });
    }

    private static bool CanTakeInput()
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead()) return false;
        if (Chat.instance != null && Chat.instance.HasFocus()) return false;
        if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || TextInput.IsVisible()) return false;
        return !Minimap.IsOpen();
    }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            // No local player, as on the main menu, resets the mantle for the next session.
            Manto.ResetForNewSession();
            return;
        }

        if (ToukiRules.Apagado(p))
        {
            if (Manto.Active) Manto.TurnOff(p, true);
            if (p.GetSEMan().HaveStatusEffect(SE_ToukiPasivo.Hash)) SE_ToukiPasivo.Remove(p);
            return;
        }

        if (p.IsDead())
        {
            Manto.TurnOff(p, true);
            return;
        }

        // Con el manto puesto la regeneración no espera
        if (Manto.Active && CoreConfig.RegenConManto.Value)
        {
            RegenStamina(p) = 0f;
            RegenEitr(p) = 0f;
        }

        HandleInput(p);

        int lvl = ToukiRules.Level(p);
        if (lvl != _lastLevel)
        {
            _lastLevel = lvl;
            Hitos.AnnounceAll(p);
            Diario.EventosCore.NivelToki(p, lvl);
        }

        Upkeep(p);
    }

    private void HandleInput(Player p)
    {
        if (!CanTakeInput())
        {
            // Losing input cancels a pending press, so a hold cannot finish behind a menu, and
            // clears the progress shown.
            _pressTime = -1f;
            Manto.Apagando = 0f;
            return;
        }

        if (MTKeys.Down(MTKeys.Manto) || MTKeys.MantoAlt.Value != KeyCode.None && MTKeys.Down(MTKeys.MantoAlt))
        {
            _pressTime = Time.time;
            _handledHold = false;
        }

        // Example: pressed at t=10.0 and still held at t=10.6, TurnOff runs once; the later
        // release only clears _pressTime.
        if (_pressTime >= 0f && !_handledHold
            && (MTKeys.Held(MTKeys.Manto) || MTKeys.MantoAlt.Value != KeyCode.None && MTKeys.Held(MTKeys.MantoAlt))
            && Time.time - _pressTime >= HoldToTurnOff)
        {
            _handledHold = true;
            Manto.TurnOff(p, false);
        }

        if (MTKeys.Up(MTKeys.Manto) || MTKeys.MantoAlt.Value != KeyCode.None && MTKeys.Up(MTKeys.MantoAlt))
        {
            // A release before 0.6 s charges the mantle; a release after a handled hold does not.
            if (_pressTime >= 0f && !_handledHold)
                Manto.ChargeUp(p);
            _pressTime = -1f;
        }

        // Hold progress from 0 to 1, shown only while the mantle is active: held for 0.3 s gives
        // 0.5.
        Manto.Apagando = _pressTime >= 0f && !_handledHold && Manto.Active
            ? Mathf.Clamp01((Time.time - _pressTime) / HoldToTurnOff)
            : 0f;
    }

    private void Upkeep(Player p)
    {
        // While off, the accumulators keep their partial values for the next activation.
        if (!Manto.Active) return;

        Manto.TickOleada(p);

        _mantoSeconds += Time.deltaTime;
        // Flushes in 5-second chunks and passes the seconds actually accumulated.
        if (_mantoSeconds >= 5f)
        {
            Hitos.Add(p, Hito.Natural, _mantoSeconds);
            _mantoSeconds = 0f;
        }

        bool running = p.IsRunning() && p.IsOnGround();
        float gasto = Manto.GastoPorSegundo(p, running && !Esfuerzo.EnCombate);
        Manto.Spend(p, gasto * Time.deltaTime, running);

        // Correr con el manto puesto entrena el dominio
        if (running)
        {
            _runXpTimer += Time.deltaTime;
            if (_runXpTimer >= 1f)
            {
                // Resetting to 0 drops the excess over 1 s, giving about one 0.1 gain per second
                // of running.
                _runXpTimer = 0f;
                Manto.TrainDominio(p, 0.1f);
            }
        }
    }

    private void OnGUI()
    {
        useGUILayout = false;
        if (Interfaz.Hud.Activo) return;

        Player p = Player.m_localPlayer;
        if (p == null || Hud.instance == null || Menu.IsVisible() || !ToukiState.IsAwakened(p)) return;
        if (!Manto.Active && Manto.Charge <= 0f) return;

        float scale = MTGui.Scale;
        // The 0.01 floor keeps frac from dividing by zero.
        float max = Mathf.Max(Manto.MaxCharge(p), 0.01f);
        float w = 300f * scale;
        float h = 12f * scale;
        // BarraX and BarraY are screen fractions, and x centres the 300-unit bar on BarraX.
        float x = Screen.width * CoreConfig.BarraX.Value - w / 2f;
        float y = Screen.height * CoreConfig.BarraY.Value;
        float frac = Manto.Charge / max;

        // Por debajo del 20% la barra parpadea hacia rojo
        Color color = frac < 0.2f
            ? Color.Lerp(MTGui.Naranja, MTGui.Rojo, Mathf.PingPong(Time.time * 3f, 1f))
            : MTGui.Naranja;
        MTGui.Bar(new Rect(x, y, w, h), frac, color);

        int lvl = ToukiRules.Level(p);
        int carga = Mathf.RoundToInt(Manto.Charge);
        int tope = Mathf.RoundToInt(max);

        // A level or language change rebuilds the title and clears _cifras, so the figures are
        // rebuilt too.
        if (lvl != _nivel || _titulo == null || _idioma != I18n.Tr.Current)
        {
            _idioma = I18n.Tr.Current;
            _nivel = lvl;
            _cifras = null;
            _titulo = I18n.Tr.Get("core_toki_mantle") + "  ·  " + I18n.Tr.Get("core_lv") + " " + lvl;
        }
        // Only whole-number changes rebuild the text: a charge going from 42.3 to 42.4 still shows
        // "42 / 100".
        if (carga != _carga || tope != _tope || _cifras == null)
        {
            _carga = carga;
            _tope = tope;
            _cifras = carga + " / " + tope;
        }

        // Both labels share one rect, with the title anchored left and the figures anchored right.
        MTGui.Label(new Rect(x, y - 22f * scale, w, 20f * scale), _titulo, 15, MTGui.Oro, TextAnchor.LowerLeft, true);
        MTGui.Label(new Rect(x, y - 22f * scale, w, 20f * scale), _cifras, 14, MTGui.Texto, TextAnchor.LowerRight, false);
    }
}
