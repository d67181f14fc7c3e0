/*
 * Runs the local player's spellcasting each frame and draws its HUD and spell menu. Update is the
 * hub: it expires the post-cancel attack block, cleans up charge visuals, lands levitation, lets a
 * right click cancel, ticks any second spell, then hands the frame to the active phase (recite,
 * charge or sustain) or, when none is active, reads the spell wheel and cast key. A spell moves
 * from recitation into charging, a pending projectile fired by the attack animation, or a direct
 * Execute; Execute charges the cost, scales the cast by the stored charge multiplier and resets
 * it. Static fields (Pending, BloqueoAtaque, AllowNextAttack, Equipado, ShowHidden) are read
 * elsewhere and by the static helpers here. The known-spell list is cached per player and rebuilt
 * when its inputs change, and the selected index is kept pointing at the same spell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Mana;
using PRIRONOR.Core.Touki;
using I18n = PRIRONOR.Core.I18n;

namespace PRIRONOR.Magia;

/// <summary>
/// Loop de magia del personaje: recitado, carga, canalización, rueda de hechizos, HUD y menú del grimorio.
/// Las transiciones de estado viven en <see cref="EstadoLanzamiento"/>: el campo
/// <see cref="_estado"/> guarda el hechizo en curso de cada fase y <see cref="FaseActual"/>
/// elige la lógica de la fase activa.
/// </summary>
public class Caster : MonoBehaviour
{
    /// <summary>
    /// Custom-data key that holds the Id of the selected spell; Update writes it whenever the
    /// selection changes and Elegido reads it back.
    /// </summary>
    private const string SelKey = "mt_hechizo_elegido";
    /// <summary>
    /// The player whose saved selection was last read, the saved Id still waiting to show up in the
    /// known list, and the time the wait began; Update drops the wait after 15 s so a spell that
    /// never loads is not waited on forever.
    /// </summary>
    private static Player _selPlayer;
    private static string _selPendiente;
    private static float _selDesde;

    public const string CastButton = "MT_Lanzar";
    /// <summary>
    /// Name of the next-spell button that RegisterInput adds, bound to F6 by default.
    /// </summary>
    public const string NextButton = "MT_SiguienteHechizo";

    /// <summary>
    /// Set in Awake; every static accessor below checks it for null and then returns null, false or
    /// does nothing.
    /// </summary>
    public static Caster Instance;

    /// <summary>
    /// Index into the list returned by Known, not into SpellBook.All; it is clamped before each use
    /// and Refrescar moves it when the list is rebuilt.
    /// </summary>
    private int _selected;
    /// <summary>
    /// Index 0 stays null on purpose: the free state has no phase object, which is how Update knows
    /// to fall through to wheel handling.
    /// </summary>
    private IFaseLanzamiento[] _fases;      // una por fase; se crean al primer uso

    /// <summary>Estado de las fases de lanzamiento: a lo sumo una activa a la vez, o ninguna (libre).</summary>
    private readonly EstadoLanzamiento _estado = new EstadoLanzamiento();
    /// <summary>
    /// Start time and length of the current recitation, compared against Time.time by UpdateRecite
    /// and EstadoHechizo.
    /// </summary>
    private float _reciteStart;
    private float _reciteDuration;
    /// <summary>
    /// Set by Interrupt and consumed on the next UpdateRecite, which ends the recitation;
    /// EmpezarRecitado clears it.
    /// </summary>
    private bool _interrupted;
    /// <summary>
    /// Accumulates Time.deltaTime; UpdateRanks resets it to zero each time it passes 2 s.
    /// </summary>
    private float _rankTimer;               // cada 2 s reevalúa el rango
    public FaseLanzamiento Fase => _estado.Fase;

    /// <summary>
    /// The projectile waiting for the attack animation to fire it, and when it was set; Update
    /// drops it once it is older than 2.5 s.
    /// </summary>
    private static Spell _pending;
    private static float _pendingSince;
    /// <summary>
    /// Set true only around the StartAttack calls in this class, so the attack patch can tell an
    /// attack started by a spell from an ordinary one; it is set false right after each call.
    /// </summary>
    public static bool AllowNextAttack;
    /// <summary>
    /// True only while Update reads the scroll wheel, so other code can see the wheel is being read
    /// for spell selection.
    /// </summary>
    public static bool ReadingWheel;
    /// <summary>
    /// Time from which the firm-recital shield can absorb another hit; Interrupt pushes it 10 s
    /// ahead each time it absorbs one.
    /// </summary>
    public static float FirmeListo;

    /// <summary>
    /// Cached learned and shown spell lists with the inputs they were built from; Refrescar
    /// rebuilds them only when the player, a custom-data string, ShowHidden or Equipado changes, or
    /// after 0.5 s.
    /// </summary>
    private static List<Spell> _aprendidos = new List<Spell>();
    private static List<Spell> _conocidos = new List<Spell>();
    private static Player _cacheP;
    private static string _cAprendidos;
    private static string _cOcultos;
    private static string _cEquipado;
    private static bool _cVerOcultos;
    private static float _cHasta;
    /// <summary>
    /// Both are part of the cache key in Refrescar, so changing either one rebuilds the known list
    /// on the next call.
    /// </summary>
    public static bool ShowHidden;
    public static string Equipado;
    /// <summary>
    /// Blocks attacks after a cancel or after closing the menu; BloqueoAtaqueHasta is the earliest
    /// time Update may clear it.
    /// </summary>
    public static bool BloqueoAtaque;
    public static float BloqueoAtaqueHasta;

    private static readonly FieldInfo JotunnInputBlocked = AccessTools.Field(typeof(GUIManager), "InputBlocked");

    /// <summary>
    /// Reading gives the spell held in that phase; assigning a spell moves the state into that
    /// phase and assigning null ends it, through Fijar.
    /// </summary>
    private Spell HechizoRecitando { get => _estado.En(FaseLanzamiento.Recitando); set => Fijar(FaseLanzamiento.Recitando, value); }
    private Spell HechizoCargando { get => _estado.En(FaseLanzamiento.Cargando); set => Fijar(FaseLanzamiento.Cargando, value); }
    private Spell HechizoManteniendo { get => _estado.En(FaseLanzamiento.Manteniendo); set => Fijar(FaseLanzamiento.Manteniendo, value); }

    /// <summary>
    /// Returns the phase object for the current state by casting the enum to an index, so the array
    /// order must match the numeric values of FaseLanzamiento, with the free state at 0.
    /// </summary>
    private IFaseLanzamiento FaseActual()
    {
        _fases ??= new IFaseLanzamiento[] { null, new FaseRecitar(this), new FaseCargar(this), new FaseMantener(this) };
        return _fases[(int)_estado.Fase];
    }

    /// <summary>
    /// Routes the phase properties: a spell moves the state machine into that phase, null ends that
    /// phase.
    /// </summary>
    private void Fijar(FaseLanzamiento fase, Spell s)
    {
        if (s != null) _estado.Pasar(fase, s);
        else _estado.Terminar(fase);
    }

    /// <summary>
    /// Registers the next-spell button with F6 as default; ActiveInCustomGUI false keeps it from
    /// firing while a custom GUI is open.
    /// </summary>
    public static void RegisterInput()
    {
        var cfg = new ButtonConfig { Name = NextButton, Key = KeyCode.F6, ActiveInCustomGUI = false };
        InputManager.Instance.AddButton("mushokutensei.magia", cfg);
    }

    private void Awake() => Instance = this;

    // ---- Recitado ----

    public static bool IsReciting => Instance != null && Instance.HechizoRecitando != null;

    /// <summary>
    /// Null when there is no instance or nothing is being recited.
    /// </summary>
    public static Spell Recitando => Instance == null ? null : Instance.HechizoRecitando;

    /// <summary>
    /// A charge counts as channelling only after HoldToChannel: with a charge started at t=10, at
    /// t=10.2 this returns the sustained spell (often null), and at t=10.3 it returns the charging
    /// spell.
    /// </summary>
    public static Spell Canalizando => Instance == null ? null
        : (Instance.HechizoCargando != null && Time.time - Instance._chargeStart >= HoldToChannel
            ? Instance.HechizoCargando
            : Instance.HechizoManteniendo);

    /// <summary>Proyectil en espera de dispararse con la animación de ataque. See <see cref="FirePending"/>.</summary>
    public static Spell Pending
    {
        // The setter stamps the time so Update can drop a projectile that never fired after 2.5 s.
        get { return _pending; }
        set { _pending = value; _pendingSince = Time.time; }
    }

    /// <summary>Llamado desde el parche en Character.Stagger (golpe que no se ha podido bloquear).</summary>
    public static void Interrupt()
    {
        // Only a running recitation can be interrupted; charges and sustained spells ignore this
        // call.
        if (Instance == null || Instance.HechizoRecitando == null) return;
        var p = Player.m_localPlayer;
        // Example: with rank 4 in some school and FirmeListo at 0, a hit at t=100 is absorbed and
        // sets FirmeListo to 110; a second hit at t=105 falls through and interrupts.
        if (p != null && Time.time >= FirmeListo && MejorRango(p) >= 4)
        {   // rango 4 o más en alguna escuela: un golpe cada 10 s no corta el recitado
            FirmeListo = Time.time + 10f;
            p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_firm_recital"));
            return;
        }
        // The flag is only marked here; UpdateRecite ends the recitation and shows the message on
        // its next tick.
        Instance._interrupted = true;
    }

    // ---- Conjuntos conocidos / elegidos ----

    private static int MejorRango(Player p)
    { int m = 0; foreach (Escuela e in System.Enum.GetValues(typeof(Escuela))) m = Mathf.Max(m, Escuelas.Rank(p, e)); return m; }

    /// <summary>Hechizos que conoces: deben estar en tu libro Y cumplir rango y objetivo.</summary>
    public static List<Spell> Learned(Player p) { Refrescar(p); return _aprendidos; }
    /// <summary>
    /// Both return the cached list objects: a normal refresh swaps in new lists, but a null player
    /// clears the current ones in place.
    /// </summary>
    public static List<Spell> Known(Player p) { Refrescar(p); return _conocidos; }

    /// <summary>
    /// Null when the key is missing, which Refrescar compares like any other value.
    /// </summary>
    private static string Dato(Player p, string key) => p.m_customData.TryGetValue(key, out string v) ? v : null;

    /// <summary>
    /// Rebuilds the learned list (in the book and castable, in SpellBook.All order) and the shown
    /// list (learned minus hidden, unless hidden are shown or the spell is equipped).
    /// </summary>
    private static void Refrescar(Player p)
    {
        if (p == null)
        {   // sin jugador: lista vacía y caché invalidada (no muestra la lista de otro).
            _aprendidos.Clear(); _conocidos.Clear(); _cacheP = null;
            return;
        }
        Favoritos.Migrar(p);
        string aprendidos = Dato(p, "PRIRONOR.Magia.Aprendidos");
        string ocultos = Dato(p, "MT.Magia.Ocultos");
        // The strings are compared by reference, so storing a new string under the same key counts
        // as a change even if the text is equal; the 0.5 s limit refreshes anyway, for example
        // when CanCast starts to pass after a rank up.
        if (p == _cacheP && Time.time < _cHasta && (object)aprendidos == _cAprendidos && (object)ocultos == _cOcultos
            && ShowHidden == _cVerOcultos && Equipado == _cEquipado) return;
        _cacheP = p; _cAprendidos = aprendidos; _cOcultos = ocultos; _cVerOcultos = ShowHidden; _cEquipado = Equipado; _cHasta = Time.time + 0.5f;
        var listados = Pergaminos.Known(p);
        var aprendidosNuevos = new List<Spell>();
        // A spell must both be listed in the player's scrolls and pass CanCast; the result keeps
        // SpellBook.All order.
        foreach (var s in SpellBook.All) if (listados.Contains(s.Id) && Pergaminos.CanCast(p, s)) aprendidosNuevos.Add(s);
        var conocidos = new List<Spell>();
        // The equipped spell stays in the list even when hidden, so Choose can find its index.
        foreach (var s in aprendidosNuevos) if (ShowHidden || !Grimorio.IsHidden(p, s.Id) || s.Id == Equipado) conocidos.Add(s);
        // Only remaps when the old index is valid in the old list; if the selected spell vanished
        // from the new list the old index stays and is clamped later.
        if (Instance != null && _conocidos.Count > 0 && Instance._selected >= 0 && Instance._selected < _conocidos.Count)
        {   // la selección sigue al mismo hechizo si cambia el orden (p.ej. al activar "Mostrar ocultos")
            int si = conocidos.IndexOf(_conocidos[Instance._selected]);
            if (si >= 0) Instance._selected = si;
        }
        // The lists are replaced rather than filled, so a caller that still holds the previous
        // list keeps its old contents.
        _aprendidos = aprendidosNuevos; _conocidos = conocidos;
    }

    /// <summary>Deja la magia en reposo: cancela recitados, cargas y canalizados (devolviendo el maná de la carga)
    /// y borra el bloqueo de ataque que pudiera quedar.</summary>
    internal static void Reiniciar(Player p)
    {
        // Clears the attack block and the spell attack flag first, so they are reset even when
        // there is no instance.
        BloqueoAtaque = false; BloqueoAtaqueHasta = 0f;
        AllowNextAttack = false;
        var inst = Instance; if (inst == null) return;
        if (inst.HechizoRecitando != null)
        { inst.HechizoRecitando = null; inst._reciteFromAttack = false; p.GetSEMan().RemoveStatusEffect("MT_Recitando".GetStableHashCode(), false); }
        // A charge gives back all mana paid for charging before the charge is cancelled, so
        // nothing is lost.
        if (inst.HechizoCargando != null)
        {
            if (inst._chargePaid > 0f) { p.AddEitr(inst._chargePaid); inst._chargePaid = 0f; }
            inst.CancelStoneCharge();
        }
        // Ending a sustained spell starts its cooldown, the same as releasing it.
        if (inst.HechizoManteniendo != null) { Esperas.Empezar(p, inst.HechizoManteniendo); inst.HechizoManteniendo = null; LevitarAnim.EndPose(); }
        if (Pending != null) { Pending = null; inst.ClearStoneChargeVisual(); }
        // The second spell, recitation markers and loop animation are cleared last so no state is
        // left over for the next cast.
        inst.TerminarSegundo(p);
        inst.LimpiarRecitado();
        inst.StopLoopAnim(p);
    }

    public static Spell Elegido(Player p)
    {
        // Reads the saved selection; returns null when the player is null, nothing is saved, or
        // the saved Id no longer matches any spell.
        if (p == null || !p.m_customData.TryGetValue(SelKey, out var id)) return null;
        foreach (var s in SpellBook.All) if (s.Id == id) return s;
        return null;
    }

    /// <summary>Hay magia operativa (recitado, carga, canalizado o proyectil pendiente): bloquea ataque y escudo.</summary>
    public static bool IsActiveCasting => Instance != null
        && (Instance.HechizoRecitando != null || Instance.HechizoCargando != null || Instance.HechizoManteniendo != null || Pending != null);

    /// <summary>Anticlic en este frame: clic derecho del ratón o el botón "SecondaryAttack"; con magia en curso basta con mantenerlo.</summary>
    public static bool AnticlickPressed()
        => ZInput.GetMouseButtonDown(1) || ZInput.GetButtonDown("SecondaryAttack")
        || ZInput.GetKeyDown(KeyCode.Mouse1, false) || ((IsActiveCasting || SegundoActivo) && (ZInput.GetMouseButton(1) || ZInput.GetButton("SecondaryAttack")));

    /// <summary>Cancela de inmediato el recitado/carga/canalizado en curso (clic derecho, combo…). True si había algo.</summary>
    public static bool CancelCurrentCast(Player p)
    {
        // Nothing to do unless a main spell or a second spell is active.
        if (Instance == null || p == null || (!IsActiveCasting && !SegundoActivo)) return false;
        string nombre = null;
        bool cancelado = false;
        // The message uses the recited spell's name over the second spell's; the charge, sustain
        // and pending branches fill the name only if it is still empty.
        if (SegundoActivo) { nombre = Instance._segundo.Name; Instance.TerminarSegundo(p); cancelado = true; }
        // Clears the held key, the full-recital bonus and the early-release mark before the phases
        // are torn down, so none of them carries into the next cast.
        Instance.LimpiarRecitado();
        if (Instance.HechizoRecitando != null)
        { nombre = Instance.HechizoRecitando.Name; Instance.HechizoRecitando = null; Instance._reciteFromAttack = false; p.GetSEMan().RemoveStatusEffect("MT_Recitando".GetStableHashCode(), false); Instance.StopLoopAnim(p); cancelado = true; }
        if (Instance.HechizoCargando != null)
        {   // una carga cancelada devuelve el maná pagado
            nombre ??= Instance.HechizoCargando.Name;
            if (Instance._chargePaid > 0f) { p.AddEitr(Instance._chargePaid); Instance._chargePaid = 0f; }
            // Unlike a normal release, a cancelled charge refunds what was paid and clears the
            // previews and the pending projectile through CancelStoneCharge.
            Instance.CancelStoneCharge(); Instance._reciteFromAttack = false; cancelado = true;
        }
        if (Instance.HechizoManteniendo != null)
        { nombre ??= Instance.HechizoManteniendo.Name; Esperas.Empezar(p, Instance.HechizoManteniendo); Instance.HechizoManteniendo = null; Instance.StopLoopAnim(p); LevitarAnim.EndPose(); cancelado = true; }
        // A pending projectile is dropped without firing, and its charge preview is removed.
        if (Pending != null) { nombre ??= Pending.Name; Pending = null; Instance.ClearStoneChargeVisual(); cancelado = true; }
        if (cancelado)
        {
            // Stops the loop and the attack animation once more, whichever branches ran.
            Instance.StopLoopAnim(p); EndSustainAnim(p);
            // The 0.35 s block is cleared by Update only once the attack buttons are released,
            // capped at 2 s past this time.
            BloqueoAtaque = true; BloqueoAtaqueHasta = Time.time + 0.35f;
            // el mismo clic no debe arrancar un ataque justo después de cancelar
            BloqueoClic.Bloquear(0.35f);
            // Example: cancelling a charging spell named "X" shows "X - " followed by the cancel
            // text; with no name only the cancel text is shown.
            string aviso = nombre != null ? nombre + " - " + I18n.Tr.Get("magia_cancelled") : I18n.Tr.Get("magia_cancelled");
            p.Message(MessageHud.MessageType.TopLeft, aviso);
            return true;
        }
        return false;
    }

    /// <summary>Teclas de juego solo si no se está escribiendo, en un chat, ni hay menú/inventario abierto.</summary>
    internal static bool CanTakeInput() => (Chat.instance == null || !Chat.instance.HasFocus()) && PRIRONOR.Core.UI.MediadorFocoUI.JuegoPuedeUsarTeclado();

    /// <summary>
    /// Favourite shortcuts need the option on, a living player with a focus, free input, and no
    /// recitation or charge running; a sustained spell does not block them.
    /// </summary>
    internal static bool CanUseFavorites() => MTMagiaPlugin.FavoriteShortcuts.Value && Player.m_localPlayer != null
        && !Player.m_localPlayer.IsDead() && Focus.HasFocus(Player.m_localPlayer) && CanTakeInput()
        && Instance != null && Instance.HechizoRecitando == null && Instance.HechizoCargando == null;

    /// <summary>
    /// Per-frame driver; the order of the steps matters, as each step may cancel a cast or return
    /// early.
    /// </summary>
    private void Update()
    {
        // Runs before any player check, so weather keeps ticking with no player.
        Weather.Tick();
        // After the block window ends, the block stays while any attack button is held, but for at
        // most 2 s more; once released or past that cap, it is cleared.
        if (BloqueoAtaque && Time.time >= BloqueoAtaqueHasta
            && (ZInput.GetButton("Attack") || ZInput.GetButton("SecondaryAttack") || ZInput.GetMouseButton(0) || ZInput.GetMouseButton(1))
            && Time.time - BloqueoAtaqueHasta <= 2f) { }   // aún pulsados: seguirá hasta soltarlos (tope de seguridad: 2 s)
        else if (BloqueoAtaque && Time.time >= BloqueoAtaqueHasta) BloqueoAtaque = false;
        var p = Player.m_localPlayer;
        // With no living player the recitation and charge are dropped and the menu closed; the
        // rest of the frame is skipped.
        if (p == null || p.IsDead())
        {
            HechizoRecitando = null;
            CancelStoneCharge();
            if (MenuOpen) ToggleMenu(false);
            return;
        }
        // A spell with a charge preview is cancelled as soon as the focus is lost, input is taken
        // by a UI, or the player staggers.
        if (HechizoCargando != null || Pending != null)
        {   // sin atención del grimorio (inventario, tambaleo...) la carga no se queda colgada
            if (ChargePreview(HechizoCargando) || ChargePreview(Pending))
                if (!Focus.HasFocus(p) || !CanTakeInput() || p.IsStaggering()) CancelStoneCharge();
        }
        // The preview is updated every frame, including while the menu is open, and removes itself
        // when nothing with a preview is charging or pending.
        UpdateStoneChargeVisual(p);
        // The watchdog runs before the menu check so a stuck attack animation is cut even with the
        // menu open.
        Watchdog(p);
        // With the menu open, ranks, levitation, affinity, cancelling and casting all wait.
        if (UpdateMenu(p)) return;   // panel abierto: no lanza ni lee la rueda
        Afinidad.Roll(p);
        UpdateRanks(p);
        Levitacion.Tick(p);

        // Aterrizar no depende del grimorio equipado: quien levita siempre puede bajar.
        if (CanTakeInput())
        {
            // Three ways to land: the land key, an attack click while levitar is the saved
            // selection, or the levitate key again.
            if (MTKeys.Down(MTKeys.Aterrizar) && Levitacion.Active) Levitacion.Stop(p, I18n.Tr.Get("magia_land"));
            else if (Levitacion.Active && ZInput.GetButtonDown("Attack") && Focus.HasFocus(p)
                && p.m_customData.TryGetValue(SelKey, out var levAtk) && levAtk == "levitar")
                Levitacion.Stop(p, I18n.Tr.Get("magia_land"));
            else if (MTKeys.Down(MTKeys.Levitar) && Levitacion.Active) Levitacion.Stop(p, I18n.Tr.Get("magia_land"));
        }
        // un proyectil pendiente que no llega a dispararse caduca
        if (_pending != null && Time.time - _pendingSince > 2.5f) _pending = null;
        // botón derecho cancela el recitado, la carga o el mantenido
        if (CanTakeInput() && AnticlickPressed() && (IsActiveCasting || SegundoActivo)) { CancelCurrentCast(p); return; }
        // The second spell is ticked before the main phase, so it keeps running during a
        // recitation, charge or sustain.
        UpdateSegundo(p);
        // While a phase is active it owns the frame, so the wheel and the cast key are not read.
        if (FaseActual() is { } fase) { fase.Actualizar(p); return; }
        if (!CanTakeInput()) return;

        // With no shown spells there is nothing to select or cast.
        var known = Known(p);
        if (known.Count == 0) return;
        _selected = Mathf.Clamp(_selected, 0, known.Count - 1);
        // When the local player object changes, the saved selection is read again and the 15 s
        // wait starts over.
        if (_selPlayer != p) { _selPlayer = p; _selDesde = Time.time; _selPendiente = p.m_customData.TryGetValue(SelKey, out var persistido) ? persistido : null; }
        if (_selPendiente != null)
        {   // el personaje aún no ha cargado su magia: no guardes un hechizo fantasma como seleccionado
            // The selection is only saved back once the saved spell has been found or the wait has
            // run out, so a list that is still loading does not overwrite the saved choice.
            int existente = known.FindIndex(x => x.Id == _selPendiente);
            if (existente >= 0) { _selected = existente; _selPendiente = null; }
            else if (Time.time - _selDesde > 15f) _selPendiente = null;
        }
        else if (!p.m_customData.TryGetValue(SelKey, out var anterior) || anterior != known[_selected].Id)
            p.m_customData[SelKey] = known[_selected].Id;
        // Alt reverses the next-spell key and turns the wheel into a jump between ready spells.
        bool alt = ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false);
        // Adding Count-1 modulo Count steps back one: with 5 spells, index 0 goes to 4 under Alt,
        // and 4 goes to 0 without it.
        if (MTKeys.Down(MTKeys.SiguienteHechizo)) _selected = (_selected + (alt ? known.Count - 1 : 1)) % known.Count;
        // The flag brackets only the wheel read, so the wheel hooks can tell this read apart from
        // others.
        ReadingWheel = true;
        float wheel = ZInput.GetMouseScrollWheel();
        ReadingWheel = false;
        // Wheel up moves backwards through the ready spells, wheel down forwards.
        if (alt && wheel != 0f) CambiarEntreListos(p, known, wheel > 0f ? -1 : 1);
        // A cast key set to None turns the key off; casting then only happens through the attack
        // or the bar.
        if (MTKeys.Lanzar.Value != KeyCode.None && MTKeys.Down(MTKeys.Lanzar)) TryCast(p, known[_selected]);
    }

    /// <summary>Cambia la selección de la rueda entre los hechizos que la barra de artes muestra listos,
    /// en orden y dando la vuelta.</summary>
    private readonly PRIRONOR.Core.Rueda.RuedaOpcion[] _opcionesBarra = new PRIRONOR.Core.Rueda.RuedaOpcion[4];
    /// <summary>
    /// Buffers reused on every call to avoid allocations: four slots filled by the bar provider and
    /// the list of ready indices.
    /// </summary>
    private readonly List<int> _listos = new List<int>(8);
    /// <summary>
    /// Collects the known-list indices of spells the skill bar shows as available with no cooldown,
    /// then steps the selection through them with wrap-around.
    /// </summary>
    private void CambiarEntreListos(Player p, List<Spell> known, int paso)
    {
        var prov = PRIRONOR.Core.Barra.BarraArtes.Para(p);
        // No bar provider for this player means no ready spells can be found, so the selection
        // stays.
        if (prov == null) return;
        _listos.Clear();
        // The slot buffer is cleared before filling, so slots the provider leaves untouched read
        // as null and are skipped.
        System.Array.Clear(_opcionesBarra, 0, _opcionesBarra.Length);
        prov.Llenar?.Invoke(p, _opcionesBarra);
        for (int n = 0; n < PRIRONOR.Core.Barra.BarraArtes.Activas; n++)
        {
            // Slots past the first four come from the extra packs: with Activas 6, n 4 and 5 ask
            // Extra for indices 0 and 1.
            var op = n < _opcionesBarra.Length ? _opcionesBarra[n] : PRIRONOR.Core.Barra.PacksArtes.Extra(p, prov, n - _opcionesBarra.Length);
            // Skips empty slots, non-spell entries, unavailable ones and those still on cooldown.
            if (op == null || op.Dato is not Spell sp || !op.Disponible || op.Espera > 0f) continue;
            int idx = known.IndexOf(sp);
            // Falls back to matching by Id when the bar holds a different Spell instance than the
            // known list.
            if (idx < 0) idx = known.FindIndex(x => x.Id == sp.Id);
            if (idx >= 0 && !_listos.Contains(idx)) _listos.Add(idx);
        }
        // No ready spell plays the fail tone and leaves the selection unchanged.
        if (_listos.Count == 0) { PRIRONOR.Core.Tono.Fallo(); return; }
        int at = _listos.IndexOf(_selected);
        // Example: ready [2, 5, 7], selected 5 and step +1 gives 7; from 7 it wraps to 2. If the
        // selection is not in the list, +1 jumps to the first and -1 to the last.
        int siguiente = at < 0 ? (paso > 0 ? 0 : _listos.Count - 1) : ((at + paso) + _listos.Count) % _listos.Count;
        _selected = _listos[siguiente];
        PRIRONOR.Core.Tono.Clic(true);
    }

    private static string Fav => I18n.Tr.Get("magia_favorite");

    /// <summary>
    /// Checks promotion every 2 s; a promoted school shows the new rank, any boss woken for that
    /// rank, writes the journal and runs the learning hook 3 s later.
    /// </summary>
    private void UpdateRanks(Player p)
    {   // subida de rango por escuela (Escuelas.UpdateRank), revisada cada 2 s
        _rankTimer += Time.deltaTime;
        if (_rankTimer < 2f) return;
        _rankTimer = 0f;
        foreach (Escuela e in Escuelas.All)
        {
            // A school that was not promoted may still show a one-time warning about why the next
            // rank is blocked.
            if (!Escuelas.UpdateRank(p, e)) { AvisoBloqueo(p, e); continue; }
            string aviso = I18n.Tr.Get("magia_are_now", Escuelas.RankNames[Escuelas.StoredRank(p, e)], Escuelas.Name(e));
            // The boss table is indexed by the new stored rank; an empty entry adds no boss line.
            string jefe = Escuelas.JefesPorRango()[Escuelas.StoredRank(p, e)];
            if (!string.IsNullOrEmpty(jefe)) aviso += "\n" + I18n.Tr.Get("magia_rank_boss_awoke", I18n.Tr.Localize(PRIRONOR.Core.Diario.EventosCore.NombreJefe(JefeVencido(p, jefe))));
            p.Message(MessageHud.MessageType.Center, aviso);
            // Copies the school and rank so the delayed closure keeps this iteration's values.
            Escuela esLocal = e; int rangoLocal = Escuelas.StoredRank(p, e);
            DiarioMagia.RangoSubido(p, esLocal, rangoLocal);
            // The player is checked again when the delay fires, since it may be gone by then.
            SpellRunner.After(3f, () => { if (p != null) Aprendizaje.AlSubirRango(p, esLocal, rangoLocal); });
        }
    }

    /// <summary>
    /// Picks the first boss in a "|"-separated list that the player has defeated, else the first
    /// listed: for "A|B" with only B defeated it returns "B"; with none, "A".
    /// </summary>
    private static string JefeVencido(Player p, string req)
    { foreach (var j in req.Split('|')) if (Escuelas.Defeated(p, j.Trim())) return j.Trim(); return req.Split('|')[0].Trim(); }

    /// <summary>Aviso de que el siguiente rango está bloqueado (faltan enemigos o un jefe vencido): una vez por
    /// escuela y rango, guardado en los datos del personaje.</summary>
    private static void AvisoBloqueo(Player p, Escuela e)
    {
        // Warns only when the level-derived rank is missing enemies or a boss, and that rank has
        // reached the stored one.
        int demostrado = Escuelas.RankFromLevel(p, e, out var falta);
        if (falta != RangoRules.Falta.Enemigos && falta != RangoRules.Falta.Jefe) return;
        if (demostrado < Escuelas.StoredRank(p, e)) return;
        int siguiente = demostrado + 1;
        // No warning past rank 6, the top of the rank tables.
        if (siguiente > 6) return;
        // One key per school and target rank, so each blocked rank is announced once per
        // character, even across sessions.
        string key = "MT.Magia.AvisoBloqueo." + e + "." + siguiente;
        if (p.m_customData.ContainsKey(key)) return;
        p.m_customData[key] = "1";
        p.Message(MessageHud.MessageType.Center, I18n.Tr.Get(falta == RangoRules.Falta.Jefe
            ? "magia_rank_blocked_boss" : "magia_rank_blocked_enemies", Escuelas.Name(e)));
    }

    // ---- Animación en bucle ----

    private bool _loopAnim;
    /// <summary>
    /// Whether the loop parameter is a bool (held on) or a trigger (fired again by KeepLoopAnim),
    /// the parameter name, when it last fired, and whether a looping state has been seen in this
    /// run.
    /// </summary>
    private bool _loopBool;
    /// <summary>
    /// Shared across instances, so each animation name is logged only once per session.
    /// </summary>
    private static readonly HashSet<string> _loopLogged = new HashSet<string>();
    private string _loopName;
    private float _loopAt;
    private bool _loopVisto;
    /// <summary>
    /// Seconds to wait for any layer to leave its starting state before the trigger is treated as
    /// lost and fired again.
    /// </summary>
    private const float LoopRespaldo = 0.9f;

    /// <summary>Bucle de la animación de canalizar/mantener. Si la animación es un bool se deja activa;
    /// si es un trigger, <see cref="KeepLoopAnim"/> la relanza al terminar cada ciclo.</summary>
    private void StartLoopAnim(Player p, string anim = null)
    {
        // Does nothing while a loop is running, so UpdateCharge and UpdateSustain can call it
        // every frame and it only starts once.
        if (_loopAnim || p == null) return;
        _loopAnim = true;
        _loopName = anim ?? SustainAnim();
        _loopAt = Time.time;
        _loopVisto = false;
        // The baseline is taken before the parameter is set, so KeepLoopAnim can spot the first
        // layer that moves away from it.
        LoopBaseline(p);
        var ac = PRIRONOR.Core.Campos.Anim.Invoke(p);
        if (ac == null) return;
        _loopBool = ac.HasParameter(_loopName, AnimatorControllerParameterType.Bool);
        if (_loopBool) ac.SetBool(_loopName, true);
        else ac.SetTrigger(_loopName);
        // una vez por animación: basta para diagnosticar sin llenar el log
        if (_loopLogged.Add(_loopName))
            MTMagiaPlugin.Log.LogInfo("Animación de canalizar '" + _loopName + "': " + (_loopBool ? "bucle (bool)" : "trigger, se relanza"));
    }

    /// <summary>
    /// Layer and state hash of the loop, -1 until KeepLoopAnim finds them, plus the state hash of
    /// every layer when the loop was started.
    /// </summary>
    private int _loopLayer = -1, _loopHash;
    private int[] _loopBase;

    private static UnityEngine.Animator AnimatorOf(Player p) => PRIRONOR.Core.Campos.Animador.Invoke(p);

    /// <summary>Estado actual de cada capa del animador del jugador, tomado con la pose recién dada.</summary>
    private void LoopBaseline(Player p)
    {
        // Stores the current state hash of every layer and forgets the loop layer; with no
        // animator the baseline stays null and KeepLoopAnim only uses its fallback.
        var anim = AnimatorOf(p);
        _loopLayer = -1; _loopHash = 0;
        _loopBase = null;
        if (anim == null) return;
        _loopBase = new int[anim.layerCount];
        for (int l = 0; l < anim.layerCount; l++)
            _loopBase[l] = anim.GetCurrentAnimatorStateInfo(l).fullPathHash;
    }

    /// <summary>
    /// Takes a new baseline and fires the trigger again, so detection starts over for the next
    /// cycle.
    /// </summary>
    private void RelanzarLoop(Player p)
    {
        LoopBaseline(p);
        _loopAt = Time.time;
        PRIRONOR.Core.Campos.Anim.Invoke(p)?.SetTrigger(_loopName);
    }

    /// <summary>Mantiene un trigger en bucle mirando el animador desde la pose dada:<br/>
    /// · si ninguna capa cambia tras un margen, el trigger se perdió: relanza;<br/>
    /// · si la capa vuelve al estado de partida, el ciclo acabó: relanza;<br/>
    /// · si el estado no es de bucle y llega casi al final: ciclo único acabado, relanza.</summary>
    private void KeepLoopAnim(Player p)
    {
        // Bool loops need no help: the bool stays on until StopLoopAnim.
        if (!_loopAnim || p == null || _loopBool) return;
        var anim = AnimatorOf(p);
        if (anim == null) return;
        float since = Time.time - _loopAt;
        if (_loopLayer < 0)
        {   // aún sin pose propia: la primera capa que abandone su estado de partida la marca
            // After 0.15 s, the first layer not in transition whose state differs from the
            // baseline becomes the loop layer.
            if (_loopBase != null && since > 0.15f)
                for (int l = 0; l < anim.layerCount && l < _loopBase.Length; l++)
                {
                    if (anim.IsInTransition(l)) continue;
                    var s = anim.GetCurrentAnimatorStateInfo(l);
                    if (s.fullPathHash != _loopBase[l]) { _loopLayer = l; _loopHash = s.fullPathHash; break; }
                }
            if (_loopLayer < 0 && since > LoopRespaldo) RelanzarLoop(p);      // respaldo: nada cambió, el trigger se perdió
            return;
        }
        // Waits out transitions so a blend is not taken for the end of a cycle.
        if (anim.IsInTransition(_loopLayer)) return;
        var st = anim.GetCurrentAnimatorStateInfo(_loopLayer);
        // Follows a state change within the loop layer, so a multi-state animation keeps its
        // latest state.
        if (st.fullPathHash != _loopHash && st.fullPathHash != _loopBase[_loopLayer]) _loopHash = st.fullPathHash;
        bool volvioABase = st.fullPathHash == _loopBase[_loopLayer];
        if (st.loop) _loopVisto = true;
        // A one-shot state that is 97% done ends the cycle, but only if no looping state has been
        // seen, so a looping clip is never cut partway.
        bool cicloUnico = !_loopVisto && !st.loop && st.normalizedTime >= 0.97f;
        // Needs 0.3 s since the last fire so a cycle is not re-fired on the frame it begins.
        if ((volvioABase || cicloUnico) && since > 0.3f) RelanzarLoop(p);
    }

    /// <summary>Animación de alzar las manos (bastones de invocar), usada por el Pilar de Tierra y los muros.</summary>
    private static string _raiseAnim;
    /// <summary>
    /// Takes the attack animation from the first summon staff prefab that has one, falling back to
    /// the sustain animation; the result is cached, so the log line appears once.
    /// </summary>
    private static string RaiseAnim()
    {
        if (_raiseAnim != null) return _raiseAnim;
        foreach (var baston in new[] { "StaffSkeleton", "StaffRedTroll", "StaffGreenRoots" })
        {
            var a = ObjectDB.instance?.GetItemPrefab(baston)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackAnimation;
            if (!string.IsNullOrEmpty(a)) { _raiseAnim = a; break; }
        }
        _raiseAnim ??= SustainAnim();
        MTMagiaPlugin.Log.LogInfo("Animación del Pilar de Tierra: " + _raiseAnim);
        return _raiseAnim;
    }

    /// <summary>Gesto corto de lanzar, tomado del primer bastón de ataque que lo tenga.</summary>
    private static string _lanzarAnim;
    /// <summary>
    /// Same lookup over the attack staffs, cached after the first call; it falls back to the
    /// sustain animation.
    /// </summary>
    internal static string LanzarAnim()
    {
        if (_lanzarAnim != null) return _lanzarAnim;
        foreach (var baston in new[] { "StaffFireball", "StaffIceShards", "StaffLightning" })
        {
            var a = ObjectDB.instance?.GetItemPrefab(baston)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackAnimation;
            if (!string.IsNullOrEmpty(a)) { _lanzarAnim = a; break; }
        }
        _lanzarAnim ??= SustainAnim();
        MTMagiaPlugin.Log.LogInfo("Animación de lanzar con tecla rápida: " + _lanzarAnim);
        return _lanzarAnim;
    }

    /// <summary>El personaje está libre para hacer el gesto de lanzar: sin ataque, bloqueo, esquiva ni magia en curso.</summary>
    private bool Libre(Player p)
        => p != null && !p.InAttack() && !p.IsBlocking() && !p.InDodge() && !p.IsSitting()
            && !p.IsAttached() && !p.IsSwimming() && p.IsOnGround()
            && HechizoRecitando == null && HechizoCargando == null && HechizoManteniendo == null;

    /// <summary>
    /// Plays the short cast gesture: a bool parameter is set true and then false after the wait; a
    /// trigger parameter is just fired.
    /// </summary>
    private static IEnumerator GestoLanzar(Player p, float segundos)
    {
        var ac = PRIRONOR.Core.Campos.Anim.Invoke(p);
        if (ac == null) yield break;
        string anim = LanzarAnim();
        bool trigger = ac.HasParameter(anim, AnimatorControllerParameterType.Bool);
        if (trigger) ac.SetBool(anim, true); else ac.SetTrigger(anim);
        yield return new WaitForSeconds(segundos);
        if (trigger && p != null)
            PRIRONOR.Core.Campos.Anim.Invoke(p)?.SetBool(anim, false);
    }

    /// <summary>
    /// The same as GestoLanzar, but with the hand-raising animation.
    /// </summary>
    private static IEnumerator GestoAlzar(Player p, float segundos)
    {
        var ac = PRIRONOR.Core.Campos.Anim.Invoke(p);
        if (ac == null) yield break;
        string anim = RaiseAnim();
        bool trigger = ac.HasParameter(anim, AnimatorControllerParameterType.Bool);
        if (trigger) ac.SetBool(anim, true); else ac.SetTrigger(anim);
        yield return new WaitForSeconds(segundos);
        if (trigger && p != null)
            PRIRONOR.Core.Campos.Anim.Invoke(p)?.SetBool(anim, false);
    }

    /// <summary>
    /// Turns off a bool loop and cuts the attack animation; it does nothing if no loop is running,
    /// so repeated calls are harmless.
    /// </summary>
    private void StopLoopAnim(Player p)
    {
        if (!_loopAnim) return;
        _loopAnim = false;
        if (p != null && _loopBool) PRIRONOR.Core.Campos.Anim.Invoke(p)?.SetBool(_loopName, false);
        _loopBool = false;
        if (p != null) EndSustainAnim(p);
    }

    // Animación de ataque con el grimorio sin hechizo en curso (teleporte, muerte, cancelación
    // sin limpiar): se da margen y se corta.
    private float _stuckSince = -1f;
    /// <summary>
    /// Stops the loop when no spell is active, and cuts an attack animation from the grimoire that
    /// has run over 2 s with no spell in progress.
    /// </summary>
    private void Watchdog(Player p)
    {
        bool hechizoActivo = HechizoCargando != null || HechizoManteniendo != null || Pending != null || HechizoRecitando != null;
        if (!hechizoActivo && _loopAnim) StopLoopAnim(p);
        // Any active spell, no attack, or no grimoire resets the timer, so only an unbroken 2 s
        // stall is cut.
        if (hechizoActivo || !p.InAttack() || !Focus.CastsGrimoire(p)) { _stuckSince = -1f; return; }
        if (_stuckSince < 0f) { _stuckSince = Time.time; return; }
        if (Time.time - _stuckSince > 2f)
        {
            _stuckSince = -1f;
            EndSustainAnim(p);
            MTMagiaPlugin.Log.LogWarning("Magia: animación atascada sin hechizo en curso; se ha cortado");
        }
    }

    /// <summary>
    /// On losing window focus a sustained spell is ended with its cooldown, and any charge or
    /// pending projectile is cancelled without a refund.
    /// </summary>
    private void OnApplicationFocus(bool focus)
    {   // Alt-Tab: la tecla de mantener se quedaría pulsada para el juego y el hechizo no se soltaría nunca
        if (focus) return;
        var p = Player.m_localPlayer;
        if (HechizoManteniendo != null) { Esperas.Empezar(p, HechizoManteniendo); HechizoManteniendo = null; LevitarAnim.EndPose(); }
        CancelStoneCharge();
        StopLoopAnim(p);
    }

    /// <summary>Corta la animación de ataque en curso: detiene el ataque actual y dispara "attack_abort".</summary>
    private static void EndSustainAnim(Player p)
    {
        // Stops the current attack and clears it through the field accessor; a throw from Stop is
        // logged once and the field is still cleared.
        var atk = PRIRONOR.Core.Campos.AtaqueActual.Invoke(p);
        if (atk != null) { try { atk.Stop(); } catch (Exception e) { PRIRONOR.Core.AvisoUnaVez.Log("CasterAnimacion:178", e); } PRIRONOR.Core.Campos.AtaqueActual.Invoke(p) = null; }
        var ac = PRIRONOR.Core.Campos.Anim.Invoke(p);
        if (ac == null) return;
        // The abort trigger and the rapid-fire bool are set only when the character has an
        // animator.
        ac.SetTrigger("attack_abort");
        ac.SetBool("attack_rapidfire", false);
        // Only logs if the player is still attacking half a second later; it does not retry.
        SpellRunner.After(0.5f, () => { if (p != null && p.InAttack()) MTMagiaPlugin.Log.LogWarning("La animación de hechizo mantenido no se cortó (sigue en ataque)"); });
    }

    /// <summary>Animación de ataque usada para los hechizos mantenidos, tomada del primer bastón que la tenga.</summary>
    private static string _sustainAnim;
    /// <summary>
    /// Looks through three staffs for an attack animation, uses "staff_fireball" if none has one,
    /// and caches the result.
    /// </summary>
    internal static string SustainAnim()
    {
        if (_sustainAnim != null) return _sustainAnim;
        foreach (var name in new[] { "StaffIceShards", "StaffLightning", "StaffFireball" })
        {
            var anim = ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackAnimation;
            if (!string.IsNullOrEmpty(anim)) { _sustainAnim = anim; break; }
        }
        _sustainAnim ??= "staff_fireball";
        MTMagiaPlugin.Log.LogInfo("Animación de hechizos mantenidos: " + _sustainAnim);
        return _sustainAnim;
    }

    /// <summary>Pide terminar el hechizo mantenido en el siguiente tick.</summary>
    public static void StopSustain()
    {
        // Only sets a flag; UpdateSustain reads and clears it on its next tick, so the sustain
        // ends with its usual cleanup and cooldown.
        if (Instance != null) Instance._stopRequested = true;
    }

    /// <summary>Indica si un hechizo muestra su proyectil mientras se carga: piedras, orbes de fuego y de agua/hielo.</summary>
    private static bool ChargePreview(Spell s)
        => s != null && (ConoPiedra.Contains(s.Id) || OrbeFuego.Contains(s.Id) || OrbeHielo.Contains(s.Id));

    // Hechizos que se lanzan con el gesto de alzar las manos.
    private static readonly HashSet<string> AlzarManos = new HashSet<string> { "muro_tierra", "fortaleza_tierra", "nova_hielo" };

    /// <summary>
    /// True from the start of a sustained cast until its first tick has cast, so Cast can tell the
    /// opening tick; UpdateSegundo sets it for its own first tick and then restores it.
    /// </summary>
    public static bool SustainStarted;

    /// <summary>Proyectiles de piedra: se muestran girando delante de la mano mientras cargan.</summary>
    internal static readonly HashSet<string> ConoPiedra = new HashSet<string> { "bala_piedra" };
    /// <summary>Orbes de fuego, mostrados sobre la mano mientras cargan.</summary>
    internal static readonly HashSet<string> OrbeFuego = new HashSet<string> { "bola_fuego", "lluvia_brasas" };
    /// <summary>Orbes de agua y hielo, mostrados sobre la mano mientras cargan.</summary>
    internal static readonly HashSet<string> OrbeHielo = new HashSet<string> { "bala_agua", "cascada", "lanza_hielo" };

    /// <summary>
    /// Preview objects owned by this component: the orb and the spell it was made for, the ice
    /// lance, two side orbs, the spinning stone, and its current roll angle.
    /// </summary>
    private ChargeOrb _chargeOrb;
    private string _chargeOrbFor;
    private LanzaHielo _lanzaCarga;
    private readonly ChargeOrb[] _orbesLado = new ChargeOrb[2];
    private StoneBulletVisual _stoneChargeVisual;
    private float _stoneChargeRoll;

    /// <summary>
    /// Places and scales the preview for the charging or pending spell each frame, and publishes
    /// the charge fraction for other players.
    /// </summary>
    private void UpdateStoneChargeVisual(Player p)
    {
        var activeSpell = HechizoCargando ?? Pending;
        if (!ChargePreview(activeSpell)) { ClearStoneChargeVisual(); return; }
        // Fire orbs sit higher above the hand by the configured height; stone and water previews
        // start at the hand.
        Vector3 origin = StoneBullet.Origin(p) + (OrbeFuego.Contains(activeSpell.Id) ? Vector3.up * MTMagiaPlugin.AlturaFuego.Value : Vector3.zero);
        Vector3 dir = Fx.AimPoint(p, 60f) - origin;
        // When the aim point is on top of the hand, the player's facing is used so LookRotation
        // never gets a zero vector.
        if (dir.sqrMagnitude < 1e-3f) dir = ((Component)p).transform.forward;
        // Normalises the multiplier to 0..1: with MaxCharge 3.5 and a multiplier of 2.25, f =
        // (2.25-1)/(3.5-1) = 0.5.
        float f = Mathf.InverseLerp(1f, MaxCharge(p, activeSpell), _chargeMult);
        CargaCompartida.Publicar(p, activeSpell.Id, f);
        if (HechizoCargando != null)
        {   // zumbido de carga: 1 para la piedra, 2 para el fuego
            // The hum index is 1 for stone and 2 for fire; water and ice spells make no hum.
            if (ConoPiedra.Contains(activeSpell.Id)) ZumbidoCarga.Sonar(p, f, 1);
            else if (OrbeFuego.Contains(activeSpell.Id)) ZumbidoCarga.Sonar(p, f, 2);
        }
        if (activeSpell.Id == "lanza_hielo")
        {
            // The ice lance has its own visual; creating it clears any orb or stone preview left
            // from another spell.
            if (_lanzaCarga == null) { ClearStoneChargeVisual(); _lanzaCarga = LanzaHielo.CrearCarga(); }
            _lanzaCarga.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(dir));
            _lanzaCarga.Heat = f;
            return;
        }
        if (!ConoPiedra.Contains(activeSpell.Id))
        {
            // A new orb is built when the spell changes, since fire and ice orbs use different
            // colours.
            if (_chargeOrb == null || _chargeOrbFor != activeSpell.Id)
            {
                ClearStoneChargeVisual();
                bool fire = OrbeFuego.Contains(activeSpell.Id);
                _chargeOrb = fire
                    ? ChargeOrb.Create(new Color(1f, 0.45f, 0.1f), new Color(0.25f, 0.45f, 1f), new Color(0.65f, 0.15f, 1f))
                    : ChargeOrb.Create(new Color(0.5f, 0.8f, 1f), new Color(0.7f, 0.9f, 1f), new Color(0.9f, 0.97f, 1f));
                _chargeOrbFor = activeSpell.Id;
            }
            _chargeOrb.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(dir));
            // Size grows as the multiplier to the power 0.85: a multiplier of 2 gives about 1.80,
            // and about 2.88 for lluvia_brasas with its 1.6 factor.
            float tam = Mathf.Pow(_chargeMult, 0.85f) * (activeSpell.Id == "lanza_hielo" ? 1.3f : activeSpell.Id == "lluvia_brasas" ? 1.6f : 1f);
            _chargeOrb.transform.localScale = Vector3.one * tam;
            _chargeOrb.Heat = f;
            // An orb preview drops any side orbs.
            ClearOrbesLado();
            return;
        }
        if (_stoneChargeVisual == null) _stoneChargeVisual = StoneBullet.AddVisual(null);
        // If the stone visual cannot be made, the preview is skipped this frame and tried again on
        // the next.
        if (_stoneChargeVisual == null) return;

        // Spin speed grows with the charge from 100 to 1800 degrees per second.
        _stoneChargeRoll += Mathf.Lerp(100f, 1800f, f) * Time.deltaTime;
        _stoneChargeVisual.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(dir) * Quaternion.Euler(0f, 0f, _stoneChargeRoll));
        _stoneChargeVisual.transform.localScale = Vector3.one * MTMagiaPlugin.BalaPiedraTamano.Value;
        _stoneChargeVisual.Heat = f;
    }

    /// <summary>
    /// Removes every preview object and stops the shared charge broadcast; it is called when the
    /// spell changes, on release, cancel and firing.
    /// </summary>
    private void ClearStoneChargeVisual()
    {
        CargaCompartida.Terminar(Player.m_localPlayer);
        if (_stoneChargeVisual != null) Destroy(_stoneChargeVisual.gameObject);
        _stoneChargeVisual = null;
        if (_chargeOrb != null) Destroy(_chargeOrb.gameObject);
        _chargeOrb = null; _chargeOrbFor = null;
        if (_lanzaCarga != null) Destroy(_lanzaCarga.gameObject);
        _lanzaCarga = null;
        ClearOrbesLado();
    }

    /// <summary>Quita los orbes laterales de carga.</summary>
    private void ClearOrbesLado()
    {
        for (int i = 0; i < _orbesLado.Length; i++)
        {
            if (_orbesLado[i] != null) Destroy(_orbesLado[i].gameObject);
            _orbesLado[i] = null;
        }
    }

    /// <summary>
    /// Drops the charge and the pending projectile without any refund, resets the multiplier and
    /// hides the area ring.
    /// </summary>
    private void CancelStoneCharge()
    {
        StopLoopAnim(Player.m_localPlayer);
        HechizoCargando = null;
        Pending = null;
        _chargeMult = 1f;
        ClearStoneChargeVisual();
        Vfx.HideRing();
    }

    /// <summary>
    /// Keeps preview objects from being left in the scene when the component is disabled.
    /// </summary>
    private void OnDisable() => CancelStoneCharge();

    // ---- Ataque cargado ----

    private const float HoldToChannel = 0.25f;
    /// <summary>
    /// Start time of the charge, mana paid so far for charging, the resulting multiplier (1 =
    /// uncharged), and when the maximum was reached (-1 if not at maximum).
    /// </summary>
    private float _chargeStart;
    private float _chargePaid;
    private float _chargeMult = 1f;
    private float _maxSince = -1f;

    /// <summary>Carga máxima: la fogata llega a 2; los demás a 2 + 0,5 por rango de escuela.</summary>
    public static float MaxCharge(Player p, Spell s)
        => s.Id == "encender" ? 2f : 2f + 0.5f * Escuelas.Rank(p, s.School);

    /// <summary>Potencia que da una carga: la carga elevada al exponente configurado (CargaExponente).</summary>
    public static float PowerOfCharge(float charge)
        => Mathf.Pow(Mathf.Max(1f, charge), MTMagiaPlugin.CargaExponente.Value);

    /// <summary>
    /// Grows the charge while the button is held, paying mana to match the target multiplier; on
    /// release, overflow or stagger it fires, queues a pending projectile or drops the charge.
    /// </summary>
    private void UpdateCharge(Player p)
    {
        if (AnticlickPressed()) { CancelCurrentCast(p); return; }
        var s = HechizoCargando;
        float t = Time.time - _chargeStart;
        // The loop animation starts once the hold passes 0.25 s; a quick click never starts it.
        if (t >= HoldToChannel) { StartLoopAnim(p); KeepLoopAnim(p); }
        // la fogata sigue su propia curva; los demás crecen a CargaVelocidad hasta su máximo
        float target = s.Id == "encender" ? FogataCarga.Target(t)
            : Mathf.Min(MaxCharge(p, s), 1f + Mathf.Max(0f, t - HoldToChannel) * MTMagiaPlugin.CargaVelocidad.Value);
        // iguala lo pagado al multiplicador objetivo; siempre deja en reserva el coste base del hechizo
        float unit = ManaCost(p, s) * MTMagiaPlugin.CargaMana.Value * DobleMult;
        // What is still owed for the target: with ManaCost 20, CargaMana 0.5 and no dual cost,
        // unit is 10, so a target of 1.8 owes 8 minus what was already paid.
        float owe = (target - 1f) * unit - _chargePaid;
        bool noMana = false;
        if (owe > 0f)
        {
            // Pays only if the spell's base cost would still be left afterwards, so the later cast
            // can still pay; otherwise the charge stops growing.
            if (p.GetEitr() - ManaCost(p, s) >= owe) { p.UseEitr(owe); _chargePaid += owe; }
            else noMana = true;
        }
        // The multiplier comes from what was actually paid, so it falls short when mana runs out:
        // 8 paid over a unit of 10 gives 1.8. A spell with no cost has unit 0, owes nothing and
        // stays at 1.
        _chargeMult = 1f + _chargePaid / Mathf.Max(unit, 0.01f);
        bool sobrecarga = false;
        // At maximum, holding costs mana every frame and is capped in time; encender is exempt
        // from both.
        if (s.Id != "encender" && _chargeMult >= MaxCharge(p, s) - 0.01f)   // al máximo, mantener la carga cuesta maná y tiene tope de tiempo
        {
            if (_maxSince < 0f) _maxSince = Time.time;
            float keep = ManaCost(p, s) * MTMagiaPlugin.CargaMantenerCosto.Value * DobleMult * Time.deltaTime;
            if (p.GetEitr() >= keep) p.UseEitr(keep);
            else noMana = true;
            if (Time.time - _maxSince >= MTMagiaPlugin.CargaMantenerMax.Value) sobrecarga = true;
        }
        else _maxSince = -1f;
        // Running out of time, or out of mana while at maximum, shows the overflow message and
        // logs it once in the chronicle; the check below then releases the charge.
        if (sobrecarga || (noMana && _maxSince >= 0f))
        {
            p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_charge_overflow"));
            PRIRONOR.Core.Diario.Cronica.AnotarUnaVez(p, "magia_desborde", "cronica_charge_overflow");
        }
        // While held with mana and no overflow or stagger, the charge continues and only the ring
        // is drawn.
        if (Mantiene() && !noMana && !sobrecarga && !p.IsStaggering())
        {   // anillo de área: el radio del hechizo crece con la carga; los ofensivos sin radio muestran uno propio
            // Area spells grow as the square root: radius 4 at a multiplier of 2.25 gives 6.
            // Offensive spells with no radius show (mult-1)*2.5, capped at 6, once past 1.2.
            float ringR = s.Radius > 0f ? s.Radius * Mathf.Sqrt(_chargeMult)
                : s.Rol == Rol.Ofensivo && _chargeMult > DobleCoste ? Mathf.Min(6f, (_chargeMult - 1f) * 2.5f) : 0f;
            if (ringR > 0f) Vfx.Ring(s.RadiusOnSelf ? p.transform.position : Fx.AimPoint(p, 40f), ringR);
            return;
        }
        // From here the charge is released: the ring goes, the phase ends and the loop animation
        // stops.
        Vfx.HideRing();
        HechizoCargando = null;
        StopLoopAnim(p);
        if (p.IsStaggering())
        {   // golpe que no se pudo bloquear: la carga se pierde (el maná ya gastado queda)
            p.Message(MessageHud.MessageType.TopLeft, s.Name + " " + I18n.Tr.Get("magia_interrupted"));
            // On stagger the multiplier is reset, so the mana already spent is lost.
            _chargeMult = 1f;
            ClearStoneChargeVisual();
            return;
        }
        if (s.Id == "encender")
            p.Message(MessageHud.MessageType.TopLeft, FogataCarga.Complete(_chargeMult) ? I18n.Tr.Get("magia_campfire_ready") : I18n.Tr.Get("magia_incomplete_charge_will_only_light"));
        else if (_chargeMult > 1.05f)
            p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_charged_power", s.Name, _chargeMult, PowerOfCharge(_chargeMult)));
        // Hand-raising spells skip the attack animation and cast at once, with the charge already
        // stored in _chargeMult.
        if (AlzarManos.Contains(s.Id))   // se lanzan al instante al soltar, con la carga ya medida
        { Pending = null; SonidoBaston(p); Execute(p, s); return; }
        // los demás quedan pendientes y salen con la animación de ataque
        Pending = s;
        SonidoBaston(p);
        if (OrbeFuego.Contains(s.Id)) Fx.SonarDisparoYa(p, "staff_fireball_projectile", 30f);
        else if (ConoPiedra.Contains(s.Id)) Fx.SonarDisparoYa(p, "MT_BalaPiedra", 35f);
        else if (OrbeHielo.Contains(s.Id)) Fx.SonarDisparoYa(p, "staff_iceshard_projectile", 30f);
        // The flag is true only during StartAttack, so the attack patch lets this one spell-driven
        // attack through.
        AllowNextAttack = true;
        bool started = p.StartAttack(null, false);
        AllowNextAttack = false;
        // If no attack could start, preview spells fire from the hand and others cast directly.
        if (!started)
        {   // sin animación de ataque posible: dispara directamente
            if (ChargePreview(s))
                FirePending(p, p.transform.position, p.transform.forward);
            else { Pending = null; Execute(p, s); }
        }
    }

    // ---- Ejecución ----
    // Multiplicador de coste de maná por escuela (rango, manto, foco y afinidad), con suelo de 0,4.
    public static float CostFactor(Player p, Escuela e)
        => Mathf.Max((1f - Escuelas.CostCut(p, e)) * Manto.CostMultiplier(p) * (1f - Focus.CostCut(p, e)), 0.4f) * Afinidad.CostMult(p, e);

    // Coste de maná de un hechizo: el coste base no baja del mínimo de su rango antes de aplicar los recortes.
    public static float ManaCost(Player p, Spell s)
    {
        // Combines the school rank cut, cloak and focus cuts; the result is floored at 0.4 before
        // affinity.
        float recorte = (1f - Escuelas.CostCut(p, s.School)) * Manto.CostMultiplier(p) * (1f - Focus.CostCut(p, s.School));
        // The base cost is raised to the rank floor first: Mana 12 at rank 2 becomes 25, and with
        // combined cuts of 0.3 the floor of 0.4 applies, giving 10 before affinity. Spells with no
        // mana cost stay at 0.
        return (s.Mana > 0f ? Mathf.Max(s.Mana, CostoMinimo[Mathf.Clamp(s.Rank, 0, CostoMinimo.Length - 1)]) : 0f) * Mathf.Max(recorte, 0.4f) * Afinidad.CostMult(p, s.School);
    }

    /// <summary>Suelo de maná por rango (Rank 0..6): evita que los hechizos de rangos altos cuesten casi nada.</summary>
    public static readonly float[] CostoMinimo = { 10f, 15f, 25f, 40f, 60f, 80f, 110f };

    /// <summary>
    /// School power times the focus bonus, times 1.3 under the blood pact effect.
    /// </summary>
    public static float Power(Player p, Spell s)
    {   // poder de escuela + bonus del foco
        float poder = Escuelas.Power(p, s.School) * (1f + Focus.PowerBonus(p, s.School));
        if (p.GetSEMan().HaveStatusEffect("MT_PactoSangre".GetStableHashCode())) poder *= 1.3f;   // Pacto de Sangre
        return poder;
    }

    /// <summary>Tiempo de recitado de un hechizo canalizado (0 si no lo es): 1 s hasta el rango 2, 1,5 / 2 / 3 / 4 s en los rangos 3 a 6.
    /// La habilidad de Control recorta nivel/150 (tope 60 %) y el foco suma lo suyo, con tope total del 75 %; el rango 6 no baja de 1 s.</summary>
    public static float ReciteTime(Player p, Spell s)
    {
        // Only channelled spells are recited; every other type returns 0 and casts at once.
        if (s.Type != SpellType.Canalizado) return 0f;
        float tiempo = s.Rank >= 6 ? 4f : s.Rank >= 5 ? 3f : s.Rank >= 4 ? 2f : s.Rank >= 3 ? 1.5f : 1f;
        float cut = Mathf.Min(0.6f, p.GetSkillLevel(PRIRONOR.Core.MTSkills.Control) / 150f)
                  + Focus.ReciteCut(p);
        // Example: rank 5 is 3 s; Control 45 gives 0.3 and a focus cut of 0.1 makes 0.4, so 1.8 s.
        // At rank 6, Control 90 (0.6) plus a 0.3 focus cut is capped at 0.75, giving 4 × 0.25 = 1
        // s, which is also its floor.
        float net = tiempo * (1f - Mathf.Min(0.75f, cut));
        return s.Rank >= 6 ? Mathf.Max(net, 1f) : net;
    }

    /// <summary>Dispara el proyectil pendiente desde un origen y hacia una dirección dados. Los hechizos con
    /// vista previa de carga salen desde la mano, apuntando a la mira.</summary>
    public static void FirePending(Player p, Vector3 origin, Vector3 dir)
    {
        // The projectile is taken out of Pending before any check, so it is used up even if the
        // requirements then fail.
        p.FaceLookDirection();
        var s = Pending; Pending = null;
        if (s == null || Instance == null) return;
        PlayLaunchSound(p, s);
        Instance.ClearStoneChargeVisual();
        // Requirements are checked again at firing time, since they may have changed during the
        // attack animation.
        if (!s.Alcanza(p, out var need)) { p.Message(MessageHud.MessageType.TopLeft, need); return; }
        if (ChargePreview(s))
        {
            // Preview spells fire from the same hand point used for the preview, aimed at the
            // crosshair; a near-zero aim keeps the given direction.
            origin = StoneBullet.Origin(p) + (OrbeFuego.Contains(s.Id) ? Vector3.up * MTMagiaPlugin.AlturaFuego.Value : Vector3.zero);
            Vector3 aim = Fx.AimPoint(p, 60f) - origin;
            if (aim.sqrMagnitude > 0.01f) dir = aim.normalized;
        }
        // The origin and direction overrides last only for this Execute and are cleared in
        // finally, even if the cast throws.
        Fx.OriginOverride = origin; Fx.DirOverride = dir;
        try { Instance.Execute(p, s); }
        finally { Fx.OriginOverride = null; Fx.DirOverride = null; }
    }

    /// <summary>Un canalizado de rango ≤ 4 puede lanzarse sin terminar el recitado si la escuela está dos rangos por encima.</summary>
    internal static bool SinRecitarDisponible(Player p, Spell s)
        => MTMagiaPlugin.SinRecitarActivo.Value && p != null && s != null && s.Type == SpellType.Canalizado
           && s.Rank <= 4 && Escuelas.Rank(p, s.School) >= s.Rank + 2;

    /// <summary>El hechizo que sale ahora es uno lanzado "sin recitar".</summary>
    internal static bool CobraSinRecitar(Spell s) => Instance != null && s != null && Instance._sinRecitar == s;
    /// <summary>
    /// Recite state: whether it began from the attack, the held key to watch for early release, and
    /// which spell earned the full-recital bonus or was released early.
    /// </summary>
    private bool _reciteFromAttack;
    private Func<bool> _reciteKey;   // la tecla mantenida con la que se empezó a recitar
    private Spell _bonusRecitado;    // hechizo recitado del todo: lleva el bonus del recitado
    private Spell _sinRecitar;       // hechizo lanzado antes de acabar el recitado

    /// <summary>
    /// Clears the held key and both markers; they are only meaningful between the start of a
    /// recitation and its cast.
    /// </summary>
    private void LimpiarRecitado() { _reciteKey = null; _bonusRecitado = null; _sinRecitar = null; }
    /// <summary>El paso atrás no gira al personaje hacia la mira.</summary>
    private static bool SinGirar(Spell s) => s != null && s.Id == "paso_atras";

    /// <summary>
    /// Keyboard cast path: checks focus, exhaustion, cooldown and requirements, then recites
    /// channelled spells and executes all others.
    /// </summary>
    private bool TryCast(Player p, Spell s)
    {
        if (!SinGirar(s)) p.FaceLookDirection();
        if (!Focus.HasFocus(p)) { p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("magia_need_wand_or_staff_hand")); return false; }
        if (Agotamiento.IsExhausted(p)) { p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_are_exhausted_can_t_cast")); return false; }
        float espera = Esperas.Restante(p, s);
        // The remaining cooldown is shown in whole seconds, e.g. 4.6 s shows as "5 s".
        if (espera > 0f) { p.Message(MessageHud.MessageType.TopLeft, s.Name + ": " + I18n.Tr.Get("magia_wait") + $" {espera:0} s"); return false; }
        if (!s.Alcanza(p, out var need)) { p.Message(MessageHud.MessageType.TopLeft, need); return false; }
        float recite = ReciteTime(p, s);
        // A spell with no recitation goes straight to Execute, so it is not charged or queued on
        // this path.
        if (recite <= 0f) { Execute(p, s); return true; }
        EmpezarRecitado(p, s, recite, desdeAtaque: false);
        return true;
    }

    /// <summary>
    /// Starts a recitation, watching the attack button or the bar key when started from an attack,
    /// otherwise the ability key that is being held.
    /// </summary>
    private void EmpezarRecitado(Player p, Spell s, float recite, bool desdeAtaque)
    {
        // This key decides early release: releasing it inside the window fires the spell without
        // the full recital.
        _reciteKey = desdeAtaque ? (Func<bool>)Mantiene : Habilidad.TeclaMantenida;
        // Leftover markers for this same spell are cleared, so a new recitation cannot inherit an
        // old bonus or early-release mark.
        if (_bonusRecitado == s) _bonusRecitado = null;
        if (_sinRecitar == s) _sinRecitar = null;
        HechizoRecitando = s; _reciteStart = Time.time; _reciteDuration = recite; _interrupted = false;
        _reciteFromAttack = desdeAtaque;
        // efecto de estado de recitado, con la duración del recitado
        var se = p.GetSEMan().AddStatusEffect("MT_Recitando".GetStableHashCode(), true);
        // The status effect lasts as long as the recitation; a null result just leaves it untimed.
        if (se != null) se.m_ttl = recite;
        StartLoopAnim(p);
        // The letter count grows with the recitation: 2 s gives 4 + 10 = 14 letters.
        LetrasRecitado.Mostrar(p, SchoolColor(s.School), recite, Mathf.RoundToInt(4f + recite * 5f));
    }

    /// <summary>
    /// Ends the recitation when interrupted, on early release, or once its full time has passed,
    /// then sends the spell to a charge, the attack animation or a direct cast.
    /// </summary>
    private void UpdateRecite(Player p)
    {
        // The check lives here as well as in Update, so the recite phase cancels on its own
        // right-click path.
        if (AnticlickPressed()) { CancelCurrentCast(p); return; }   // clic derecho cancela el recitado en curso
        // An interrupt or stagger drops the recitation with no cost charged.
        if (_interrupted || p.IsStaggering())
        {
            p.Message(MessageHud.MessageType.TopLeft, HechizoRecitando.Name + " " + I18n.Tr.Get("magia_interrupted"));
            HechizoRecitando = null;
            p.GetSEMan().RemoveStatusEffect("MT_Recitando".GetStableHashCode(), false);
            StopLoopAnim(p);
            return;
        }
        // Early release: before the window ends and with the key released, the spell fires at once
        // and any attack path is dropped; otherwise it waits for the full time and gets the bonus.
        var s = HechizoRecitando;
        // Sin recitar: si la tecla se suelta dentro de la ventana, el hechizo sale al instante.
        if (_reciteKey != null && SinRecitarDisponible(p, s) && Time.time - _reciteStart <= MTMagiaPlugin.VentanaSinRecitar.Value && !_reciteKey())
        { _sinRecitar = s; _reciteFromAttack = false; }
        else if (Time.time - _reciteStart < _reciteDuration) return;
        else _bonusRecitado = s;                              // recitado cumplido del todo: bonus al lanzar
        // From here the recitation is over; the key, status effect and loop are cleared whichever
        // way it ended.
        _reciteKey = null;
        var spell = HechizoRecitando; HechizoRecitando = null;
        p.GetSEMan().RemoveStatusEffect("MT_Recitando".GetStableHashCode(), false);
        StopLoopAnim(p);
        // A failed requirement at the end also clears the bonus and early-release marks, so they
        // do not reach the next cast.
        if (!spell.Alcanza(p, out string need2)) { p.Message(MessageHud.MessageType.TopLeft, need2); LimpiarRecitado(); return; }
        // lanzado desde el ataque con el grimorio: si es cargable y sigue pulsado, pasa a cargarse
        if (_reciteFromAttack && spell.Chargeable && Focus.CastsGrimoire(p) && Mantiene())
        {
            // A chargeable spell recited from the attack with the button still held goes on to
            // charge, with fresh charge counters.
            _reciteFromAttack = false;
            HechizoCargando = spell; _chargeStart = Time.time; _maxSince = -1f; _chargePaid = 0f;
            return;
        }
        // Hand-raising spells cast at once, whichever way the recitation started.
        if (AlzarManos.Contains(spell.Id))
        { _reciteFromAttack = false; SonidoBaston(p); Execute(p, spell); return; }
        // From the attack with the grimoire, the spell becomes pending and fires with the attack
        // animation, the same as a plain click.
        if (_reciteFromAttack && Focus.CastsGrimoire(p))
        {   // sale con la animación de ataque, como al pulsar
            _reciteFromAttack = false;
            Pending = spell;
            AllowNextAttack = true;
            bool iniciado = p.StartAttack(null, false);
            AllowNextAttack = false;
            // If no attack starts, it plays the sounds and fires or executes directly, as
            // UpdateCharge does.
            if (!iniciado) { SonidoBaston(p); PlayLaunchSound(p, spell); if (ChargePreview(spell)) FirePending(p, p.transform.position, p.transform.forward); else { Pending = null; Execute(p, spell); } }
            return;
        }
        // A recitation started from the keyboard casts directly.
        Execute(p, spell);
    }

    /// <summary>
    /// Pays the cost, plays a gesture, casts at charge × bonus power with the charge scaling the
    /// visuals, queues an echo where it applies, and raises the school skill; it returns false only
    /// when payment fails.
    /// </summary>
    private bool Execute(Player p, Spell s)
    {
        // If payment fails, the charge and both recitation marks are cleared, so a retry starts
        // clean.
        if (!s.Pagar(p, out bool free)) { _chargeMult = 1f; if (_bonusRecitado == s) _bonusRecitado = null; if (_sinRecitar == s) _sinRecitar = null; return false; }
        // A second-spell cast plays no gesture, so the main spell's animation is not cut; the
        // short cast gesture also needs the character to be Libre.
        if (AlzarManos.Contains(s.Id) && _comoSegundo != s) StartCoroutine(GestoAlzar(p, 1.1f));   // gesto de alzar las manos
        else if (_comoSegundo != s && Libre(p)) StartCoroutine(GestoLanzar(p, 0.55f));        // gesto corto de lanzar
        LetrasRecitado.Mostrar(p, SchoolColor(s.School), 0.5f, 6);
        float charge = _chargeMult;
        // The charge is read and reset before casting, so a throw in Cast cannot leave it applied
        // to the next spell.
        _chargeMult = 1f;                                     // la carga es de un solo disparo
        // Only a spell recited in full gets the configured bonus; the mark is used up here.
        float bonus = _bonusRecitado == s ? MTMagiaPlugin.BonusRecitado.Value : 1f;
        if (_bonusRecitado == s) _bonusRecitado = null;
        if (_sinRecitar == s) _sinRecitar = null;
        // A multiplier of 2.25 makes the cast 1.5 times bigger; both overrides are reset in
        // finally.
        Fx.ScaleOverride = Mathf.Sqrt(charge);   // la carga también aumenta el tamaño de lo que se lanza
        Fx.ChargeMult = charge;
        // Records the use before the cast, so it counts even if Cast throws.
        UsoMagia.Lanzado(p, s);
        try
        {
            PlayLaunchSound(p, s);
            if (!SinGirar(s)) p.FaceLookDirection();
            s.Cast(p, Power(p, s) * PowerOfCharge(charge) * bonus);
            // Eco desde el rango 5 en los ofensivos cargables (salvo bola de fuego): 60 % de la potencia, 0,3 s después.
            if (s.Chargeable && s.Rol == Rol.Ofensivo && s.Id != "bola_fuego"
                && Escuelas.Rank(p, s.School) >= 5)
            {
                // The echo's power is fixed now, at 60% without the recital bonus; a player who is
                // dead or gone when it fires gets no echo.
                float echo = Power(p, s) * PowerOfCharge(charge) * 0.6f;
                SpellRunner.After(0.3f, () =>
                {
                    if (p == null || p.IsDead()) return;
                    try { s.Cast(p, echo); }
                    catch (Exception e) { MTMagiaPlugin.Log.LogError($"Error en el eco de {s.Id}: {e}"); }
                });
            }
        }
        catch (Exception e) { MTMagiaPlugin.Log.LogError($"Error en {s.Id}: {e}"); }
        finally { Fx.ScaleOverride = 1f; Fx.ChargeMult = 1f; }
        // Skill gain is mana/10 with a floor of 5 mana: a 30-mana spell gives 3 and a free spell
        // gives 0.5.
        p.RaiseSkill(Escuelas.Skill(s.School), Mathf.Max(s.Mana, 5f) / 10f);
        return true;
    }

    /// <summary>
    /// Three schools have explicit names; every other school uses its enum name in lower case.
    /// </summary>
    internal static string SchoolIconName(Escuela e) => e switch
    {
        Escuela.Sanacion => "sanacion",
        Escuela.Desintoxicacion => "desintoxicacion",
        Escuela.Invocacion => "invocacion",
        _ => e.ToString().ToLowerInvariant()
    };

    /// <summary>Despega con Levitar tras comprobar que se conoce, se puede lanzar y hay foco, maná y requisitos.</summary>
    private void TryLevitate(Player p)
    {
        var s = System.Linq.Enumerable.FirstOrDefault(SpellBook.All, x => x.Id == "levitar");
        // Right after landing the call does nothing, so the same input cannot lift off again at
        // once.
        if (s == null || Levitacion.RecienParado) return;
        if (!Pergaminos.Knows(p, s.Id)) { p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_don_t_know_levitate_gravity")); return; }
        if (!Pergaminos.CanCast(p, s)) { p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_levitate_needs_gravity", Escuelas.RankNames[s.Rank])); return; }
        if (!Focus.HasFocus(p)) { p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("magia_need_wand_or_staff_hand")); return; }
        if (Agotamiento.IsExhausted(p)) { p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_are_exhausted_can_t_cast")); return; }
        if (!s.Alcanza(p, out var need)) { p.Message(MessageHud.MessageType.TopLeft, need); return; }
        Execute(p, s);
    }

    /// <summary>
    /// The bar key held for this cast (null for the attack button), the next sustain tick time,
    /// when the sustain began, and a stop request from StopSustain.
    /// </summary>
    private Func<bool> _tecla;
    private float _sustainNext;
    private float _sustainStart;
    private bool _stopRequested;

    /// <summary>Se mantiene el ataque o la tecla con la que se empezó el lanzamiento.</summary>
    private bool Mantiene() => ZInput.GetButton("Attack") || (_tecla != null && _tecla());

    /// <summary>Inicia un lanzamiento con una tecla mantenida (barra rápida). Solo si no hay magia en curso.</summary>
    internal bool EmpezarConTecla(Player p, Spell s, Func<bool> tecla)
    {
        // Starts a cast from a held bar key: recitation, sustain, charge, or an immediate cast for
        // spells that are neither sustained nor chargeable.
        if (HechizoRecitando != null || Pending != null || HechizoCargando != null || HechizoManteniendo != null) return false;
        _tecla = tecla;
        if (!SinGirar(s)) p.FaceLookDirection();
        float recite = ReciteTime(p, s);
        if (recite > 0f) { EmpezarRecitado(p, s, recite, desdeAtaque: true); return true; }
        // _sustainNext is set to now so the first tick, with its cost, happens on the next update.
        if (s.Sustained) { HechizoManteniendo = s; _sustainNext = Time.time; _sustainStart = Time.time; SustainStarted = true; UsoMagia.Lanzado(p, s); UltimoLanzamiento = Time.time; return true; }
        // A spell that cannot be charged no longer needs the key, so it is forgotten before the
        // immediate cast.
        if (!s.Chargeable) { _tecla = null; return LanzarYa(p, s); }
        HechizoCargando = s; _chargeStart = Time.time; _maxSince = -1f; _chargePaid = 0f; _chargeMult = 1f;
        return true;
    }

    /// <summary>Lanzamiento desde el ataque con el grimorio. True si el ataque debe seguir para disparar el hechizo pendiente.</summary>
    public bool BeginAttackCast(Player p)
    {
        // Returns true only when a non-chargeable spell is queued and the attack must go on to
        // fire it; every other branch handles the cast itself.
        _tecla = null;
        // With magic already in progress, the click only turns the player towards the aim.
        if (HechizoRecitando != null || Pending != null || HechizoCargando != null || HechizoManteniendo != null) { p.FaceLookDirection(); return false; }
        var known = Known(p);
        if (known.Count == 0) { p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_don_t_know_any_spells")); return false; }
        // Casts the selected shown spell, clamped since the list may have shrunk.
        var s = known[Mathf.Clamp(_selected, 0, known.Count - 1)];
        if (!SinGirar(s)) p.FaceLookDirection();
        if (s.Id == "levitar" && Levitacion.Active) { Levitacion.Stop(p, I18n.Tr.Get("magia_land")); return false; }   // levitando, el clic baja
        if (s.Id == "levitar" && Levitacion.RecienParado) return false;                        // recién aterrizado: no vuelve a subir
        float enfri = Esperas.Restante(p, s);
        // A spell on cooldown is refused without a message on this path.
        if (enfri > 0f) return false;
        if (Agotamiento.IsExhausted(p)) { p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_are_exhausted_can_t_cast")); return false; }
        // requisitos antes de recitar, para no descubrir una carencia al final del recitado
        if (!s.Alcanza(p, out var need)) { p.Message(MessageHud.MessageType.TopLeft, need); return false; }
        float recite = ReciteTime(p, s);
        // Recitation blocks the attack; UpdateRecite later starts its own attack for the pending
        // spell if the button is still held.
        if (recite > 0f) { EmpezarRecitado(p, s, recite, desdeAtaque: true); return false; }
        if (s.Sustained) { HechizoManteniendo = s; _sustainNext = Time.time; _sustainStart = Time.time; SustainStarted = true; UsoMagia.Lanzado(p, s); UltimoLanzamiento = Time.time; return false; }
        if (AlzarManos.Contains(s.Id) && ReciteTime(p, s) <= 0f) { SonidoBaston(p); Execute(p, s); return false; }
        if (s.Id == "paso_atras") { SonidoBaston(p); Execute(p, s); return false; }
        // A non-chargeable spell waits in Pending and the attack that called this fires it.
        if (!s.Chargeable) { Pending = s; return true; }
        // A chargeable spell starts charging with fresh counters; UpdateCharge takes over next
        // frame.
        HechizoCargando = s; _chargeStart = Time.time; _maxSince = -1f; _chargePaid = 0f; _chargeMult = 1f;
        return false;
    }

    /// <summary>Coste de maná de un tick de un mantenido teniendo en cuenta la rampa (1× al arrancar → ramp× al llegar al máximo, lineal en el tiempo sostenido).</summary>
    public static float SustainTickCost(Player p, Spell s, float held)
        => ManaCost(p, s) * s.SustainCost * (s.SustainMax > 0f ? Mathf.Lerp(1f, s.SustainRamp, Mathf.Clamp01(held / MaxSostener(p, s))) : 1f);

    /// <summary>
    /// Relampago at rank 6 may be held half a second longer than its own maximum.
    /// </summary>
    private static float MaxSostener(Player p, Spell s) => s.SustainMax + (s.Id == "relampago" && Escuelas.Rank(p, s.School) >= 6 ? 0.5f : 0f);

    /// <summary>
    /// While a dual-channel second spell runs, the main spell's charge and sustain costs are raised
    /// by 1.2×.
    /// </summary>
    private float DobleMult => _segundo != null && _segundoDoble ? DobleCoste : 1f;

    /// <summary>
    /// Lets a cast know it is the dual-channel second spell.
    /// </summary>
    internal static bool EsDoble(Spell s) => Instance != null && s != null && Instance._segundo == s && Instance._segundoDoble;

    /// <summary>Cada tick cobra el maná del mantenido; se corta al soltar la tecla, sin maná, sin foco, con tambaleo
    /// o al llegar a su duración máxima.</summary>
    private void UpdateSustain(Player p)
    {
        // Ends the sustain on a stop request, release, stagger, lost focus or lack of mana;
        // otherwise keeps the loop animation going and charges and casts once per tick.
        if (AnticlickPressed()) { CancelCurrentCast(p); return; }   // clic derecho cancela el mantenido
        var s = HechizoManteniendo;
        float held = Time.time - _sustainStart;
        // The cost ramps with time held: ManaCost 20, SustainCost 0.5, SustainMax 4, ramp 2, held
        // 2 s gives 20 × 0.5 × 1.5 = 15, then ×1.2 while dual.
        float tick = SustainTickCost(p, s, held) * DobleMult;
        // los mantenidos con duración máxima se detienen al cumplirla, como al soltar la tecla
        if (s.SustainMax > 0f && held >= MaxSostener(p, s)) _stopRequested = true;
        bool stop = _stopRequested || !Mantiene() || p.IsStaggering() || !Focus.HasFocus(p) || p.GetEitr() < tick;
        // The request is used up here whether or not the sustain stops for another reason.
        _stopRequested = false;
        if (stop)
        {
            // The out-of-mana message is shown only if the key is still held, so a normal release
            // stays silent.
            if (p.GetEitr() < tick && Mantiene()) p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_no_mana_sustain_beam"));
            HechizoManteniendo = null;
            StopLoopAnim(p);
            LevitarAnim.EndPose();
            // The cooldown starts when the sustain ends, so time spent holding does not count
            // toward it.
            Esperas.Empezar(p, s);      // la espera empieza al terminar, sea cual sea la causa
            return;
        }
        // mientras dure el hechizo, su animación en bucle; el pilar de tierra alza las manos
        if (s.Id == "pilar_tierra") StartLoopAnim(p, RaiseAnim());
        else StartLoopAnim(p);
        // Keeps the loop animation going every frame, even between ticks.
        KeepLoopAnim(p);
        // Ticks come at SustainTick intervals; mana is paid before each cast.
        if (Time.time < _sustainNext) return;
        _sustainNext = Time.time + s.SustainTick;
        p.UseEitr(tick);
        // If a tick's cast throws, the sustain ends without starting its cooldown.
        try { s.Cast(p, Power(p, s) * s.SustainPower); }
        catch (Exception e)
        {
            MTMagiaPlugin.Log.LogError($"Error en {s.Id}: {e}");
            HechizoManteniendo = null;
            StopLoopAnim(p);
            LevitarAnim.EndPose();
        }
        // Cleared after the first tick, so later ticks are not seen as the opening one.
        SustainStarted = false;
        p.RaiseSkill(Escuelas.Skill(s.School), 0.5f);
    }

    // ---- Sonido de bastón ----

    /// <summary>Sonido del arma equipada al lanzar (inicio o disparo del ataque, el primero que tenga efectos).</summary>
    public static void SonidoBaston(Player p)
    {
        // Plays the first effect list that has effects among the weapon's start and trigger
        // effects; with no weapon or no effects it plays nothing.
        var sd = p?.GetCurrentWeapon()?.m_shared;
        if (sd == null) return;
        EffectList eff = null;
        foreach (var cand in new[] { sd.m_startEffect, sd.m_attack?.m_startEffect, sd.m_triggerEffect, sd.m_attack?.m_triggerEffect })
            if (cand != null && cand.HasEffects()) { eff = cand; break; }
        if (eff != null) eff.Create(Fx.HandOrigin(p), Quaternion.identity);
    }

    /// <summary>
    /// Time of the last launch sound (for the 0.12 s limit), and the time of the last cast started
    /// from a sustain.
    /// </summary>
    private static float _lastSoundTime;
    /// <summary>Efectos de sonido de lanzamiento por escuela, tomados del bastón vanilla correspondiente.</summary>
    private static readonly Dictionary<Escuela, EffectList> _schoolEffects = new Dictionary<Escuela, EffectList>();
    public static float UltimoLanzamiento = -99f;

    /// <summary>Sonido de lanzamiento según la escuela; como mucho uno cada 0,12 s.</summary>
    public static void PlayLaunchSound(Player p, Spell s)
    {
        // Within 0.12 s of the last sound the call does nothing, so paths that call this more than
        // once for one cast play it once.
        if (p == null || s == null || Time.time - _lastSoundTime < 0.12f) return;   // un solo sonido por lanzamiento
        _lastSoundTime = Time.time;
        Vector3 origin = Fx.HandOrigin(p);
        // The effect is cached only once found with effects, so a staff prefab that was not loaded
        // yet is looked up again on the next cast.
        if (!_schoolEffects.TryGetValue(s.School, out var eff) || eff == null)
        {   // si el prefab del bastón aún no estaba cargado, se reintenta en el siguiente lanzamiento
            string staff = s.School switch { Escuela.Fuego => "StaffFireball", Escuela.Agua => "StaffIceShards",
                Escuela.Viento => "StaffLightning", _ => null };
            if (staff != null)
            {
                // Looks in the scene's prefabs first and then in the prefab manager.
                var pf = ZNetScene.instance?.GetPrefab(staff) ?? PrefabManager.Instance?.GetPrefab(staff);
                var shared = pf?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                // primero el efecto de disparo del arma; si no lo trae, el del ataque
                eff = (shared?.m_triggerEffect != null && shared.m_triggerEffect.HasEffects() ? shared.m_triggerEffect : shared?.m_attack?.m_triggerEffect);
                if (eff != null && eff.HasEffects()) _schoolEffects[s.School] = eff;
            }
        }
        // se comprueba un frame después si el hechizo ya disparó un proyectil con su propio sonido
        if (Instance != null) Instance.StartCoroutine(SonarSiNoHayProyectil(eff, s.School, origin, Time.frameCount));
        // When enabled, fire spells add embers and a short light flash at the hand, alongside the
        // sound.
        if (s.School == Escuela.Fuego && MTMagiaPlugin.FogonazoFuego.Value)
        {   // brasas y un destello de luz junto a las manos
            FuegoVfx.Brasas(origin, 0.4f, 25, 0.4f);
            FuegoVfx.Destello(origin, 3.5f, 2f, 0.2f);
        }
    }

    /// <summary>
    /// Waits one frame; if a projectile reported this same frame it already made its sound,
    /// otherwise this plays the staff effect or a fallback sound for the school.
    /// </summary>
    private static IEnumerator SonarSiNoHayProyectil(EffectList eff, Escuela escuela, Vector3 origin, int frame)
    {
        yield return null;
        if (Fx.FrameProyectil == frame) yield break;   // el proyectil ya sonó
        if (eff != null && eff.HasEffects())
        {
            eff.Create(origin, Quaternion.identity);
            yield break;
        }
        // Schools with no staff get a spear throw sound.
        string sfx = escuela switch
        {
            Escuela.Fuego => "sfx_staff_fireball_launch",
            Escuela.Agua => "sfx_ice_shards_launch",
            Escuela.Viento => "sfx_staff_lightning_fire",
            _ => "sfx_spear_throw"
        };
        Fx.Visual(sfx, origin, 1f);
    }

    // ---- HUD común ----

    private static readonly string[] Categorias = { "vida", "mana", "estamina", "limpieza", "utilidad" };
    /// <summary>
    /// Parallel arrays indexed by consumable category: item prefab for the icon, bar colour, and
    /// the icon cache.
    /// </summary>
    private static readonly string[] IconoCategoria = { "MT_PocionVidaMenor", "MT_PocionManaMenor", "MT_PocionEstaminaMenor", "MT_Antidoto", "MT_PocionCeleridad" };
    private static readonly Color[] ColorCategoria =
    {
        new Color(0.85f, 0.25f, 0.2f), new Color(0.35f, 0.6f, 1f), new Color(0.95f, 0.8f, 0.25f),
        new Color(0.5f, 0.9f, 0.45f), new Color(0.9f, 0.9f, 0.9f)
    };
    private static readonly Sprite[] _iconosCategoria = new Sprite[5];
    /// <summary>
    /// Cached labels for 0..30 seconds, built on first use; longer waits show as 30.
    /// </summary>
    private static readonly string[] Segundos = new string[31];

    /// <summary>
    /// Keys for the common-HUD spell text: it is rebuilt when the spell, the language, the recite
    /// time, or the mana or health cost (in tenths) changes.
    /// </summary>
    private string _hudHechizoId;
    private string _hudHechizoIdioma;
    private bool _hudLevitando;
    private Spell _cacheSpell;
    private string _cacheIdioma;
    private string _cacheTipo;
    private string _cacheEspera;
    private string _cacheCoste;
    private int _cacheRecite = -1;
    private int _cacheMana = -1;
    private int _cacheVida = -1;

    /// <summary>Registra la magia en el HUD común: esperas de consumibles, contador, hechizo, mira y manto.</summary>
    public static void RegistrarHud()
        => PRIRONOR.Core.Interfaz.Hud.Registrar(new PRIRONOR.Core.Interfaz.ProveedorHud { Id = "magia", Prioridad = 15, Llenar = LlenarHud });

    /// <summary>
    /// Fills the common HUD: consumable cooldowns, the local counter, the spell panel, the
    /// crosshair bar and the cloak state.
    /// </summary>
    private static void LlenarHud(Player p, PRIRONOR.Core.Interfaz.EstadoHud e)
    {
        if (p == null || p.IsDead()) return;
        for (int i = 0; i < Categorias.Length; i++)
        {
            float falta = EsperasConsumibles.Falta(p, Categorias[i]);
            if (falta <= 0f) continue;
            // A wait of 12.3 s shows as 13 and fills 12.3/30 = 0.41 of the bar; the label cache is
            // filled as it is used.
            int seg = Mathf.Clamp(Mathf.CeilToInt(falta), 0, Segundos.Length - 1);
            e.AnadirEspera(IconoDe(i), Segundos[seg] ?? (Segundos[seg] = seg.ToString()), falta / 30f, ColorCategoria[i]);
        }
        string contador = Cumulonimbus.ContadorLocal(p);
        if (contador != null)
        {
            e.Contador = contador;
            e.ContadorColor = new Color(0.7f, 0.85f, 1f);
        }
        // The spell panel needs an instance; the crosshair bar and cloak do not.
        Instance?.LlenarHechizo(p, e.Hechizo);
        Mira(p, out e.MiraProgreso, out e.MiraColor);
        // The cloak section is shown only while it is worn, with full charge and no wait.
        if (MkPuente.Puesta.Invoke(p))
        {
            e.MantoVisible = true;
            e.MantoActivo = MkPuente.Expulsion.Invoke(p);
            e.MantoIcono = MTMagiaPlugin.Icon("mk_expulsion") ?? MTMagiaPlugin.Icon("viento");
            KeyCode tecla = MTMagiaPlugin.ExpulsionTecla.Value;
            e.MantoTeclaTexto = tecla == KeyCode.None ? "" : tecla.ToString();
            e.MantoCarga = 1f;
            e.MantoEspera = 0f;
        }
    }

    /// <summary>Barra bajo la mira: calor del cañón o progreso del recitado/carga. progreso &lt; 0 si no hay nada que mostrar.</summary>
    internal static void Mira(Player p, out float progreso, out Color color)
    {
        // Progress below 0 tells the callers to draw no bar.
        progreso = -1f;
        color = Color.white;
        if (p == null) return;
        // The cannon's heat comes first; at 0.01 or less nothing is drawn, even during a
        // recitation.
        if (MkPuente.Canon.Invoke(p))
        {
            float calor = MkPuente.CanonCalor.Invoke();
            if (calor <= 0.01f) return;
            progreso = calor;
            color = MkPuente.CanonRecalentado.Invoke() ? new Color(1f, 0.2f, 0.1f) : Color.Lerp(new Color(1f, 0.85f, 0.3f), new Color(1f, 0.25f, 0.1f), calor);
            return;
        }
        var inst = Instance;
        if (inst == null || (inst.HechizoRecitando == null && inst.HechizoCargando == null)) return;
        var s = inst.HechizoRecitando ?? inst.HechizoCargando;
        // Reuses the status calculation for the recite or charge fraction, clamped to 0..1.
        inst.EstadoHechizo(p, s, out _, out float prog, out _);
        progreso = Mathf.Clamp01(prog);
        color = Color.Lerp(SchoolColor(s.School), Color.white, 0.2f);
    }

    /// <summary>
    /// Finds and caches the category icon; a call with no ObjectDB yet returns null without
    /// caching, so it is tried again later.
    /// </summary>
    private static Sprite IconoDe(int i)
    {
        if (_iconosCategoria[i] != null || ObjectDB.instance == null) return _iconosCategoria[i];
        var prefab = ObjectDB.instance.GetItemPrefab(IconoCategoria[i]);
        return _iconosCategoria[i] = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.GetIcon() : null;
    }

    /// <summary>
    /// Fills the common HUD panel for the spell in progress, or the selected one, rebuilding text
    /// only when its inputs change.
    /// </summary>
    private void LlenarHechizo(Player p, PRIRONOR.Core.Interfaz.HechizoHud h)
    {
        if (!MTMagiaPlugin.ShowHud.Value) return;
        if (!Focus.HasFocus(p) && HechizoRecitando == null && HechizoCargando == null) return;
        var known = Known(p);
        if (known.Count == 0) return;
        int idx = Mathf.Clamp(_selected, 0, known.Count - 1);
        // A spell in progress is shown in place of the selection, in the order sustain, charge,
        // recitation, pending.
        var s = HechizoManteniendo ?? HechizoCargando ?? HechizoRecitando ?? Pending ?? known[idx];   // lo que está en curso, o el elegido
        h.Visible = true;
        h.Descripcion = s.Description;
        // Recitation time is kept in tenths, so the text is rebuilt only when it changes by at
        // least 0.05 s.
        int recite = s.Type == SpellType.Canalizado ? Mathf.RoundToInt(ReciteTime(p, s) * 10f) : 0;
        bool cambio = s != _cacheSpell || !ReferenceEquals(I18n.Tr.Current, _cacheIdioma);
        if (cambio || recite != _cacheRecite)
        {
            _cacheRecite = recite;
            _cacheTipo = s.Sustained ? I18n.Tr.Get("magia_hold_click_keep")
                : s.Type == SpellType.Canalizado ? I18n.Tr.Get("magia_chant") + $" · {recite / 10f:0.0} s"
                : s.Chargeable ? I18n.Tr.Get("magia_instant_can_be_charged") : I18n.Tr.Get("magia_instant");
        }
        if (cambio)
            _cacheEspera = s.Enfriamiento > 0.5f ? $"{I18n.Tr.Get("magia_cooldown_2")}: {s.Enfriamiento:0.#} s" : "";
        h.Tipo = _cacheTipo;
        h.Espera = _cacheEspera;
        bool levitando = s.Id == "levitar" && Levitacion.Active;
        // Name, icon and school are set again when the spell, language or levitation state
        // changes, or when the HUD has cleared the name.
        if (s.Id != _hudHechizoId || _hudHechizoIdioma != I18n.Tr.Current || h.Nombre == null || levitando != _hudLevitando)
        {
            _hudHechizoId = s.Id;
            _hudHechizoIdioma = I18n.Tr.Current;
            _hudLevitando = levitando;
            h.Icono = SpellIcon(s);
            h.Nombre = s.Nombre;
            h.Escuela = Escuelas.Name(s.School) + (s.School2.HasValue ? " + " + Escuelas.Name(s.School2.Value) : "") + " · " + Escuelas.RankNames[s.Rank];
            h.ColorEscuela = Color.Lerp(SchoolColor(s.School), Color.white, 0.25f);
        }
        float mana = ManaCost(p, s);
        float vida = s.CosteVida(p);
        // Costs are compared in tenths, matching the one-decimal text, so small changes do not
        // rebuild it.
        int manaD = Mathf.RoundToInt(mana * 10f);
        int vidaD = Mathf.RoundToInt(vida * 10f);
        if (cambio || manaD != _cacheMana || vidaD != _cacheVida || _cacheCoste == null)
        {
            _cacheMana = manaD;
            _cacheVida = vidaD;
            _cacheCoste = $"{mana:0.#} " + I18n.Tr.Get("magia_mana") + (vida > 0f ? $" · {vida:0.#} " + I18n.Tr.Get("magia_health") : "");
        }
        h.Coste = _cacheCoste;
        _cacheSpell = s;
        _cacheIdioma = I18n.Tr.Current;
        h.Estado = EstadoHechizo(p, s, out Color colorEstado, out float progreso, out float restante);
        h.ColorEstado = colorEstado;
        // -1 hides the bar; it is shown during a cooldown, a charge or a recitation.
        h.Progreso = restante > 0f || HechizoCargando != null || HechizoRecitando != null ? Mathf.Clamp01(progreso) : -1f;
        // The damage preview is shown only while a spell is charging, pending or sustained;
        // charging and pending use the current multiplier.
        h.Dano = HechizoCargando != null || Pending != null || HechizoManteniendo != null
            ? SpellBook.DamagePreview(p, s, HechizoCargando != null || Pending != null ? _chargeMult : 1f, HechizoManteniendo != null || (s.Sustained && Focus.CastsGrimoire(p)))
            : null;
    }

    public static void RegistrarKit() => new KitMagia().Registrar();

    /// <summary>Lanza ya un hechizo (barra rápida): recita si es canalizado; si no, sale al instante.</summary>
    internal bool LanzarYa(Player p, Spell s)
    {
        // Casts at once from the bar: channelled spells start a keyboard recitation, others go
        // through Execute and return its payment result.
        if (!SinGirar(s)) p.FaceLookDirection();
        float recite = ReciteTime(p, s);
        if (recite > 0f) { EmpezarRecitado(p, s, recite, desdeAtaque: false); return true; }
        if (AlzarManos.Contains(s.Id) || s.Id == "paso_atras") SonidoBaston(p);
        return Execute(p, s);
    }

    // ---- Segundo hechizo: instantáneo durante un recitado o doble canalización ----

    private const string KeyBarra = "MT.Magia.Barra";
    /// <summary>
    /// Dual-channel cost factor (1.2× on charge and ticks) and tick speed factor: 0.5 doubles the
    /// tick interval.
    /// </summary>
    internal const float DobleCoste = 1.2f;
    internal const float DobleVelocidad = 0.5f;
    /// <summary>
    /// The second spell, its key, timing and charge state; _comoSegundo marks a spell run through
    /// Execute as a second spell so no gesture is played.
    /// </summary>
    private Spell _segundo;
    private Func<bool> _segundoTecla;
    private float _segundoInicio;
    private float _segundoSiguiente;
    private bool _segundoPrimero;
    private bool _segundoDoble;
    private bool _segundoCargando;
    private float _segundoPagado;
    private float _segundoMult = 1f;
    private Spell _comoSegundo;

    /// <summary>Hechizo principal en curso (recitado, carga, mantenido o pendiente).</summary>
    internal static Spell Principal => Instance == null ? null
        : Instance.HechizoRecitando ?? Instance.HechizoCargando ?? Instance.HechizoManteniendo ?? Pending;

    /// <summary>
    /// True for a non-offensive instant spell while a different main spell is active and no second
    /// spell runs, or when a dual channel is allowed.
    /// </summary>
    internal static bool PuedeComoSegundo(Spell s)
        => (MTMagiaPlugin.InstantaneoAlRecitar.Value && Instance != null && s != null && Instance._segundo == null
            && IsActiveCasting && Principal != s && s.Rol != Rol.Ofensivo && s.Type == SpellType.Instantaneo)
           || PuedeDobleCanal(s);

    /// <summary>Doble canalización: con rango 3 en ambas escuelas, un cargable o mantenido junto al que ya se carga
    /// o mantiene, siempre que no sean los dos ofensivos.</summary>
    internal static bool PuedeDobleCanal(Spell s)
    {
        var inst = Instance;
        var p = Player.m_localPlayer;
        // Needs a chargeable or sustained spell and no second spell running.
        if (inst == null || p == null || s == null || inst._segundo != null || (!s.Chargeable && !s.Sustained)) return false;
        var principal = inst.HechizoCargando ?? inst.HechizoManteniendo;
        // The main spell must be charging or sustained and differ from the candidate, and the two
        // cannot both be offensive.
        if (principal == null || principal == s || (principal.Rol == Rol.Ofensivo && s.Rol == Rol.Ofensivo)) return false;
        // Both schools must be at rank 3 or higher.
        return Escuelas.Rank(p, principal.School) >= 3 && Escuelas.Rank(p, s.School) >= 3;
    }

    public static bool SegundoActivo => Instance != null && Instance._segundo != null;

    /// <summary>
    /// True when the earth pillar runs as the main sustained spell or as the second spell.
    /// </summary>
    internal static bool PilarActivo => Instance != null
        && ((Instance.HechizoManteniendo != null && Instance.HechizoManteniendo.Id == "pilar_tierra")
            || (Instance._segundo != null && Instance._segundo.Id == "pilar_tierra"));

    /// <summary>
    /// The second pillar ends at once; the main pillar only gets a stop request, ended on the next
    /// sustain tick.
    /// </summary>
    internal static void SoltarPilar(Player p)
    {
        if (Instance == null) return;
        if (Instance._segundo != null && Instance._segundo.Id == "pilar_tierra") Instance.TerminarSegundo(p);
        if (Instance.HechizoManteniendo != null && Instance.HechizoManteniendo.Id == "pilar_tierra") StopSustain();
    }

    internal static bool EsSegundo(Spell s) => Instance != null && s != null && Instance._segundo == s;

    /// <summary>
    /// Starts a second spell: a dual channel when allowed and the spell is not instant; sustained
    /// spells tick beside the main one; instants run through Execute at once.
    /// </summary>
    internal bool LanzarComoSegundo(Player p, Spell s)
    {
        // The instant path needs the option, active casting, a non-offensive instant,
        // non-chargeable spell; only then is dual channel skipped.
        bool instantaneo = MTMagiaPlugin.InstantaneoAlRecitar.Value && IsActiveCasting && s.Rol != Rol.Ofensivo
            && s.Type == SpellType.Instantaneo && !s.Chargeable;
        if (!instantaneo && PuedeDobleCanal(s))
        {
            var tecla = Habilidad.TeclaMantenida;
            // Without a held ability key there is nothing to watch for release, so the second
            // spell is refused.
            if (tecla == null) return false;
            _segundo = s;
            _segundoTecla = tecla;
            _segundoDoble = true;
            // Chargeable second spells charge first; sustained ones tick.
            _segundoCargando = !s.Sustained;
            _segundoInicio = Time.time;
            _segundoSiguiente = Time.time;
            _segundoPrimero = true;
            _segundoPagado = 0f;
            _segundoMult = 1f;
            if (s.Sustained) UsoMagia.Lanzado(p, s);
            p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_dual_channel", s.Name));
            return true;
        }
        if (s.Sustained)
        {
            var tecla = Habilidad.TeclaMantenida;
            if (tecla == null) return false;
            _segundo = s;
            _segundoTecla = tecla;
            _segundoInicio = Time.time;
            _segundoSiguiente = Time.time;
            _segundoPrimero = true;
            UsoMagia.Lanzado(p, s);
            return true;
        }
        // The main spell's charge is put aside so the instant casts uncharged, and restored in
        // finally.
        float cargaPrincipal = _chargeMult;   // el instantáneo no gasta la carga del principal
        _chargeMult = 1f;
        if (AlzarManos.Contains(s.Id) || s.Id == "paso_atras") SonidoBaston(p);
        bool ok = false;
        try { _comoSegundo = s; ok = Execute(p, s); }
        finally { _comoSegundo = null; _chargeMult = cargaPrincipal; }
        return ok;
    }

    /// <summary>
    /// Used by cost code to apply the second-spell pricing to this spell.
    /// </summary>
    internal static bool CobraComoSegundo(Spell s)
        => Instance != null && (Instance._comoSegundo == s || Instance._segundo == s || PuedeComoSegundo(s));

    /// <summary>
    /// Ticks a sustained second spell on its own timer, or hands a charging one to
    /// UpdateSegundoCarga.
    /// </summary>
    private void UpdateSegundo(Player p)
    {
        var s = _segundo;
        if (s == null) return;
        if (_segundoCargando) { UpdateSegundoCarga(p, s); return; }
        float held = Time.time - _segundoInicio;
        // Tick cost is 1.2× in dual channel, otherwise the configured factor for second spells
        // cast during a recitation.
        float tick = SustainTickCost(p, s, held) * (_segundoDoble ? DobleCoste : MTMagiaPlugin.CosteInstantaneoAlRecitar.Value);
        // Stops on release, death, stagger, lost focus, lack of mana or reaching the maximum, and
        // starts its cooldown.
        bool stop = (_segundoTecla != null && !_segundoTecla()) || p.IsDead() || p.IsStaggering() || !Focus.HasFocus(p)
            || p.GetEitr() < tick || (s.SustainMax > 0f && held >= MaxSostener(p, s));
        if (stop) { TerminarSegundo(p); return; }
        if (Time.time < _segundoSiguiente) return;
        // With SustainTick 0.25, a dual-channel second spell ticks every 0.5 s.
        _segundoSiguiente = Time.time + s.SustainTick / (_segundoDoble ? DobleVelocidad : 1f);
        p.UseEitr(tick);
        // SustainStarted is set to this spell's own first-tick flag for the cast and restored
        // afterwards, so the main sustain's flag is not changed.
        bool previo = SustainStarted;
        SustainStarted = _segundoPrimero;
        _segundoPrimero = false;
        try { s.Cast(p, Power(p, s) * s.SustainPower); }
        catch (Exception e)
        {
            SustainStarted = previo;
            MTMagiaPlugin.Log.LogError($"Error en {s.Id} (segundo): {e}");
            TerminarSegundo(p);
            return;
        }
        SustainStarted = previo;
        p.RaiseSkill(Escuelas.Skill(s.School), 0.5f);
    }

    /// <summary>Carga del segundo hechizo a mitad de velocidad y con sobrecoste; se lanza al soltar la tecla o sin maná.</summary>
    private void UpdateSegundoCarga(Player p, Spell s)
    {
        // Death, stagger or lost focus ends the second charge without casting it.
        if (p.IsDead() || p.IsStaggering() || !Focus.HasFocus(p)) { TerminarSegundo(p); return; }
        float t = Time.time - _segundoInicio;
        bool soltar = _segundoTecla == null || !_segundoTecla();
        // Grows at half the usual charge speed, with the same 0.25 s delay and maximum.
        float target = Mathf.Min(MaxCharge(p, s), 1f + Mathf.Max(0f, t - HoldToChannel) * MTMagiaPlugin.CargaVelocidad.Value * 0.5f);
        float unit = ManaCost(p, s) * MTMagiaPlugin.CargaMana.Value * DobleCoste;
        float owe = (target - 1f) * unit - _segundoPagado;
        if (owe > 0f)
        {
            // Keeps the spell's dual base cost in reserve; lacking mana releases the charge at
            // once at its current level.
            if (p.GetEitr() - ManaCost(p, s) * DobleCoste >= owe) { p.UseEitr(owe); _segundoPagado += owe; }
            else soltar = true;
        }
        _segundoMult = 1f + _segundoPagado / Mathf.Max(unit, 0.01f);
        if (!soltar) return;
        float cargaPrincipal = _chargeMult;
        // The second charge multiplier is swapped in for Execute and the main charge restored in
        // finally.
        _chargeMult = _segundoMult;
        if (AlzarManos.Contains(s.Id) || s.Id == "paso_atras") SonidoBaston(p);
        try { _comoSegundo = s; Execute(p, s); }
        finally { _comoSegundo = null; _chargeMult = cargaPrincipal; }
        // The second spell is cleared without starting its cooldown, unlike TerminarSegundo.
        _segundo = null;
        _segundoTecla = null;
        _segundoDoble = false;
        _segundoCargando = false;
    }

    /// <summary>
    /// Clears the second spell, starts its cooldown and ends the pillar pose if no main sustain
    /// still uses it.
    /// </summary>
    private void TerminarSegundo(Player p)
    {
        var s = _segundo;
        _segundo = null;
        _segundoTecla = null;
        _segundoDoble = false;
        _segundoCargando = false;
        if (s != null && p != null) Esperas.Empezar(p, s);
        if (s != null && s.Id == "pilar_tierra" && HechizoManteniendo == null) LevitarAnim.EndPose();
    }

    /// <summary>Si la barra lanza el hechizo al instante o lo deja preparado para el clic.</summary>
    internal static bool AlInstante(Spell s)
    {
        // Sustained spells never cast at once from the bar; in the default mode only non-offensive
        // spells do.
        if (s.Sustained) return false;
        switch (MTMagiaPlugin.BarraModo.Value)
        {
            case MTMagiaPlugin.ModoBarra.SiempreAlInstante: return true;
            case MTMagiaPlugin.ModoBarra.SiempreConClic: return false;
            default: return s.Rol != Rol.Ofensivo;
        }
    }

    // ---- HUD propio (sin HUD común) ----

    private static readonly Color HudLeatherInk = new Color(0.93f, 0.88f, 0.76f);
    private static readonly Color HudLeatherMuted = new Color(0.77f, 0.71f, 0.6f);
    private static readonly Color HudLeatherAccent = new Color(0.91f, 0.67f, 0.34f);
    private static readonly Color HudLeatherError = new Color(1f, 0.52f, 0.4f);
    private static readonly Color HudLeatherBlue = new Color(0.55f, 0.77f, 0.95f);
    private static readonly Color HudLeatherRule = new Color(0.59f, 0.43f, 0.25f, 0.65f);
    /// <summary>
    /// One style reused by every Text call, changed before each label.
    /// </summary>
    private GUIStyle _hudText;
    /// <summary>
    /// Static caches for the own-HUD text: position counter, school line, cost and cooldown.
    /// </summary>
    private static int _hudLastIdx = -1;
    private static int _hudLastKnownCount = -1;
    private static string _hudCachedIdxCount;
    private static string _hudLastSchoolSpellId;
    private static string _hudCachedSchoolRank;
    private static string _hudIdioma;
    private static string _hudLastCostSpellId;
    private static int _hudLastCostMana = -1;
    private static int _hudLastCostHp = -1;
    private static string _hudCachedCost;
    private static string _hudLastRemainingSpellId;
    private static int _hudLastRemainingDecimas = -1;
    private static string _hudCachedCooldown;

    /// <summary>
    /// Draws the menu when open; otherwise, if the common HUD is not active, draws the crosshair
    /// bar and the grimoire panel during repaint only.
    /// </summary>
    private void OnGUI()
    {
        // Turning off the layout pass skips GUILayout work, since all drawing uses fixed rects.
        useGUILayout = false;
        if (MenuOpen) { DrawMenu(); return; }
        if (PRIRONOR.Core.Interfaz.Hud.Activo) return;
        if (Event.current.type != EventType.Repaint) return;
        // The crosshair bar is drawn before the HUD visibility checks.
        DibujarMira();
        var p = Player.m_localPlayer;
        if (p == null || p.IsDead() || Hud.instance == null || !Hud.instance.IsVisible() || Hud.IsUserHidden()
            || !MTMagiaPlugin.ShowHud.Value || !CanTakeInput()) return;
        // With no focus the panel shows only during a recitation or a charge.
        if (!Focus.HasFocus(p) && HechizoRecitando == null && HechizoCargando == null) return;
        // The GUI matrix and colour are saved and restored in finally, so scaling here does not
        // affect other GUI code.
        var _matrix = GUI.matrix;
        var _color = GUI.color;
        try
        {
            bool help = MTMagiaPlugin.HudHelp.Value;
            var known = Known(p);
            var s = HechizoManteniendo ?? HechizoCargando ?? HechizoRecitando ?? Pending
                ?? (known.Count > 0 ? known[Mathf.Clamp(_selected, 0, known.Count - 1)] : null);
            string damage = s == null ? null
                : SpellBook.DamagePreview(p, s, HechizoCargando != null || Pending != null ? _chargeMult : 1f, HechizoManteniendo != null || (s.Sustained && Focus.CastsGrimoire(p)));
            // Height grows with the optional damage line and the help lines (93 with the grimoire,
            // 72 without).
            float hudH = known.Count == 0 ? 200f
                : 272f + (damage != null ? 46f : 0f) + (help ? (Focus.CastsGrimoire(p) ? 93f : 72f) : 0f);
            // The user scale is capped so the 432-wide panel plus margins fits on screen.
            float scale = Mathf.Min(PRIRONOR.Core.MTGui.Scale * MTMagiaPlugin.HudScale.Value, Mathf.Min(Screen.width / 432f, Screen.height / (hudH + 32f)));
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            GUI.color = Color.white;
            float sw = Screen.width / scale, sh = Screen.height / scale;
            // HudX and HudY place the panel across the free space: 0 puts it at the top-left
            // margin, 1 at the bottom-right.
            var rect = new Rect(16f + (sw - 432f) * MTMagiaPlugin.HudX.Value, 16f + (sh - hudH - 32f) * MTMagiaPlugin.HudY.Value, 400f, hudH);
            var fondo = HudCueroArte.Fondo;
            var marco = new Rect(rect.x - 12f, rect.y - 14f, rect.width + 24f, rect.height + 28f);
            if (fondo != null) GUI.DrawTexture(marco, fondo);
            else Fill(marco, new Color(0.13725491f, 0.09803922f, 0.0627451f, 0.98f));
            GUI.BeginGroup(rect);
            try { DrawGrimoire(p, help, damage); }
            finally { GUI.EndGroup(); }
        }
        finally
        {
            GUI.matrix = _matrix;
            GUI.color = _color;
        }
    }

    /// <summary>
    /// Draws the panel inside its group, or a hint about hidden spells or learning when none are
    /// shown.
    /// </summary>
    private void DrawGrimoire(Player p, bool help, string damage)
    {
        var known = Known(p);
        if (known.Count == 0)
        {
            Text(new Rect(18f, 14f, 364f, 30f), I18n.Tr.Get("magia_grimoire"), 23, HudLeatherAccent, true);
            // Tells "all hidden" apart from "none learned" by checking the learned list.
            bool ocultos = Learned(p).Count > 0;
            Text(new Rect(18f, 55f, 364f, 54f), ocultos ? I18n.Tr.Get("magia_all_spells_are_hidden") : I18n.Tr.Get("magia_don_t_have_any_spells"), 17, HudLeatherInk, false, true);
            Text(new Rect(18f, 113f, 364f, 75f), ocultos
                ? I18n.Tr.Get("magia_alt_show_hidden_re_enable", MTKeys.OcultarHechizo.Value)
                : I18n.Tr.Get("magia_read_scrolls_learn_magic_learned"), 15, HudLeatherMuted, false, true);
            return;
        }
        int idx = Mathf.Clamp(_selected, 0, known.Count - 1);
        var s = HechizoManteniendo ?? HechizoCargando ?? HechizoRecitando ?? Pending ?? known[idx];   // si hay algo en curso, muestra ESE
        PRIRONOR.Core.MTGui.Icon(new Rect(16f, 14f, 64f, 64f), SpellIcon(s), 1f);
        Text(new Rect(92f, 12f, 232f, 56f), s.Name, 22, HudLeatherAccent, true, true);
        // Rebuilds the "n/total" text only when the index or count changes.
        if (idx != _hudLastIdx || known.Count != _hudLastKnownCount || _hudCachedIdxCount == null)
        {
            _hudLastIdx = idx;
            _hudLastKnownCount = known.Count;
            _hudCachedIdxCount = (idx + 1) + "/" + known.Count;
        }
        Text(new Rect(330f, 15f, 54f, 24f), _hudCachedIdxCount, 13, HudLeatherMuted);
        // A spell or language change also clears the cost and cooldown caches, so their text is
        // rebuilt in the new language.
        if (s.Id != _hudLastSchoolSpellId || _hudCachedSchoolRank == null || _hudIdioma != I18n.Tr.Current)
        {
            _hudIdioma = I18n.Tr.Current;
            _hudCachedCost = null;
            _hudCachedCooldown = null;
            _hudLastSchoolSpellId = s.Id;
            _hudCachedSchoolRank = Escuelas.Name(s.School) + (s.School2.HasValue ? " + " + Escuelas.Name(s.School2.Value) : "") + " · " + Escuelas.RankNames[s.Rank];
        }
        Text(new Rect(18f, 82f, 364f, 24f), _hudCachedSchoolRank, 15, Color.Lerp(SchoolColor(s.School), HudLeatherInk, 0.25f));
        float mana = ManaCost(p, s);
        float vida = s.CosteVida(p);
        int manaD = Mathf.RoundToInt(mana * 10f);
        int vidaD = Mathf.RoundToInt(vida * 10f);
        if (s.Id != _hudLastCostSpellId || manaD != _hudLastCostMana || vidaD != _hudLastCostHp || _hudCachedCost == null)
        {
            _hudLastCostSpellId = s.Id;
            _hudLastCostMana = manaD;
            _hudLastCostHp = vidaD;
            _hudCachedCost = $"{mana:0.#} " + I18n.Tr.Get("magia_mana") + (vida > 0f ? $"  ·  {vida:0.#} " + I18n.Tr.Get("magia_health") : "");
        }
        Text(new Rect(18f, 108f, 364f, 22f), _hudCachedCost, 16, HudLeatherInk);
        // The damage line pushes everything below it down by 46.
        float extra = damage != null ? 46f : 0f;
        if (damage != null)
        {
            Text(new Rect(18f, 134f, 364f, 24f), damage, 15, HudLeatherAccent, true);
            Text(new Rect(18f, 158f, 364f, 18f), I18n.Tr.Get("magia_before_resistances_without_echo_or"), 11, HudLeatherMuted);
        }
        Text(new Rect(18f, 138f + extra, 364f, 64f), s.Description, 13, HudLeatherInk, false, true);
        string estado = EstadoHechizo(p, s, out Color colorEstado, out float progreso, out float restante);
        Text(new Rect(18f, 206f + extra, 364f, 24f), estado, 14, colorEstado, false, true);
        Fill(new Rect(18f, 232f + extra, 364f, 2f), HudLeatherRule);
        // The progress overlay is drawn only during a cooldown, charge or recitation.
        if (restante > 0f || HechizoCargando != null || HechizoRecitando != null)
            Fill(new Rect(18f, 232f + extra, 364f * Mathf.Clamp01(progreso), 2f), colorEstado);
        DrawGrimoireResto(p, help, known, idx, s, extra);
    }

    /// <summary>Línea de estado del hechizo: mantenido, cargando, recitando, oculto, en espera, agotado, sin requisitos o listo.</summary>
    internal string EstadoHechizo(Player p, Spell s, out Color statusColor, out float progress, out float remaining)
    {
        // Status priority: sustaining, charging, reciting, hidden, cooldown, exhausted, missing
        // requirements, ready; the first match sets the colour and progress.
        remaining = Esperas.Restante(p, s);
        statusColor = HudLeatherInk; progress = 0f;
        if (HechizoManteniendo != null)
        {
            statusColor = HudLeatherBlue;
            // Mana per second: cost 20 × SustainCost 0.5 / tick 0.25 = 40/s.
            return I18n.Tr.Get("magia_sustaining") + $" · {ManaCost(p, s) * s.SustainCost / s.SustainTick:0.#} " + I18n.Tr.Get("magia_mana_s");
        }
        if (HechizoCargando != null)
        {
            // Progress from 1 to the maximum: a multiplier of 2.25 with a maximum of 3.5 shows
            // 0.5.
            statusColor = HudLeatherAccent; progress = (_chargeMult - 1f) / Mathf.Max(MaxCharge(p, s) - 1f, 0.01f);
            return s.Id == "encender" ? FogataCarga.Status(_chargeMult)
                : I18n.Tr.Get("magia_charging_power_mana", _chargeMult, PowerOfCharge(_chargeMult), _chargePaid);
        }
        if (HechizoRecitando != null)
        {
            // Elapsed over total, with a floor of 0.01 s against division by zero.
            statusColor = HudLeatherBlue; progress = (Time.time - _reciteStart) / Mathf.Max(_reciteDuration, 0.01f);
            return I18n.Tr.Get("magia_reciting") + $" · {Mathf.Max(0f, _reciteDuration - Time.time + _reciteStart):0.0} s";
        }
        if (Grimorio.IsHidden(p, s.Id)) { statusColor = HudLeatherMuted; return I18n.Tr.Get("magia_hidden_visible_recovery_mode"); }
        if (remaining > 0f)
        {
            // Shown in tenths rounded up, e.g. 2.31 s shows as 2.4 s; the text is rebuilt only
            // when that changes.
            int decimas = Mathf.CeilToInt(remaining * 10f);
            if (s.Id != _hudLastRemainingSpellId || decimas != _hudLastRemainingDecimas || _hudCachedCooldown == null)
            {
                _hudLastRemainingSpellId = s.Id;
                _hudLastRemainingDecimas = decimas;
                _hudCachedCooldown = I18n.Tr.Get("magia_cooldown") + $" · {decimas / 10f:0.0} s";
            }
            progress = 1f - Esperas.Fraccion(p, s);
            return _hudCachedCooldown;
        }
        if (Agotamiento.IsExhausted(p)) { statusColor = HudLeatherError; return I18n.Tr.Get("magia_exhausted_recover_mana"); }
        if (!s.Alcanza(p, out var need)) { statusColor = HudLeatherError; return need; }
        return s.Id == "encender" ? I18n.Tr.Get("magia_ready_charge_1_s_release")
            : s.Type == SpellType.Canalizado ? I18n.Tr.Get("magia_ready_recital") + $" {ReciteTime(p, s):0.0} s"
            : I18n.Tr.Get("magia_ready_instant_cast");
    }

    /// <summary>
    /// Shows the previous and next spell with wrap-around, then, with help on, the controls for the
    /// current spell and focus.
    /// </summary>
    private void DrawGrimoireResto(Player p, bool help, List<Spell> known, int idx, Spell s, float extra)
    {
        if (known.Count > 1)
        {
            string anterior = known[(idx + known.Count - 1) % known.Count].Name;
            string siguiente = known[(idx + 1) % known.Count].Name;
            Text(new Rect(18f, 240f + extra, 180f, 22f), "◂ " + anterior, 13, HudLeatherMuted);
            Text(new Rect(202f, 240f + extra, 180f, 22f), siguiente + " ▸", 13, HudLeatherAccent, false, false, TextAnchor.UpperRight);
        }
        float y = 272f + extra;
        if (!help) return;
        string uso = Focus.CastsGrimoire(p)
            ? (s.Id == "encender" ? I18n.Tr.Get("magia_click_kindle_full_charge_create")
                : s.Sustained ? I18n.Tr.Get("magia_hold_click_lasts_while_held")
                : s.Chargeable ? I18n.Tr.Get("magia_hold_click_charge_release_cast")
                : I18n.Tr.Get("magia_click_cast"))
            : MTKeys.Lanzar.Value != KeyCode.None ? $"{MTKeys.Lanzar.Value}: " + I18n.Tr.Get("magia_cast")
            : I18n.Tr.Get("magia_need_wand_or_staff_hand");
        Text(new Rect(18f, y, 364f, 20f), uso, 13, HudLeatherMuted);
        if (Focus.CastsGrimoire(p))
        {
            y += 21f;
            Text(new Rect(18f, y, 364f, 20f), I18n.Tr.Get("magia_right_click_cancel"), 13, HudLeatherMuted);
        }
        // The groups label is read with an empty argument and its trailing spaces and dots
        // trimmed.
        Text(new Rect(18f, y + 21f, 364f, 20f),
            $"{MTKeys.MenuHechizos.Value}: " + I18n.Tr.Get("magia_menu") + $" · {MTKeys.Packs.Value}: " + I18n.Tr.Get("core_groups_title", "").TrimEnd(' ', '·'),
            13, HudLeatherMuted);
    }

    /// <summary>Barra de progreso bajo la mira.</summary>
    private static void DibujarMira()
    {
        // Draws a 150×6 bar (scaled) 46 units below the screen centre, over a darker backing one
        // pixel larger.
        var p = Player.m_localPlayer;
        if (p == null || p.IsDead() || Hud.instance == null || !Hud.instance.IsVisible()) return;
        Mira(p, out float progreso, out Color color);
        if (progreso < 0f) return;
        float esc = PRIRONOR.Core.MTGui.Scale;
        float w = 150f * esc, h = 6f * esc;
        var r = new Rect((Screen.width - w) / 2f, Screen.height / 2f + 46f * esc, w, h);
        Fill(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), new Color(0f, 0f, 0f, 0.45f));
        Fill(new Rect(r.x, r.y, r.width * progreso, r.height), new Color(color.r, color.g, color.b, 0.85f));
    }

    /// <summary>
    /// Fills with the white texture tinted by the colour, then restores the previous GUI colour.
    /// </summary>
    private static void Fill(Rect r, Color color)
    {
        var previo = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = previo;
    }

    /// <summary>Texto con la fuente del HUD; reduce el tamaño (hasta 11) si no cabe.</summary>
    private void Text(Rect r, string value, int size, Color color, bool bold = false, bool wrap = false, TextAnchor align = TextAnchor.MiddleLeft)
    {
        // The style is created on first use inside OnGUI, since GUI.skin is only available there.
        if (_hudText == null)
            _hudText = new GUIStyle(GUI.skin.label) { richText = false, padding = new RectOffset(0, 0, 0, 0) };
        _hudText.font = PRIRONOR.Core.MTGui.Style(14, HudLeatherInk).font;
        _hudText.fontSize = size;
        _hudText.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
        _hudText.wordWrap = wrap;
        _hudText.clipping = TextClipping.Clip;
        _hudText.alignment = align;
        var content = new GUIContent(value);
        // Shrinks the font one step at a time until the text fits, but not below 11; wrapped text
        // is tested by height, others by width.
        while (_hudText.fontSize > 11 && (wrap ? _hudText.CalcHeight(content, r.width) > r.height : _hudText.CalcSize(content).x > r.width))
            _hudText.fontSize--;
        _hudText.normal.textColor = color;
        GUI.Label(r, value, _hudText);
    }

    // ---- Menú de hechizos ----

    public static bool MenuOpen { get; private set; }

    /// <summary>
    /// Layout constants: the content area, the book that surrounds it by 60 on each side, and
    /// footer positions.
    /// </summary>
    private static string SchoolLabel(Escuela e) => Escuelas.Name(e);
    private static string RankLabel(int r) => PRIRONOR.Core.Rangos.Name(r);
    private static string RolLabel(Rol r) => Spell.RolName(r);
    private static string Mana => I18n.Tr.Get("magia_mana");

    private const float MW = 1040f;
    private const float MH = 648f;
    private const float BookMargin = 60f;
    private const float BookWidth = 1160f;
    private const float BookHeight = 768f;
    private const float MargenInferiorMenu = 24f;
    private const float AltoPieMenu = 68f;
    private const float SeparacionPieMenu = 12f;
    private const float InicioPieMenu = 556f;

    /// <summary>
    /// Menu state: the spell in the detail pane, scroll, double-click tracking, hover tip, drag
    /// state, and school, role and search filters (-1 means all).
    /// </summary>
    private Spell _menuSpell;
    private float _menuScroll;
    private float _lastClickTime;
    private string _lastClickId;
    private string _menuTip;
    private GUIStyle _searchStyle;
    private string _dragId;
    private Vector2 _dragStart;
    private bool _dragging;
    private int _menuTab = -1;
    private int _menuRol = -1;
    private string _menuSearch = "";
    private int _dragFrom = -1;

    /// <summary>Abrir o cerrar la ventana de hechizos. Las teclas de juego quedan bloqueadas mientras está abierta.</summary>
    public static void ToggleMenu(bool open)
    {
        // Opening takes the UI focus with a callback that closes the menu; closing releases it.
        // Calling with the current state does nothing.
        if (MenuOpen == open) return;
        MenuOpen = open;
        if (open) PRIRONOR.Core.UI.MediadorFocoUI.TomarFoco("MenuMagia", () => ToggleMenu(false)); else PRIRONOR.Core.UI.MediadorFocoUI.LiberarFoco("MenuMagia");
        if (Instance != null) { Instance._dragId = null; Instance._dragging = false; }
        if (!open)
        {   // el clic con el que se cierra no debe convertirse en un ataque
            // Closing blocks attacks for 0.35 s, and until the buttons are released, so the
            // closing click does not attack.
            BloqueoAtaque = true; BloqueoAtaqueHasta = Time.time + 0.35f;
            PRIRONOR.Core.BloqueoClic.Bloquear(0.35f);
        }
        else if (Instance != null)
        {   // al abrir se muestra el hechizo elegido
            // Opening shows the selected spell in the detail pane.
            var p = Player.m_localPlayer; var known = p != null ? Known(p) : null;
            if (known != null && known.Count > 0) Instance._menuSpell = known[Mathf.Clamp(Instance._selected, 0, known.Count - 1)];
        }
    }

    /// <summary>
    /// Returns true while the menu is open so Update stops there.
    /// </summary>
    private bool UpdateMenu(Player p)
    {   // alternar con la tecla
        bool toggle = MTKeys.Down(MTKeys.MenuHechizos);
        if (MenuOpen)
        {   // si el juego abre otro panel, el menú se cierra solo
            // The menu closes itself when the key is pressed again or the inventory, map or
            // console opens.
            if (toggle || InventoryGui.IsVisible() || Minimap.IsOpen() || Console.IsVisible()) ToggleMenu(false);
            return MenuOpen;
        }
        // It only opens when no recitation, charge or sustain is running and input is free.
        if (toggle && HechizoRecitando == null && HechizoCargando == null && HechizoManteniendo == null
            && CanTakeInput()) { ToggleMenu(true); return true; }
        return false;
    }

    /// <summary>Elige un hechizo como el del grimorio. False si no se puede lanzar o no está entre los conocidos.</summary>
    internal bool Choose(Player p, Spell s, bool aviso = true)
    {
        // Makes a spell the grimoire spell; it fails with a rank message if the spell cannot be
        // cast.
        if (!Pergaminos.CanCast(p, s)) { p.Message(MessageHud.MessageType.TopLeft, s.Name + ": " + NeedRank(s)); return false; }
        // Equipado is set before Known is read, so a hidden spell is added back to the list and
        // gets an index.
        Equipado = s.Id;
        int idx = Known(p).FindIndex(x => x.Id == s.Id);
        if (idx < 0) return false;
        _selected = idx;
        if (aviso) p.Message(MessageHud.MessageType.TopLeft, $"{I18n.Tr.Get("magia_grimoire")}: {s.Name}");
        return true;
    }
    private static string NeedRank(Spell s) => I18n.Tr.Get("magia_needs_rank", RankLabel(s.Rank), SchoolLabel(s.School));

    /// <summary>
    /// Scales the book to fit the screen, dims the scene, draws the background (its own art or
    /// leather and two diary pages) and the content inside a group.
    /// </summary>
    private void DrawMenu()
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        var _matrix = GUI.matrix;
        var _color = GUI.color;
        try
        {
            float s = Mathf.Min(new[] { Screen.width / 1184f, Screen.height / 792f, PRIRONOR.Core.MTGui.Scale * 1.15f });
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
            GUI.color = Color.white;
            float sw = Screen.width / s, sh = Screen.height / s;
            Fill(new Rect(0f, 0f, sw, sh), new Color(0.025f, 0.02f, 0.018f, 0.72f));
            Rect rect = new Rect((sw - MW) / 2f, (sh - MH) / 2f, MW, MH);
            Rect book = new Rect(rect.x - BookMargin, rect.y - BookMargin, BookWidth, BookHeight);
            // sin arte propio del grimorio: cuero y dos páginas del Diario
            var g = GrimorioArte.Fondo;
            if (g != null) GUI.DrawTexture(book, g);
            else
            {
                GUI.DrawTexture(book, PRIRONOR.Core.Diario.Pergamino.Cuero);
                GUI.DrawTexture(new Rect(book.x + 30f, book.y + 30f, 660f, 708f), PRIRONOR.Core.Diario.Pergamino.Pagina);
                GUI.DrawTexture(new Rect(book.x + 716f, book.y + 30f, 414f, 708f), PRIRONOR.Core.Diario.Pergamino.Pagina);
            }
            GUI.BeginGroup(rect);
            try { DrawMenuContent(p); }
            finally { GUI.EndGroup(); }
        }
        finally
        {
            GUI.matrix = _matrix;
            GUI.color = _color;
        }
    }

    private void DrawMenuContent(Player p)
    {
        // The tip is reset each frame; hovered widgets set it and the footer shows it or the
        // default hint.
        _menuTip = null;
        Event e = Event.current;
        // el arrastre empieza tras moverse más de 6 px con el botón pulsado
        if (_dragId != null && !_dragging && e.type == EventType.MouseDrag && (e.mousePosition - _dragStart).sqrMagnitude > 36f) _dragging = true;
        // The menu lists every spell in the scrolls, castable or not, hidden or not, ordered by
        // school, rank and name.
        var learned = Pergaminos.Known(p);
        var all = SpellBook.All.Where(s => learned.Contains(s.Id)).OrderBy(s => s.School)
            .ThenBy(s => s.Rank).ThenBy(s => s.Name).ToList();
        Text(new Rect(20f, 10f, 170f, 36f), I18n.Tr.Get("magia_grimoire"), 26, BookAccent, true);
        int lockedOut = all.Count(s => !Pergaminos.CanCast(p, s));
        Text(new Rect(210f, 14f, 410f, 28f), I18n.Tr.Get("magia_learned_locked", all.Count, lockedOut), 12, BookMuted);
        DrawSearch(new Rect(660f, 12f, 320f, 32f));
        Text(new Rect(810f, 44f, 210f, 14f), string.Format("{0} / Esc: {1}", MTKeys.MenuHechizos.Value, I18n.Tr.Get("magia_close")), 11, BookMuted, false, false, TextAnchor.MiddleRight);
        Fill(new Rect(20f, 48f, 600f, 1f), BookRule);
        DrawSchoolTabs(all, new Rect(20f, 56f, 600f, 64f));
        // -1 on the school tab shows all schools.
        var bySchool = _menuTab < 0 ? all : all.Where(s => (int)s.School == _menuTab).ToList();

        // filtro por rol: "todos" y un botón por cada rol con hechizos
        float rx = 20f;
        // t = -1 is "all", then roles 0 to 3; roles with no spells in the current school are
        // skipped.
        for (int t = -1; t < 4; t++)
        {
            int n = t < 0 ? bySchool.Count : bySchool.Count(s => (int)s.Rol == t);
            if (t >= 0 && n == 0) continue;
            string label = (t < 0 ? I18n.Tr.Get("magia_all_types") : RolLabel((Rol)t)) + $" · {n}";
            var r = new Rect(rx, 126f, 116f, 24f);
            bool sel = _menuRol == t;
            Fill(r, sel ? CardHover : r.Contains(e.mousePosition) ? Card : Deep);
            if (t >= 0) Fill(new Rect(r.x, r.y, 1f, r.height), BookTint(RolColor((Rol)t)));
            if (sel) Fill(new Rect(r.x, r.yMax - 2f, r.width, 2f), BookAccent);
            Text(r, label, 12, sel ? BookAccent : BookInk, sel, false, TextAnchor.MiddleCenter);
            if (Clicked(r)) { _menuRol = t; _menuScroll = 0f; }
            rx += 120f;
        }

        // Applies role and search filters, then orders by role, rank and name.
        var list = bySchool.Where(s => (_menuRol < 0 || (int)s.Rol == _menuRol)
            && SpellSearch.Matches(s, _menuSearch)).OrderBy(s => s.Rol).ThenBy(s => s.Rank).ThenBy(s => s.Name).ToList();
        DrawSpellGrid(p, list, new Rect(20f, 158f, 600f, 386f));
        DrawDetail(p, new Rect(660f, BookMargin, 360f, 484f));

        // Releasing the mouse ends any drag, whether or not it was dropped on a target.
        if (e.type == EventType.MouseUp && _dragId != null) { _dragId = null; _dragging = false; }
        if (_dragging && _dragId != null)
        {   // icono que sigue al puntero mientras se arrastra
            var spell = SpellBook.All.Find(s => s.Id == _dragId);
            if (spell != null)
                PRIRONOR.Core.MTGui.Icon(new Rect(e.mousePosition.x - MargenInferiorMenu, e.mousePosition.y - MargenInferiorMenu, 48f, 48f), SpellIcon(spell), 0.85f);
            // The tip depends on whether the drag came from a numbered slot (move) or from the
            // grid (save).
            _menuTip = _dragFrom >= 0 ? I18n.Tr.Get("magia_drop_on_number_move_drop") : I18n.Tr.Get("magia_drop_on_number_save_as");
        }
        var tip = _menuTip ?? I18n.Tr.Get("magia_click_view_double_click_use");
        Fill(new Rect(20f, 550f, 600f, 1f), BookRule);
        Text(new Rect(20f, InicioPieMenu, 600f, 44f), tip, 12, _menuTip != null ? BookAccent : BookMuted, false, true, TextAnchor.UpperLeft);
        Text(new Rect(20f, 606f, 600f, 18f), I18n.Tr.Get("magia_spells", list.Count), 12, BookMuted, false, false, TextAnchor.MiddleRight);
        Text(new Rect(660f, InicioPieMenu, 344f, 44f), I18n.Tr.Get("magia_grimoire") + " · " + p.GetPlayerName(), 12, BookMuted, false, true, TextAnchor.UpperRight);
    }

    /// <summary>Pestañas de escuela: "Todos" y una por escuela con hechizos, en hasta cinco columnas.</summary>
    private void DrawSchoolTabs(List<Spell> all, Rect row)
    {
        // Lays out "All" plus each school that has spells in a grid of up to 5 columns and as many
        // rows as needed.
        var e = Event.current;
        var schools = Escuelas.All.Where(s => all.Any(x => x.School == s)).ToList();
        var labels = new List<string> { I18n.Tr.Get("magia_all") };
        labels.AddRange(schools.Select(SchoolLabel));
        // Example: 11 labels give 5 columns and 3 rows; in a 600×64 row each tab is (600-16)/5 =
        // 116.8 wide and (64-8)/3 ≈ 18.7 high.
        int columns = Mathf.Min(5, labels.Count);
        int rows = Mathf.CeilToInt(labels.Count / (float)columns);
        float width = (row.width - 4f * (columns - 1)) / columns;
        float height = (row.height - 4f * (rows - 1)) / rows;
        for (int n = 0; n < labels.Count; n++)
        {
            // Label 0 is "All", so i = n-1 indexes the schools and -1 means all.
            int i = n - 1;
            var r = new Rect(row.x + (n % columns) * (width + 4f),
                row.y + (n / columns) * (height + 4f), width, height);
            bool selected = i < 0 ? _menuTab == -1 : _menuTab == (int)schools[i];
            bool hover = r.Contains(e.mousePosition);
            Fill(r, selected ? CardHover : hover ? Card : Deep);
            Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f), selected ? BookAccent : BookRule);
            float tx = r.x + 8f;
            if (i >= 0)
            {   // punto con el color de la escuela
                Fill(new Rect(tx, r.center.y - 3f, 6f, 6f), BookTint(SchoolColor(schools[i])));
                tx += 10f;
            }
            int count = i < 0 ? all.Count : all.Count(s => s.School == schools[i]);
            Text(new Rect(tx, r.y, r.xMax - tx - 4f, r.height), labels[n],
                13, selected ? BookAccent : BookInk, selected, true, TextAnchor.MiddleLeft);
            if (hover) _menuTip = I18n.Tr.Get("magia_spells_2", labels[n], count);
            if (Clicked(r))
            { _menuTab = i < 0 ? -1 : (int)schools[i]; _menuRol = -1; _menuScroll = 0f; }
        }
    }

    /// <summary>
    /// Draws the search box with its placeholder and a clear button; changing the text resets the
    /// scroll.
    /// </summary>
    private void DrawSearch(Rect field)
    {
        // The control name ties focus to this field, so the outline and placeholder follow it.
        bool focused = GUI.GetNameOfFocusedControl() == "MTSpellSearch";
        BookOutline(new Rect(field.x - 1f, field.y - 1f, field.width + 2f, field.height + 2f), focused ? BookAccent : BookRule);
        Fill(field, Deep);
        if (_searchStyle == null)
        {
            _searchStyle = new GUIStyle(GUI.skin.textField)
            {
                font = PRIRONOR.Core.MTGui.Style(14, BookInk).font,
                fontSize = 14,
                padding = new RectOffset(10, 34, 6, 6),
                richText = false,
            };
            // Backgrounds are removed so the book fill shows through; the text uses the book ink
            // in every state.
            _searchStyle.normal.background = _searchStyle.focused.background = _searchStyle.hover.background = null;
            _searchStyle.normal.textColor = _searchStyle.focused.textColor = _searchStyle.hover.textColor = BookInk;
        }
        _searchStyle.font = PRIRONOR.Core.MTGui.Style(14, BookInk).font;
        GUI.SetNextControlName("MTSpellSearch");
        // The search text is limited to 80 characters.
        var next = GUI.TextField(field, _menuSearch, 80, _searchStyle);
        if (next != _menuSearch) { _menuSearch = next; _menuScroll = 0f; }
        if (_menuSearch.Length == 0 && !focused)
            Text(new Rect(field.x + 10f, field.y, field.width - 20f, field.height),
                I18n.Tr.Get("magia_search_name_school_or_effect"), 13, BookMuted);
        if (_menuSearch.Length > 0)
        {   // limpiar buscador
            var x = new Rect(field.xMax - 30f, field.y + 4f, MargenInferiorMenu, MargenInferiorMenu);
            Fill(x, x.Contains(Event.current.mousePosition) ? CardHover : Card);
            Text(x, "×", 16, BookInk, true, false, TextAnchor.MiddleCenter);
            if (Clicked(x)) { _menuSearch = ""; _menuScroll = 0f; GUI.FocusControl("MTSpellSearch"); }
        }
    }

    /// <summary>
    /// Draws a scrollable three-column grid of cards; a click selects and starts a possible drag,
    /// and a double click equips and closes.
    /// </summary>
    private void DrawSpellGrid(Player p, List<Spell> list, Rect area)
    {   // área interior con recorte
        Fill(area, Deep);
        // Content height: 10 spells need 4 rows, 4 × 76 + 6 = 310.
        float total = Mathf.CeilToInt(list.Count / 3f) * 76f + 6f;   // alto total del contenido
        float maxScroll = Mathf.Max(0f, total - area.height);
        var e = Event.current;
        // The wheel scrolls 24 units per step inside the area and uses the event so nothing else
        // reads it.
        if (e.type == EventType.ScrollWheel && area.Contains(e.mousePosition))
        { _menuScroll = Mathf.Clamp(_menuScroll + e.delta.y * MargenInferiorMenu, 0f, maxScroll); e.Use(); }
        _menuScroll = Mathf.Clamp(_menuScroll, 0f, maxScroll);
        if (list.Count == 0)
        {
            bool none = Pergaminos.Known(p).Count == 0;
            Text(new Rect(area.x + 20f, area.y + 20f, area.width - 40f, 70f),
                none ? I18n.Tr.Get("magia_haven_t_learned_any_spells") : I18n.Tr.Get("magia_no_spells_match_try_another"), 15, BookMuted, false, true);
            if (!none && Button(new Rect(area.x + 20f, area.y + 106f, 230f, 34f), I18n.Tr.Get("magia_show_all"), true))
            { _menuSearch = ""; _menuTab = _menuRol = -1; _menuScroll = 0f; }
            return;
        }
        GUI.BeginGroup(area);
        try
        {
            for (int i = 0; i < list.Count; i++)
            {
                var s = list[i];
                // Cards are 188×70 in columns 194 apart and rows 76 apart, moved up by the scroll.
                var r = new Rect(6f + (i % 3) * 194f, 6f + (i / 3) * 76f - _menuScroll, 188f, 70f);
                // Cards entirely outside the visible area are skipped; partly visible ones are cut
                // by the group.
                if (r.yMax < 0f || r.y > area.height) continue;        // fuera del área visible
                bool can = Pergaminos.CanCast(p, s), hidden = Grimorio.IsHidden(p, s.Id), selected = _menuSpell == s;
                // Hover needs the mouse inside the visible area and is off during a drag.
                bool hover = !_dragging && r.Contains(e.mousePosition) && e.mousePosition.y >= 0f && e.mousePosition.y <= area.height;
                if (selected) BookOutline(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), BookAccent);
                Fill(r, selected ? CardHover : hidden ? (hover ? HiddenHover : HiddenCard) : (hover ? CardHover : Card));
                Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f),
                    hidden && !selected ? BookRule : BookTint(SchoolColor(s.School)) * new Color(1f, 1f, 1f, 0.45f));
                // Icon brightness: selected 1 (0.6 if not castable), hidden 0.25, castable 1,
                // otherwise 0.45.
                float ink = selected ? can ? 1f : 0.6f : hidden ? 0.25f : can ? 1f : 0.45f;
                PRIRONOR.Core.MTGui.Icon(new Rect(r.x + 9f, r.y + 9f, 52f, 52f), SpellIcon(s), ink);
                Text(new Rect(r.x + 68f, r.y + 5f, 114f, 36f), s.Name,
                    14, selected ? BookAccent : hidden ? BookMuted * 0.8f : (can ? BookInk : BookMuted), true, true);
                if (hidden)
                {   // etiqueta de oculto
                    var tag = new Rect(r.x + 7f, r.y + 50f, 56f, 15f);
                    Fill(tag, new Color(0.89f, 0.81f, 0.66f));
                    Text(tag, I18n.Tr.Get("magia_hidden"), 10, BookInk, true, false, TextAnchor.MiddleCenter);
                }
                string sub = !can ? I18n.Tr.Get("magia_needs", RankLabel(s.Rank))
                    : hidden ? I18n.Tr.Get("magia_hidden_right_click_show")
                    : string.Format("{0} · {1:0} {2}", RankLabel(s.Rank), ManaCost(p, s), Mana);
                Text(new Rect(r.x + 68f, r.y + 44f, 114f, 20f), sub, 12, can ? BookMuted : BookError);
                if (hover && Clicked(r))
                {
                    _menuSpell = s;
                    // The drag start is stored in outer coordinates, matching the mouse position
                    // DrawMenuContent compares after the group ends.
                    _dragId = s.Id; _dragFrom = -1; _dragStart = e.mousePosition + area.position;
                    // A double click is two clicks on the same spell within 0.35 s of unscaled
                    // time.
                    bool dbl = _lastClickId == s.Id && Time.unscaledTime - _lastClickTime < 0.35f;
                    // Only an equip that succeeds closes the menu on a double click.
                    if (Choose(p, s, aviso: true) && dbl) { BloqueoAtaque = true; ToggleMenu(false); }   // doble clic: elige y cierra
                    _lastClickId = s.Id; _lastClickTime = Time.unscaledTime;
                }
            }
        }
        finally { GUI.EndGroup(); }
        if (maxScroll > 0f)
        {   // barra de desplazamiento discreta
            // The thumb is sized by visible over total: an area of 386 with content of 772 gives a
            // 193-high thumb.
            float thumbH = area.height * area.height / total;
            float thumbY = area.y + (area.height - thumbH) * (_menuScroll / maxScroll);
            Fill(new Rect(area.xMax - 4f, area.y, 4f, area.height), Card);
            Fill(new Rect(area.xMax - 4f, thumbY, 4f, thumbH), BookRule);
        }
    }

    /// <summary>
    /// Shows the chosen spell's details and one status line.
    /// </summary>
    private void DrawDetail(Player p, Rect area)
    {
        Fill(area, Deep);
        var s = _menuSpell;
        if (s == null)
        {
            Text(new Rect(area.x + 20f, area.y + 20f, area.width - 40f, 60f),
                I18n.Tr.Get("magia_pick_spell_see_what_does"), 15, BookMuted, false, true);
            return;
        }

        GUI.BeginGroup(area);
        try
        {
            PRIRONOR.Core.MTGui.Icon(new Rect(16f, 16f, 80f, 80f), SpellIcon(s), 1f);
            Text(new Rect(108f, 12f, area.width - 120f, 50f), s.Name,
                22, BookAccent, true, true);
            string schools = SchoolLabel(s.School) + (s.School2.HasValue ? " + " + SchoolLabel(s.School2.Value) : "");
            Text(new Rect(108f, 62f, area.width - 120f, 30f),
                schools + " · " + RankLabel(s.Rank), 13, BookTint(SchoolColor(s.School)), false, true);
            Text(new Rect(108f, 94f, area.width - 120f, 18f), RolLabel(s.Rol), 12, BookTint(RolColor(s.Rol)), true);
            Fill(new Rect(16f, 116f, area.width - 32f, 1f), BookRule);
            float hp = s.CosteVida(p);
            string kind = s.Sustained ? I18n.Tr.Get("magia_hold_click_keep") : s.Type == SpellType.Canalizado
                ? I18n.Tr.Get("magia_chant") + $" · {ReciteTime(p, s):0.0} s" : s.Chargeable ? I18n.Tr.Get("magia_instant_can_be_charged") : I18n.Tr.Get("magia_instant");
            Text(new Rect(16f, 122f, area.width - 32f, 22f),
                $"{ManaCost(p, s):0.#} {Mana}" + (hp > 0f ? $" · {hp:0.#} " + I18n.Tr.Get("magia_health") : "")
                + (s.Enfriamiento > 0.5f ? $" · {I18n.Tr.Get("magia_cooldown_2")} {s.Enfriamiento:0.#} s" : ""), 14, BookInk);
            Text(new Rect(16f, 146f, area.width - 32f, 20f), kind, 13, BookMuted);
            string damage = SpellBook.DamagePreview(p, s, 1f, s.Sustained && Focus.CastsGrimoire(p));
            if (damage != null)
                Text(new Rect(16f, 170f, area.width - 32f, 26f), damage, 14, BookAccent, true, true);
            Text(new Rect(16f, damage == null ? 176f : 200f, area.width - 32f, damage == null ? 130f : 106f),
                s.Description, 14, BookInk, false, true);
            float remaining = Esperas.Restante(p, s);
            bool go = Pergaminos.CanCast(p, s), isHidden = Grimorio.IsHidden(p, s.Id);
            string state; Color stateColor;
            // Status priority: rank missing, hidden, cooldown, requirements, ready.
            if (!go) { state = NeedRank(s); stateColor = BookError; }
            else if (isHidden) { state = I18n.Tr.Get("magia_hidden_won_t_appear_when"); stateColor = BookMuted; }
            else if (remaining > 0f) { state = I18n.Tr.Get("magia_cooldown") + $" · {remaining:0.0} s"; stateColor = BookBlue; }
            else if (!s.Alcanza(p, out var need)) { state = need; stateColor = BookError; }
            else { state = I18n.Tr.Get("magia_ready_double_click_use"); stateColor = BookAccent; }
            Text(new Rect(16f, 310f, area.width - 32f, 32f), state, 13, stateColor, true, true);
            Text(new Rect(16f, 346f, area.width - 32f, 40f),
                I18n.Tr.Get("magia_put_in_groups", MTKeys.Packs.Value), 12, BookMuted, false, true);
        }
        finally { GUI.EndGroup(); }
    }

    // ---- Widgets del menú ----

    private static readonly Color BookInk = PRIRONOR.Core.Diario.DiarioEscritor.Tinta;
    private static readonly Color BookMuted = PRIRONOR.Core.Diario.DiarioEscritor.TintaSuave;
    private static readonly Color BookError = PRIRONOR.Core.Diario.DiarioEscritor.TintaRoja;
    private static readonly Color BookBlue = PRIRONOR.Core.Diario.DiarioEscritor.TintaAzul;
    private static readonly Color BookAccent = new Color(0.3f, 0.16f, 0.32f);
    private static readonly Color BookRule = new Color(0.4f, 0.28f, 0.17f, 0.55f);
    private static readonly Color Card = new Color(0.38f, 0.25f, 0.12f, 0.055f);
    private static readonly Color CardHover = new Color(0.33f, 0.16f, 0.3f, 0.12f);
    private static readonly Color HiddenCard = new Color(0.29f, 0.25f, 0.2f, 0.045f);
    private static readonly Color HiddenHover = new Color(0.29f, 0.25f, 0.2f, 0.1f);
    private static readonly Color Deep = new Color(0.98f, 0.91f, 0.75f, 0.16f);

    /// <summary>
    /// Draws an outlined button; when disabled it has no hover and never reports a click.
    /// </summary>
    private bool Button(Rect r, string label, bool enabled)
    {
        bool hover = enabled && r.Contains(Event.current.mousePosition);
        BookOutline(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), enabled ? BookRule : Card);
        Fill(r, hover ? CardHover : Card);
        Text(r, label, 15, enabled ? (hover ? BookAccent : BookInk) : BookMuted, true, false, TextAnchor.MiddleCenter);
        return enabled && Clicked(r);
    }

    /// <summary>Color oscurecido y mezclado con la tinta, legible sobre el papel.</summary>
    private static Color BookTint(Color color) => Color.Lerp(BookInk, color * new Color(0.4f, 0.4f, 0.4f, 1f), 0.7f);

    /// <summary>
    /// Draws a one-pixel frame inside the rect's edges.
    /// </summary>
    private static void BookOutline(Rect r, Color color)
    {
        Fill(new Rect(r.x, r.y, r.width, 1f), color);
        Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f), color);
        Fill(new Rect(r.x, r.y, 1f, r.height), color);
        Fill(new Rect(r.xMax - 1f, r.y, 1f, r.height), color);
    }

    /// <summary>
    /// Uses the event on a hit, so a control drawn later under the same pointer does not also see
    /// the click.
    /// </summary>
    private static bool Clicked(Rect r, int button = 0)
    {
        var e = Event.current;
        if (e.type != EventType.MouseDown || e.button != button || !r.Contains(e.mousePosition)) return false;
        e.Use();
        return true;
    }

    private static Color RolColor(Rol r) => r switch
    {
        Rol.Apoyo => new Color(0.4f, 0.85f, 0.45f),
        Rol.Defensivo => new Color(0.35f, 0.6f, 0.95f),
        Rol.Ofensivo => new Color(0.9f, 0.35f, 0.25f),
        _ => new Color(0.7f, 0.7f, 0.7f)
    };

    // ---- Iconos e identidad visual por escuela ----

    private static readonly Dictionary<Spell, Sprite> _iconos = new Dictionary<Spell, Sprite>();

    /// <summary>Icono del hechizo ("hechizo_&lt;Id&gt;") o, si no lo hay, el de su escuela. Solo se guarda en caché si existe.</summary>
    internal static Sprite SpellIcon(Spell s)
    {
        // mientras levita, Levitar muestra el icono de descender
        if (s.Id == "levitar" && Levitacion.Active && MTMagiaPlugin.Icon("hechizo_descender") is Sprite baja) return baja;
        // Only found icons are cached, so a missing one is looked up again on later calls.
        if (_iconos.TryGetValue(s, out var si) && si != null) return si;
        // Uses the spell's own icon, else the school icon.
        si = MTMagiaPlugin.Icon("hechizo_" + s.Id) ?? MTMagiaPlugin.Icon(SchoolIconName(s.School));
        if (si != null) _iconos[s] = si;
        return si;
    }

    public static Color SchoolColor(Escuela e) => e switch
    {
        Escuela.Fuego => new Color(1f, 0.45f, 0.2f),
        Escuela.Agua => new Color(0.35f, 0.6f, 1f),
        Escuela.Viento => new Color(0.5f, 0.95f, 0.7f),
        Escuela.Tierra => new Color(0.75f, 0.55f, 0.3f),
        Escuela.Sanacion => new Color(0.5f, 1f, 0.5f),
        Escuela.Desintoxicacion => new Color(0.75f, 0.9f, 0.3f),
        Escuela.Barrera => new Color(0.95f, 0.85f, 0.5f),
        Escuela.Invocacion => new Color(0.75f, 0.5f, 1f),
        Escuela.Gravedad => new Color(0.78f, 0.64f, 1f),
        _ => new Color(0.85f, 0.15f, 0.2f)
    };

    // ---- Fases de lanzamiento ----

    private sealed class FaseCargar : IFaseLanzamiento
    {
        /// <summary>
        /// Each phase class holds the owning Caster and passes Actualizar to its update method, so
        /// FaseActual can dispatch without a switch.
        /// </summary>
        private readonly Caster _c;
        public FaseCargar(Caster c) { _c = c; }
        public FaseLanzamiento Fase => FaseLanzamiento.Cargando;
        public void Actualizar(Player p) => _c.UpdateCharge(p);
    }

    private sealed class FaseRecitar : IFaseLanzamiento
    {
        private readonly Caster _c;
        public FaseRecitar(Caster c) { _c = c; }
        public FaseLanzamiento Fase => FaseLanzamiento.Recitando;
        public void Actualizar(Player p) => _c.UpdateRecite(p);
    }

    private sealed class FaseMantener : IFaseLanzamiento
    {
        private readonly Caster _c;
        public FaseMantener(Caster c) { _c = c; }
        public FaseLanzamiento Fase => FaseLanzamiento.Manteniendo;
        public void Actualizar(Player p) => _c.UpdateSustain(p);
    }

    /// <summary>Kit de habilidades de la rueda/barra: los hechizos conocidos, activo con foco mágico.</summary>
    private sealed class KitMagia : KitHabilidades
    {
        /// <summary>
        /// Registers the kit under "magia" with 20 as the base value.
        /// </summary>
        public KitMagia() : base("magia", 20) { }

        /// <summary>
        /// The kit is active only while the player has a focus.
        /// </summary>
        public override bool Activo(Player p) => Focus.HasFocus(p);

        public override string Nombre(Player p) => I18n.Tr.Get("core_kit_magic");

        public override string Clave(Player p) => KeyBarra;

        protected override string VaciaKey => "magia_wheel_none";

        /// <summary>
        /// Lists the shown spells, so hidden spells do not appear on the wheel or bar.
        /// </summary>
        public override IEnumerable<Habilidad> Habilidades(Player p)
        {
            foreach (var s in Known(p)) yield return s;
        }

        protected override string IdDe(Habilidad h) => (h as Spell)?.Id;

        /// <summary>
        /// Matches saved Ids against the shown list only, so a hidden or forgotten spell is not
        /// found.
        /// </summary>
        protected override Habilidad DeId(Player p, string id) => Known(p).Find(x => x.Id == id);

        protected override void ElegirEnRueda(Player p, Habilidad h)
        {
            // Choosing from the wheel equips the spell and shows the grimoire message.
            if (Instance != null && h is Spell s) Instance.Choose(p, s, true);
        }
    }
}
