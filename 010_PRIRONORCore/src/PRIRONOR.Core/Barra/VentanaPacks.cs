using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Rueda;
using UnityEngine;

namespace PRIRONOR.Core.Barra;

// Ventana de los packs de artes: hasta 10 packs de 8 casillas por cada barra
// editable. Se arrastran las artes conocidas a las casillas, se activa o se
// esconde cada pack del cambio rápido, y se elige el modo de lanzar de cada
// habilidad. Tamaño fijo, escalado a la pantalla en bloque.
public class VentanaPacks : MonoBehaviour {
    private const float Ancho = 1320f;
    private const float Alto = 880f;
    private const float AltoPestanas = 114f;
    private const float LadoCasilla = 58f;
    private const float LadoArte = 82f;
    private const float XArtes = 720f;
    private const float MargenInferior = 148f;
    // franja de ayuda bajo los packs
    private const float AltoAyuda = 52f;
    // la zona de edición bajo las artes
    private const float AltoDetalle = 236f;
    private const float SeparacionPaneles = 12f;
    private static BarraProveedor _kit; // el proveedor para el que se editan los packs
    private static bool _fijo; // ...y si se eligió a mano, sin seguir al arma
    private static int _pack; // pack que se está editando
    private static int _casilla; // casilla a la que va el próximo arte
    private static float _refresco;
    private static float _scroll;
    private static float _scrollGrupos;
    private static RuedaOpcion _inspeccionada; // la que se muestra en la zona de edición
    private static Vector2 _arrastre; // offset del puntero al mover la ventana
    private static bool _moviendo;
    // Arrastre de artes: de la lista o de una casilla a otra casilla.
    private static RuedaOpcion _arrastrando;
    /// <summary>
    /// Slot keys are pack*100+slot, so pack 3, slot 5 is 305, and key/100 and key%100 recover 3 and
    /// 5. This holds only while a pack has fewer than 100 slots.
    /// </summary>
    private static int _desde = -1; // -1 (viene de la lista) o pack*100+casilla (viene de ahí)
    private static Vector2 _inicioArrastre; // desde dónde, en pantalla, para distinguir un clic
    private static bool _arrastreActivo; // pasó el umbral de movimiento
    private static RuedaOpcion _bajoRaton; // qué arte pasa bajo el puntero este fotograma
    private static readonly List<BarraProveedor> Pestanas = new();
    /// <summary>
    /// These are 10 packs of 8 slots, filled from the store on each refresh. They are view buffers,
    /// not the stored packs.
    /// </summary>
    private static readonly RuedaOpcion[][] Packs = Crear();
    private static readonly List<RuedaOpcion> Artes = new(48);
    private static Vector2 _posicion = new(-1f, -1f); // esquina de la ventana en pantalla
    // Geometría de las casillas en pantalla para acertar el punto de suelta;
    // se rehace cada dibujo.
    private static readonly Dictionary<int, Rect> RectCasillas = new();
    /// <summary>
    /// These hold the pack awaiting delete confirmation (-1 for none) and the unscaled time until
    /// which it stays armed.
    /// </summary>
    private static int _borrarGrupo = -1;
    private static float _borrarHasta;
    private static float _escalaActual = 1f; // factor del último dibujo
    private static GUIStyle _estilo;

    private static readonly Color Tinta = new(0.18f, 0.12f, 0.08f);
    private static readonly Color Secundario = new(0.36f, 0.27f, 0.18f);
    private static readonly Color Acento = new(0.15f, 0.34f, 0.32f);
    private static readonly Color Papel = new(1f, 0.94f, 0.78f);
    private static readonly Color Bronce = new(0.55f, 0.37f, 0.17f);
    private static readonly Color VeloCasilla = new(0.38f, 0.25f, 0.12f, 0.08f);

    public static bool Abierta { get; private set; }

    private static RuedaOpcion[][] Crear() {
        var packs = new RuedaOpcion[10][];
        for (int i = 0; i < packs.Length; i++) packs[i] = new RuedaOpcion[8];
        return packs;
    }

    public static void Abrir(bool abrir) {
        // The early return makes repeated calls no-ops. This includes the close callback handed to
        // the focus mediator.
        if (Abierta == abrir) return;
        Abierta = abrir;
        if (abrir) PRIRONOR.Core.UI.MediadorFocoUI.SolicitarFoco("VentanaPacks", true, () => Abrir(false));
        else PRIRONOR.Core.UI.MediadorFocoUI.LiberarFoco("VentanaPacks");

        if (!abrir) { CancelarArrastre(); _moviendo = false; BloqueoClic.Bloquear(0.35f); return; }

        _scroll = 0f;
        _refresco = 0f;
        // Cada vez que se abre se vuelven a leer las artes disponibles.
        PacksArtes.InvalidarDisponibles();
        var p = Player.m_localPlayer;
        _fijo = false;
        // Se abre en la barra del arma con la que se combate, o en la primera editable.
        Pestanas.Clear(); Pestanas.AddRange(BarraArtes.Editables(p));
        _kit = BarraArtes.Para(p) ?? (Pestanas.Count>0 ? Pestanas[0] : null);
        _pack = _kit!=null ? PacksArtes.Activo(p,_kit) : 0;
        _casilla = 0;
        _inspeccionada = null;
        _arrastrando = null; _arrastreActivo = false;
    }

    // No se abre estando muerto, con la rueda, el diario u otro menú abierto,
    // ni con el chat escribiendo.
    private static bool PuedeAbrir(Player p) =>
        p != null && !p.IsDead() && !PRIRONOR.Core.Diario.DiarioVentana.Abierto
        && !(PRIRONOR.Core.Diario.DiarioVentana.OtroMenuAbierto?.Invoke() ?? false)
        && !RuedaHabilidades.Abierta
        && !(Chat.instance != null && Chat.instance.HasFocus())
        && !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible();

    /// <summary>
    /// Closing on disable releases the UI focus that Abrir(true) requested.
    /// </summary>
    private void OnDisable() { if (Abierta) Abrir(false); }

    internal static void CerrarConEsc() {
        // The first Esc only cancels a drag in progress, and a second one closes the window.
        if (_arrastrando != null) { CancelarArrastre(); return; }
        Abrir(false);
    }

    private void Update() {
        var p = Player.m_localPlayer;
        // Sin tecla no se abre: no habría cierre posible.
        bool pulsado = MTKeys.Packs != null && MTKeys.Packs.Value != KeyCode.None && MTKeys.Down(MTKeys.Packs);
        if (Abierta) {
            // The same key that opens the window also closes it. Death or another menu opening
            // closes it as well.
            if (pulsado || p == null || p.IsDead() || InventoryGui.IsVisible() || Minimap.IsOpen() || Console.IsVisible() || Menu.IsVisible()) {
                Abrir(false);
                return;
            }
            // Unscaled time keeps the once-per-second refresh running while the game's time scale
            // is 0.
            _refresco -= Time.unscaledDeltaTime;
            if (_refresco <= 0f) Refrescar(p);
        } else if (pulsado && PuedeAbrir(p)) {
            Abrir(true);
        }
    }

    private static void Refrescar(Player p) {
        _refresco = 1f;
        Pestanas.Clear(); Pestanas.AddRange(BarraArtes.Editables(p));
        // If the pinned provider is no longer editable, the pin is dropped so the window follows
        // the weapon again.
        if (_kit!=null && !Pestanas.Contains(_kit)) _fijo = false; // el kit ya no es editable
        // Pegado al arma que se está combatiendo, salvo cuando se eligió otro a mano.
        var para = _fijo ? _kit : (BarraArtes.Para(p) ?? _kit ?? (Pestanas.Count>0 ? Pestanas[0] : null));
        // Pack, inspection and drag are reset only when the provider changes. A periodic refresh
        // on the same provider keeps the user's selection.
        if (!ReferenceEquals(para,_kit)) {
            CancelarArrastre();
            _kit = para;
            _pack = para!=null ? PacksArtes.Activo(p,para) : 0;
            _inspeccionada = null;
        }

        Artes.Clear();
        if (_kit == null) return; // sin proveedor no hay nada que editar

        // All 10 pack buffers are refilled, whatever Cantidad reports. Rows at or past the count
        // are simply not drawn.
        for (int i=0;i<Packs.Length;i++) PacksArtes.Llenar(p,_kit,i,Packs[i]);
        // Las artes conocidas las pone el proveedor de la rueda del mismo kit.
        var prov = PRIRONOR.Core.Rueda.Ruedas.PorId(_kit.Id);
        // A provider that throws only logs a warning and leaves its list empty. Universal arts are
        // still added below.
        try { if (prov != null) prov.Llenar(p,Artes); } catch (Exception e) { MTCorePlugin.Log.LogWarning($"Packs «{_kit.Id}»: {e.Message}"); Artes.Clear(); }
        ArtesUniversales.AnadirConocidas(p, Artes);
    }

    private static void Activar(Player p, int pack) {
        _pack = pack;
        // _pack follows the click even when that pack is already the active one.
        if (PacksArtes.Activo(p,_kit)==pack) return;
        PacksArtes.Cambiar(p,_kit,pack);
    }

    // Manda el arte a su sitio y el siguiente arte a la casilla vecina, para poder
    // ir colocando uno tras otro.
    private static void Poner(Player p, RuedaOpcion arte) {
        // Origin -1 means the art comes from the list. The target slot advances and wraps, so slot
        // 8 of 8 goes back to slot 1.
        if (PacksArtes.Colocar(p,_kit,-1,_pack*100+_casilla,arte))
            _casilla = (_casilla + 1) % Packs[_pack].Length;
        // The view is updated at once instead of waiting up to a second for the periodic refresh.
        Refrescar(p);   // el cambio no se espera al refresco periódico
    }

    private static void Vaciar(Player p, int pack, int casilla) {
        _casilla = casilla; _pack = pack;
        _inspeccionada = null;
        // An empty slot is only selected; the store is called only when the slot holds an art.
        var arte = Packs[pack][casilla];
        if (arte != null) PacksArtes.Asignar(p,_kit,pack,casilla,arte);
        Refrescar(p);
    }

    private void OnGUI() {
        useGUILayout = false;
        if (!Abierta) return;
        var p = Player.m_localPlayer;
        var ev = Event.current;
        // Layout events carry neither drawing nor input for this window.
        if (p == null || ev.type == EventType.Layout) return;
        // GUI.depth and GUI.color are restored in the finally, so early returns and exceptions
        // leave them as they were.
        int oldDepth = GUI.depth;
        Color oldColor = GUI.color;
        try {
            GUI.depth = -50;
            // The scale is the smallest of the UI scale plus 10%, the screen width over 1352 and
            // the screen height over 912. 1352 and 912 are the window size plus 32, so a fitted
            // window keeps 16 px free on each side. At 1920×1080 the screen terms are 1.42 and
            // 1.18, so s never goes above 1.18 there.
            float s = Mathf.Min(MTGui.Scale * 1.1f, Screen.width / 1352f, Screen.height / 912f);
            _escalaActual = s;
            // A negative x is the marker for "not placed yet", and on first draw the window is
            // centred. The clamps keep it on screen after a drag or a resolution change.
            if (_posicion.x < 0f) _posicion = new Vector2((Screen.width - Ancho*s)/2f, (Screen.height - Alto*s)/2f);
            _posicion.x = Mathf.Clamp(_posicion.x, 0f, Screen.width - Ancho*s);
            _posicion.y = Mathf.Clamp(_posicion.y, 0f, Screen.height - Alto*s);
            var win = new Rect(_posicion.x, _posicion.y, Ancho*s, Alto*s);

            // Penumbra sobre el mundo y el pergamino de fondo (color liso si falta la textura).
            if (ev.type == EventType.Repaint) {
                GUI.color = new Color(0f, 0f, 0f, 0.55f);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = oldColor;
                GUI.color = Color.white;
                if (GrimorioArte.Fondo != null) {
                    GUI.DrawTexture(win, GrimorioArte.Fondo);
                } else {
                    GUI.color = new Color(0.88f, 0.79f, 0.61f);
                    GUI.DrawTexture(win, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }
            }

            // Cabecera: el título nombra la barra cuyos packs se están montando.
            var titulo = _kit != null ? Tr.Get("core_groups_title", _kit.Nombre?.Invoke(p) ?? _kit.Id) : Tr.Get("core_groups_title", "");
            Texto(ev, new Rect(win.x + 94f*s, win.y + 82f*s, 520f*s, 36f*s), titulo, 24, Acento, TextAnchor.MiddleLeft, true);
            var btnCerrar = new Rect(win.xMax - 264f*s, win.y + 82f*s, 170f*s, 34f*s);
            Boton(ev, btnCerrar, Tr.Get("diario_close"), s, false);
            // Returning right after closing keeps the rest of this event from drawing or handling
            // input.
            if (ev.type == EventType.MouseDown && ev.button == 0 && btnCerrar.Contains(ev.mousePosition)) { ev.Use(); Abrir(false); return; }
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape) { ev.Use(); VentanasEsc.EscUsado(); if (_arrastrando != null) CancelarArrastre(); else Abrir(false); return; }
            Arrastrar(ev, new Rect(win.x + 92f*s, win.y + 76f*s, 520f*s, 44f*s));
            if (_kit == null) {
                Texto(ev, new Rect(win.x + 40f*s, win.y + 120f*s, win.width - 80f*s, 80f*s), Tr.Get("core_packs_need_weapon"), 17, Tinta, TextAnchor.MiddleCenter);
                return;
            }

            // El arte bajo el ratón se vuelve a averiguar en cada repintado.
            if (ev.type == EventType.Repaint) _bajoRaton = null;
            DibujarPestanas(p, ev, win, s);
            var contenido = new Rect(win.x, win.y + AltoPestanas * s, win.width, win.height - AltoPestanas * s);
            DibujarPacks(p, ev, contenido, s);
            DibujarArtes(p, ev, contenido, s);
            DibujarDetalle(p, ev, contenido, s);
            TextoEnvuelto(ev, new Rect(win.x + 96f*s, FondoContenido(win, s) - AltoAyuda*s, 518f*s, AltoAyuda*s),
                Tr.Get("core_packs_help", MTKeys.Rueda.Value, MTKeys.Packs.Value),
                13, Secundario, TextAnchor.UpperLeft);

            // This runs after the panels, so RectCasillas holds this event's geometry and the
            // dragged icon is painted above everything else.
            SoltarArrastre(p, ev, s);
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape) { ev.Use(); VentanasEsc.EscUsado(); Abrir(false); }
        } finally {
            GUI.depth = oldDepth;
            GUI.color = oldColor;
        }
    }

    // El pack libre y los packs del kit, cada uno con sus casillas; el pulsado
    // pasa a ser el que se edita.
    private static void DibujarPacks(Player p, Event ev, Rect r, float s) {
        float x0 = r.x + 96f*s, panelAncho = 524f*s;
        float lado = LadoCasilla*s, gap = 6f*s, separacion = 0f;
        int grupos = PacksArtes.Cantidad(p,_kit), activo = PacksArtes.Activo(p,_kit);
        Texto(ev, new Rect(x0, r.y + 66f*s, 200f*s, 30f*s), Tr.Get("core_groups_count", grupos, Packs.Length), 14, Tinta, TextAnchor.MiddleLeft, true);
        var btnAgregar = new Rect(x0 + panelAncho - 190f*s, r.y + 64f*s, 190f*s, 34f*s);
        // The button only looks enabled below 10 packs. Whether the click adds one depends on what
        // Agregar returns.
        Boton(ev, btnAgregar, Tr.Get("core_group_add"), s, grupos<Packs.Length);
        // The new pack takes the old count as its index: with 3 packs the added one is index 3.
        if (ev.type == EventType.MouseDown && ev.button == 0 && btnAgregar.Contains(ev.mousePosition) && PacksArtes.Agregar(p,_kit)) {
            _pack = grupos; _casilla = 0;
            Refrescar(p); ev.Use();
        }
        Texto(ev, new Rect(x0, r.y + 102f*s, panelAncho, 24f*s), Tr.Get("core_group_slots_help"),
            12, Secundario, TextAnchor.MiddleLeft);
        // Entre ese recordatorio y el primer pack: el pack libre.
        float yLibre = r.y + 132f*s;
        var franjaLibre = new Rect(x0 - 2f*s, yLibre, panelAncho + 4f*s, 50f*s);
        bool libreActivo = PacksArtes.EsLibre(p);
        bool libreVisible = PacksArtes.LibreVisible(p);
        if (ev.type == EventType.Repaint) {
            GUI.color = libreActivo ? new Color(0.35f, 0.35f, 0.35f, 0.55f) : new Color(0.3f, 0.2f, 0.1f, 0.10f);
            GUI.DrawTexture(franjaLibre, Texture2D.whiteTexture);
            Borde(franjaLibre, Mathf.Max(1f, s), libreActivo ? Tinta : new Color(0.5f, 0.5f, 0.5f, 0.6f));
            GUI.color = Color.white;
        }
        Texto(ev, new Rect(franjaLibre.x + 10f*s, yLibre, 264f*s, franjaLibre.height), Tr.Get("core_group_free"),
            14, libreActivo ? Tinta : Secundario, TextAnchor.MiddleLeft, true);
        var btnLibre = new Rect(franjaLibre.xMax - 254f*s, yLibre + 10f*s, 110f*s, 26f*s);
        var btnVerlo = new Rect(franjaLibre.xMax - 136f*s, yLibre + 10f*s, 128f*s, 26f*s);
        Boton(ev, btnLibre, libreActivo ? Tr.Get("core_group_on") : Tr.Get("core_group_use"), s, libreActivo);
        Boton(ev, btnVerlo, (libreVisible ? "◉ " : "○ ") + Tr.Get(libreVisible ? "core_group_in_wheel" : "core_group_hidden"), s, libreVisible);
        if (ev.type == EventType.MouseDown && ev.button == 0 && btnLibre.Contains(ev.mousePosition)) {
            PacksArtes.PonerLibre(p, !libreActivo); Refrescar(p); ev.Use();
        } else if (ev.type == EventType.MouseDown && ev.button == 0 && btnVerlo.Contains(ev.mousePosition)) {
            PacksArtes.AlternarLibreVisible(p); Refrescar(p); ev.Use();
        }

        // La lista de packs, con scroll, hasta el fondo del contenido.
        float filaAlto = lado + 68f*s, paso = filaAlto + 14f*s;
        float yLista = FondoContenido(r, s) - 64f*s;
        var lista = new Rect(x0 - 6f*s, r.y + 200f*s, panelAncho + SeparacionPaneles*s, yLista - (r.y + 200f*s));
        float total = grupos * paso;
        if (ev.type == EventType.ScrollWheel && lista.Contains(ev.mousePosition)) {
            _scrollGrupos = Mathf.Clamp(_scrollGrupos + ev.delta.y*20f*s, 0f, Mathf.Max(0f, total - lista.height));
            ev.Use();
        }
        _scrollGrupos = Mathf.Clamp(_scrollGrupos, 0f, Mathf.Max(0f, total - lista.height));
        RectCasillas.Clear();
        DibujarScroll(ev, lista, total, _scrollGrupos);
        GUI.BeginGroup(lista);
        try {
            float xk = 6f*s;
            for (int pk = 0; pk < grupos; pk++) {
                float y = pk*paso - _scrollGrupos;
                // Rows outside the viewport are neither drawn nor registered in RectCasillas, so
                // nothing can be dropped on them.
                if (y+filaAlto < 0f || y > lista.height) continue;
                var filaR = new Rect(xk-4f*s, y, panelAncho+8f*s, filaAlto);
                bool visible = PacksArtes.Visible(p,_kit,pk);
                bool sel = pk==_pack;
                bool usado = pk==activo && !PacksArtes.EsLibre(p);
                if (ev.type == EventType.Repaint) {
                    GUI.color = usado ? new Color(0.13f, 0.38f, 0.34f, 0.15f)
                        : sel ? new Color(1f, 0.75f, 0.35f, 0.12f) : new Color(0.3f, 0.2f, 0.1f, 0.10f);
                    GUI.DrawTexture(filaR, Texture2D.whiteTexture);
                    Borde(filaR, Mathf.Max(1f,s), usado ? Acento : sel ? Bronce : new Color(0.4f,0.32f,0.2f,0.6f));
                    GUI.color = Color.white;
                }
                Texto(ev, new Rect(xk+6f*s, y+4f*s, 160f*s, 24f*s), Tr.Get("core_group_n", pk+1), 15, usado ? Acento : Tinta, TextAnchor.MiddleLeft, true);
                // Con un solo pack no se ofrece borrarlo.
                var btnBorrar = new Rect(xk + panelAncho - 350f*s, y+4f*s, 92f*s, 26f*s);
                // Deleting takes two clicks on the same pack within 3 unscaled seconds. The first
                // click only arms the confirmation.
                bool confirmar = _borrarGrupo == pk && Time.unscaledTime < _borrarHasta;
                if (grupos > 1) Boton(ev, btnBorrar, confirmar ? Tr.Get("core_group_delete_confirm") : Tr.Get("core_group_delete"), s, confirmar);
                if (grupos > 1 && ev.type == EventType.MouseDown && ev.button == 0 && btnBorrar.Contains(ev.mousePosition)) {
                    if (confirmar && PacksArtes.Eliminar(p,_kit,pk)) {
                        _borrarGrupo = -1;
                        // After a delete the count drops by one, so _pack is clamped to the new
                        // last index. With 4 packs while editing index 3, _pack becomes 2.
                        _pack = Mathf.Min(_pack, grupos-2); _casilla = 0;
                        Refrescar(p);
                    } else { _borrarGrupo = pk; _borrarHasta = Time.unscaledTime+3f; }
                    ev.Use();
                }
                var btnActivo = new Rect(xk + panelAncho - 250f*s, y+4f*s, 110f*s, 26f*s);
                Boton(ev, btnActivo, usado ? Tr.Get("core_group_on") : Tr.Get("core_group_use"), s, usado);
                // Si el pack se ve o no en el cambio rápido.
                var btnVisible = new Rect(xk + panelAncho - 132f*s, y+4f*s, 128f*s, 26f*s);
                Boton(ev, btnVisible, (visible ? "◉ " : "○ ") + Tr.Get(visible ? "core_group_in_wheel" : "core_group_hidden"), s, visible);
                if (ev.type == EventType.MouseDown && ev.button == 0 && btnActivo.Contains(ev.mousePosition)) { _pack = pk; _casilla = 0; Activar(p,pk); Refrescar(p); ev.Use(); }
                else if (ev.type == EventType.MouseDown && ev.button == 0 && btnVisible.Contains(ev.mousePosition)) { _pack = pk; PacksArtes.AlternarVisible(p,_kit,pk); Refrescar(p); ev.Use(); }

                float yf = y + 42f*s;
                for (int i = 0; i < Packs[pk].Length; i++) {
                    // Slots below BarraArtes.Activas go on the bar; the rest appear only in the
                    // wheel.
                    bool aliado = i < BarraArtes.Activas;
                    var rect = new Rect(xk + 6f*s + i*(lado + gap) + (aliado ? 0f : separacion), yf, lado, lado);
                    var opcion = Packs[pk][i];
                    bool elegida = sel && i == _casilla;
                    var enPantalla = new Rect(rect.position + lista.position, rect.size);
                    // The slot's screen rect is registered clipped to the visible part of the
                    // list. Rows that are partly scrolled out accept drops only on their visible
                    // strip, and fully hidden rows register nothing.
                    float hi = Mathf.Max(enPantalla.y, lista.y), ha = Mathf.Min(enPantalla.yMax, lista.yMax);
                    if (ha>hi) RectCasillas[pk*100+i] = new Rect(enPantalla.x,hi,enPantalla.width,ha-hi);
                    // The pointer must also be inside the list bounds, so a slot drawn past the
                    // clipped edge does not react.
                    bool bajo = rect.Contains(ev.mousePosition) && new Rect(0f,0f,lista.width,lista.height).Contains(ev.mousePosition);
                    if (bajo && opcion!=null) _bajoRaton = opcion;
                    if (ev.type==EventType.Repaint) {
                        // Las casillas que van en la barra, en ámbar; las que solo van en la rueda, en gris.
                        GUI.color = aliado ? new Color(1f, 0.72f, 0.30f, 0.16f) : new Color(0.6f, 0.6f, 0.6f, 0.10f);
                        GUI.DrawTexture(rect, Texture2D.whiteTexture);
                        GUI.color = Color.white;
                        Casilla(rect, elegida, _arrastreActivo && bajo);
                        GUI.color = visible ? Color.white : new Color(1f, 1f, 1f, 0.38f);
                        if (opcion?.Icono != null) MTGui.Icon(new Rect(rect.x+4f*s,rect.y+4f*s,rect.width-8f*s,rect.height-8f*s), opcion.Icono);
                        else if (opcion!=null) Etiqueta(rect, NombreCorto(opcion.Nombre), 11, Tinta, TextAnchor.MiddleCenter);
                        else Etiqueta(rect, "+", 20, elegida ? Acento : new Color(0.6f, 0.55f, 0.45f, 0.5f), TextAnchor.MiddleCenter);
                        Marcas(rect, opcion);
                        GUI.color = Color.white;
                        if (bajo && (_arrastreActivo || opcion!=null)) { GUI.color = new Color(1f, 0.85f, 0.5f, _arrastreActivo ? 0.30f : 0.12f); GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = Color.white; }
                        Etiqueta(new Rect(rect.x+3f*s, rect.y+2f*s, 25f*s, 16f*s), (i+1).ToString(), 11, Tinta, TextAnchor.UpperLeft, bold: true);
                        Borde(rect, (elegida?3f:1f)*s, elegida ? Acento : aliado ? new Color(1f, 0.75f, 0.35f, 0.7f) : new Color(0.6f, 0.6f, 0.6f, 0.45f));
                    }
                    // Left click selects and may start a drag, right click goes to Vaciar, and
                    // middle click cycles the cast mode, only for skills that have modes.
                    if (bajo && ev.type==EventType.MouseDown) {
                        if (ev.button==0) { _pack=pk; _casilla=i; _inspeccionada=opcion;
                            if (opcion!=null) { _arrastrando=opcion; _desde=pk*100+i; _inicioArrastre=GUIUtility.GUIToScreenPoint(ev.mousePosition); _arrastreActivo=false; }
                            ev.Use(); }
                        else if (ev.button==1) { Vaciar(p,pk,i); ev.Use(); }
                        else if (ev.button==2 && opcion?.Dato is PRIRONOR.Core.Habilidades.Habilidad th && th.ModosPosibles()!=null)
                        { var n = PRIRONOR.Core.Habilidades.ModosLanzar.Siguiente(th); p.Message(MessageHud.MessageType.TopLeft, Tr.Get("core_mode_changed", th.Nombre, NombreModo(n)), 0, null, false);
                          ev.Use(); }
                    }
                }
                if (ev.type==EventType.Repaint && BarraArtes.Activas<Packs[pk].Length) {
                    // Aviso bajo las casillas que solo salen en la rueda.
                    Etiqueta(new Rect(xk + 6f*s + BarraArtes.Activas*(lado+gap) + separacion - 2f*s, yf + lado + 4f*s, 220f*s, 18f*s), Tr.Get("core_packs_wheel_only"), 10, Secundario, TextAnchor.MiddleLeft, bold: false);
                }
                // Buttons and slots handled above call ev.Use(), which turns the event type into
                // Used. Only a click on bare row space reaches this line, and it selects the pack
                // at slot 1.
                if (filaR.Contains(ev.mousePosition) && ev.type==EventType.MouseDown && ev.button==0) { _pack=pk; _casilla=0; ev.Use(); }
            }
        } finally { GUI.EndGroup(); }
    }

    // Pestañas de los proveedores con casillas: se edita el pack de cada uno, y
    // el del arma que se lleva se marca.
    private static void DibujarPestanas(Player p, Event ev, Rect r, float s) {
        if (Pestanas.Count==0) return;
        var activo = BarraArtes.Para(p);
        // Tabs are at most 170 px wide, otherwise they share 524 px. Four tabs at s=1 get
        // (524-24)/4 = 125 px each.
        float gap = 8f*s, ancho = Mathf.Min(170f*s, (524f*s - gap*(Pestanas.Count-1)) / Pestanas.Count);
        float x0 = r.x + 96f*s, y = r.y + 130f*s;
        for (int i=0;i<Pestanas.Count;i++) {
            var k = Pestanas[i];
            var btn = new Rect(x0 + i*(ancho+gap), y, ancho, 32f*s);
            string nombre; try { nombre = k.Nombre?.Invoke(p) ?? k.Id; } catch { nombre=k.Id; }
            if (ReferenceEquals(k,activo)) nombre += "  ✦"; // la que se lleva ahora mismo
            Boton(ev, btn, nombre, s, ReferenceEquals(k,_kit));
            if (ev.type==EventType.MouseDown && ev.button==0 && btn.Contains(ev.mousePosition) && !ReferenceEquals(k,_kit)) {
                CancelarArrastre();
                // Picking a tab other than the worn weapon pins it. Picking the worn one unpins,
                // so the window follows the weapon again.
                _kit = k; _fijo = !ReferenceEquals(k,activo); _pack = PacksArtes.Activo(p,k); _casilla = 0;
                _inspeccionada = null; _scroll = _scrollGrupos = 0f;
                Refrescar(p); ev.Use();
            }
        }
    }

    private static void DibujarArtes(Player p, Event ev, Rect r, float s) {
        float x0 = r.x + XArtes*s;
        float area = r.y - 32f*s, ancho = 504f*s;
        float lado = LadoArte*s;
        float salto = 18f*s;          // hueco entre celdas
        float band = 38f*s;           // texto debajo del icono
        float celda = lado + band + salto, pasoX = lado + salto;
        Texto(ev, new Rect(x0, area, ancho - 180f*s, 30f*s), Tr.Get("core_packs_known"), 22, Tinta, TextAnchor.MiddleLeft, true);
        TextoEnvuelto(ev, new Rect(x0, area + 38f*s, ancho, 48f*s), Tr.Get("core_packs_placing", Tr.Get("core_group_n", _pack+1), _casilla+1),
            13, Acento, TextAnchor.UpperLeft);
        float altoPacks = FondoContenido(r, s) - 248f*s;
        var strip = new Rect(x0, area + 90f*s, ancho, altoPacks - (area + 90f*s));
        // The scale cancels out: (504+18)/(82+18) gives 5 columns at any scale, and there is never
        // fewer than 1.
        int columnas = Mathf.Max(1,(int)((ancho + salto)/pasoX));
        // This is integer ceiling division. 12 arts in 5 columns make 3 rows of 138 px at s=1
        // (82+38+18), which is 414 px.
        float alto = (Artes.Count + columnas - 1)/columnas*celda;
        if (ev.type==EventType.ScrollWheel && strip.Contains(ev.mousePosition)) {
            _scroll = Mathf.Clamp(_scroll + ev.delta.y*20f*s, 0f, Mathf.Max(0f, alto - strip.height));
            ev.Use();
        }
        // The scroll wheel was already handled above, so an empty list still consumes it.
        if (Artes.Count==0) { EstadoListaVacia.Dibujar(strip, Tr.Get("core_packs_none"), s / 1.5f, Letra.Suave, IconosListaVacia.Artes); return; }
        _scroll = Mathf.Clamp(_scroll, 0f, Mathf.Max(0f, alto - strip.height));
        DibujarScroll(ev, strip, alto, _scroll);
        GUI.BeginGroup(strip);
        try {
            var m = ev.mousePosition;
            for (int i=0;i<Artes.Count;i++) {
                var o = Artes[i];
                var cel = new Rect(i%columnas*pasoX, i/columnas*celda - _scroll, lado, lado + band);
                if (cel.yMax < 0f || cel.y > strip.height) continue;
                int en = EnGrupo(o);
                if (ev.type==EventType.Repaint) {
                    var caja = new Rect(cel.x, cel.y, lado, lado);
                    Casilla(caja, false, false);
                    GUI.color = en >= 0 ? Color.white : Color.white;
                    if (o.Icono != null) MTGui.Icon(new Rect(caja.x+6f*s,caja.y+6f*s,caja.width-12f*s,caja.height-12f*s), o.Icono );
                    else Etiqueta(caja, o.Nombre, 10, Tinta, TextAnchor.MiddleCenter);
                    Marcas(caja, o);
                    GUI.color = Color.white;
                    if (en >= 0) Etiqueta(new Rect(caja.x+3f*s,caja.y+2f*s,lado-6f*s,16f*s), "✓ "+(en+1), 13, Acento, TextAnchor.UpperRight, true);
                    // El nombre cabe entero, con medio hueco a cada lado para darle aire.
                    float gx = Mathf.Max(0f, cel.x - salto/2f), gx2 = Mathf.Min(strip.width, cel.xMax + salto/2f);
                    TextoEnvuelto(ev, new Rect(gx, cel.y + lado + 4f*s, gx2 - gx, band - 4f*s), o.Nombre, 12, Tinta, TextAnchor.UpperCenter);
                }
                if (cel.Contains(m)) {
                    _bajoRaton = o;
                    if (ev.type==EventType.Repaint) Borde(cel,2f*s,Acento);
                    if (ev.type==EventType.MouseDown && ev.button==0) {
                        _arrastrando=o; _desde=-1; _inicioArrastre=GUIUtility.GUIToScreenPoint(m); _arrastreActivo=false; _inspeccionada=o; ev.Use();
                    }
                }
            }
        } finally { GUI.EndGroup(); }
    }

    // La casilla del pack en edición que ya lleva el arte; -1 si no está en él.
    private static int EnGrupo(RuedaOpcion o) {
        // Any _pack outside 0..9 reports "not in the pack".
        if (o == null || _pack < 0 || _pack >= Packs.Length) return -1;
        var g = Packs[_pack];
        for (int i=0;i<g.Length;i++) if (PacksArtes.Misma(g[i],o)) return i;
        return -1;
    }

    // Suelta el arte arrastrado (de un pack o de la lista de artes) en la casilla
    // bajo el ratón; fuera de las casillas no se hace nada.
    private static void SoltarArrastre(Player p, Event ev, float s) {
        if (_arrastrando == null) return;
        var m = ev.mousePosition;
        if (ev.type==EventType.MouseDrag && !_arrastreActivo) {
            var movido = GUIUtility.GUIToScreenPoint(m) - _inicioArrastre;
            // 36 is 6 squared. The drag becomes real only after the pointer has moved more than 6
            // screen pixels from where it was pressed.
            if (movido.sqrMagnitude > 36f) _arrastreActivo = true; // 6 px de umbral para distinguir clic
        }
        if (ev.type==EventType.Repaint && _arrastreActivo) {
            float a = LadoCasilla*s;
            var fp = new Rect(m.x-a/2f, m.y-a/2f, a, a); // el arte, pegado al ratón
            GUI.color = new Color(1f,1f,1f,0.85f);
            if (_arrastrando.Icono != null) MTGui.Icon(fp, _arrastrando.Icono );
            else Etiqueta(fp, NombreCorto(_arrastrando.Nombre), 10, Acento, TextAnchor.MiddleCenter, true);
            GUI.color = Color.white;
        }
        // All drag state is cleared on any left button release, before the checks below. A drop
        // can never stay pending across events.
        if (ev.type!=EventType.MouseUp || ev.button!=0) return;
        var recogido = _arrastrando; bool real = _arrastreActivo; int origen = _desde;
        _arrastrando = null; _arrastreActivo = false; _desde = -1;
        ev.Use();
        // Selection and inspection already happened on MouseDown, so a plain click only selects.
        if (!real) return; // solo fue un clic: no se toca nada
        bool sobreUnaCasilla = false;
        foreach (var kv in RectCasillas) if (kv.Value.Contains(m)) { sobreUnaCasilla = true; break; }
        if (!sobreUnaCasilla) return;
        foreach (var kv in RectCasillas) {
            if (!kv.Value.Contains(m)) continue;
            int pk = kv.Key/100, i = kv.Key%100;
            _pack = pk; _casilla = i;   // el pack y la casilla pasan a ser los del arte colocado
            // Dropping an art on its own slot only selects it.
            if (origen == kv.Key) return;
            if (PacksArtes.Colocar(p,_kit,origen,kv.Key,recogido)) {
                _inspeccionada = recogido;
                // Un arte que viene de la lista avanza a la siguiente casilla de ese
                // pack para poder ir colocando el resto sin más clics.
                if (origen < 0) _casilla = (i + 1) % Packs[pk].Length;
            }
            // The view is refreshed even when Colocar refuses, so the slots show what the store
            // holds.
            Refrescar(p);
            return;
        }
    }

    /// <summary>
    /// RectCasillas is emptied so a drop cannot hit stale geometry before the next draw rebuilds
    /// it.
    /// </summary>
    private static void CancelarArrastre() { _arrastrando = null; _arrastreActivo = false; _desde = -1; RectCasillas.Clear(); }

    // El fondo del contenido, sobre el margen inferior.
    private static float FondoContenido(Rect r, float s) => r.yMax - MargenInferior * s;

    // Nombre abreviado para mostrarlo sobre casillas pequeñas.
    private static string NombreCorto(string nombre) {
        if (string.IsNullOrWhiteSpace(nombre)) return "";
        // Names longer than 13 characters are cut to 12 plus an ellipsis, with trailing spaces
        // trimmed. "Tormenta de fuego" becomes "Tormenta de…", while a 13-character name is kept
        // whole.
        return nombre.Length > 13 ? nombre.Substring(0, 12).TrimEnd() + "…" : nombre;
    }

    // Inspección del arte bajo el ratón, o —en su defecto— del que se pulsó:
    // nombre, detalle, botones del ratón de la casilla y los modos posibles.
    private static void DibujarDetalle(Player p, Event ev, Rect r, float s) {
        // The hovered art takes priority over the clicked one.
        var o = _bajoRaton ?? _inspeccionada;
        float x = r.x + XArtes*s, y = FondoContenido(r, s) - AltoDetalle*s;
        var d = new Rect(x, y, 504f*s, AltoDetalle*s);
        if (ev.type==EventType.Repaint) {
            GUI.color = new Color(0.4f, 0.27f, 0.12f, 0.09f);
            GUI.DrawTexture(d, Texture2D.whiteTexture);
            GUI.color = new Color(0.68f, 0.53f, 0.32f, 0.9f);
            Borde(d, Mathf.Max(1f, s), GUI.color);
            GUI.color = Color.white;
        }
        if (o == null) {
            Texto(ev, new Rect(d.x+SeparacionPaneles*s, d.y+10f*s, d.width-24f*s, 24f*s), Tr.Get("core_packs_select_hint"),
                14, Acento, TextAnchor.MiddleLeft, true);
            TextoEnvuelto(ev, new Rect(d.x+SeparacionPaneles*s, d.y+40f*s, d.width-24f*s, 44f*s), Tr.Get("core_packs_mode_hint"),
                12, Tinta, TextAnchor.UpperLeft);
            return;
        }
        Texto(ev, new Rect(d.x+SeparacionPaneles*s, d.y+8f*s, d.width-150f*s, 24f*s), o.Nombre, 16, Acento, TextAnchor.MiddleLeft, true);
        // Los botones del ratón se asignan a la casilla seleccionada, si va en la barra.
        if (o==_inspeccionada && _kit!=null && _casilla<BarraArtes.Activas) {
            var clave = _kit.Clave?.Invoke(p);
            if (!string.IsNullOrEmpty(clave)) {
                var asignados = PacksArtes.Raton(p,clave,_pack);
                for (int i=0;i<2;i++) {
                    var tecla = i==0 ? MTKeys.BotonBarra1 : MTKeys.BotonBarra2;
                    // A mouse binding that is unset or None gets no button.
                    if (tecla == null || tecla.Value == KeyCode.None) continue;
                    var br = new Rect(d.xMax - (i==0 ? 132f : 68f)*s, d.y+6f*s, 60f*s, 26f*s);
                    // The button is shown as active when that mouse button is already bound to the
                    // selected slot.
                    Boton(ev,br,NombreRaton(tecla.Value),s,asignados[i]==_casilla);
                    if (ev.type==EventType.MouseDown && ev.button==0 && br.Contains(ev.mousePosition))
                        { PacksArtes.PonerRaton(p,clave,_pack,i,_casilla); ev.Use(); }
                }
            }
        }

        var det = o.Detalle ?? "";
        // La descripción de la habilidad delante del detalle de la rueda.
        if (o.Dato is PRIRONOR.Core.Habilidades.Habilidad h && !string.IsNullOrWhiteSpace(h.Descripcion))
            det = h.Descripcion + (string.IsNullOrEmpty(det) ? "" : "  ·  " + det);
        TextoEnvuelto(ev, new Rect(d.x+SeparacionPaneles*s, d.y+40f*s, d.width-24f*s, 64f*s), det, 13, Tinta,
            TextAnchor.UpperLeft);

        // Los modos posibles, uno por botón.
        var hab = o.Dato as PRIRONOR.Core.Habilidades.Habilidad;
        var modos = hab != null ? hab.ModosPosibles() : null;
        if (modos == null || modos.Length == 0) {
            Texto(ev, new Rect(d.x+SeparacionPaneles*s, d.y+116f*s, d.width-24f*s, 24f*s), Tr.Get("core_packs_fixed_mode"), 11, Secundario, TextAnchor.MiddleLeft);
            return;
        }
        Texto(ev, new Rect(d.x+SeparacionPaneles*s, d.y+110f*s, d.width-24f*s, 20f*s), Tr.Get("core_packs_cast_mode"),
            11, Secundario, TextAnchor.MiddleLeft);
        // Mode buttons split the width equally with 5 px gaps. Three modes at s=1 get (480-10)/3 ≈
        // 156.7 px each.
        float bx = d.x+SeparacionPaneles*s, anchoMode = 5f*s, wm = (d.width-24f*s - anchoMode*(modos.Length-1)) / modos.Length;
        for (int i=0;i<modos.Length;i++) {
            var modo = modos[i];
            var rb = new Rect(bx + i*(wm + anchoMode), d.y+136f*s, wm, 34f*s);
            bool sel = hab.Modo == modo;
            Boton(ev, rb, NombreModo(modo), s, sel, sangria:26f*s);
            if (ev.type==EventType.Repaint) {
                // El icono del modo a la izquierda del botón.
                float k = 24f*s;
                MTGui.Icon(new Rect(rb.x + 5f*s, rb.y + (rb.height-k)/2f, k, k), PRIRONOR.Core.Habilidades.MarcasModo.DeModo(hab, modo, p));
            }
            if (rb.Contains(ev.mousePosition) && ev.type==EventType.MouseDown && ev.button==0) {
                PRIRONOR.Core.Habilidades.ModosLanzar.Poner(hab,modo);
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get("core_mode_changed", hab.Nombre, NombreModo(modo)), 0, null, false);
                ev.Use();
            }
        }
        TextoEnvuelto(ev, new Rect(d.x+SeparacionPaneles*s, d.y+180f*s, d.width-24f*s, 44f*s), DescripcionModo(hab),
            12, Tinta, TextAnchor.UpperLeft);
    }

    // Arrastre simple: solo si el clic empieza en la zona marcada, para no
    // pisar la lista ni las casillas con el botón del ratón.
    private static void Arrastrar(Event ev, Rect zona) {
        // The offset between pointer and corner is kept so the window does not jump to the pointer
        // while moving.
        if (ev.type==EventType.MouseDown && ev.button==0 && zona.Contains(ev.mousePosition))
            { _moviendo = true; _arrastre = ev.mousePosition - _posicion; ev.Use(); }
        else if (ev.type==EventType.MouseDrag && _moviendo) { _posicion = ev.mousePosition - _arrastre; ev.Use(); }
        else if (ev.type==EventType.MouseUp && _moviendo) { _moviendo = false; ev.Use(); }
    }

    // Las teclas extra del ratón con nombre corto.
    private static string NombreRaton(KeyCode k) => k switch {
        KeyCode.Mouse3 => "M4", KeyCode.Mouse4 => "M5", _ => k.ToString() };

    // Botón con el mismo gesto en todo el panel; la sangría reserva el hueco del
    // icono cuando el botón lo lleva en su costado.
    private static void Boton(Event ev, Rect rect, string texto, float escala, bool activo, float sangria = 0f) {
        // This only paints; callers test the click against the same rect themselves.
        if (ev.type != EventType.Repaint) return;
        // Fondo verde si está activo, más claro si pasa el ratón; doble borde.
        bool sobre = rect.Contains(ev.mousePosition);
        GUI.color = activo ? new Color(0.12f, 0.29f, 0.26f)
            : sobre ? new Color(0.34f, 0.24f, 0.13f) : new Color(0.22f, 0.15f, 0.09f);
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        Borde(rect, escala, sobre | activo ? new Color(0.79f, 0.62f, 0.33f) : Bronce);
        Borde(new Rect(rect.x+3f*escala,rect.y+3f*escala,rect.width-6f*escala,rect.height-6f*escala),
            escala, new Color(0.64f, 0.47f, 0.24f, 0.42f));
        GUI.color = Color.white;
        Etiqueta(new Rect(rect.x+6f*escala+sangria,rect.y,rect.width-12f*escala-sangria,rect.height), texto, 13, Papel, TextAnchor.MiddleCenter, activo);
    }

    private static void Casilla(Rect r, bool elegida, bool destino) {
        GUI.color = VeloCasilla;
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        // La elegida y la de destino, con borde más grueso y en color.
        Borde(r, (elegida || destino ? 3f : 1f)*_escalaActual,
            destino ? new Color(0.25f, 0.75f, 0.66f) : elegida ? Acento : new Color(Bronce.r,Bronce.g,Bronce.b,0.55f));
        GUI.color = Color.white;
    }

    private static void DibujarScroll(Event ev, Rect zona, float total, float scroll) {
        // There is no bar when the content fits. This also keeps total - zona.height above zero
        // for the division below.
        if (ev.type != EventType.Repaint || total <= zona.height) return;
        var barra = new Rect(zona.xMax + 5f*_escalaActual, zona.y, 4f*_escalaActual, zona.height);
        GUI.color = new Color(0.3f, 0.2f, 0.1f, 0.18f);
        GUI.DrawTexture(barra, Texture2D.whiteTexture);
        // The thumb is proportional to the visible fraction but never shorter than 26 px. A list
        // of 700 in 350 px gets a 175 px thumb.
        float alto = Mathf.Max(26f*_escalaActual, barra.height * zona.height / total);
        GUI.color = Bronce;
        GUI.DrawTexture(new Rect(barra.x, barra.y + (barra.height - alto) * scroll/(total - zona.height), barra.width, alto), Texture2D.whiteTexture);
        GUI.color = Color.white;
    }

    // Un único estilo reutilizado: se copia la letra de MTGui.Style y se ajusta
    // a la escala actual en cada uso.
    private static GUIStyle Estilo(int tam, Color color, TextAnchor alineado, bool bold, bool envolver) {
        var b = MTGui.Style(tam, color, alineado, bold);
        // A single style instance is shared and rewritten on every call, so each caller must use
        // it before the next call.
        _estilo ??= new GUIStyle(b);
        _estilo.font = b.font; _estilo.fontStyle = b.fontStyle;
        _estilo.alignment = alineado;
        _estilo.normal.textColor = color;
        // Scaled sizes never go below 10 px.
        _estilo.fontSize = Mathf.Max(10, Mathf.RoundToInt(tam * _escalaActual));
        _estilo.clipping = TextClipping.Clip;
        _estilo.wordWrap = envolver;
        return _estilo;
    }

    private static void Etiqueta(Rect r, string texto, int tam, Color color, TextAnchor alineado = TextAnchor.MiddleLeft, bool bold = false) {
        GUI.Label(r, texto ?? "", Estilo(tam, color, alineado, bold, false));
    }

    // Los nombres de la enum traducidos, para el detalle y los mensajes.
    public static string NombreModo(PRIRONOR.Core.Habilidades.ModoLanzar m) => Tr.Get("core_mode_" + m.ToString().ToLowerInvariant());

    // Lo que hace cada modo; el normal depende de la activación de la habilidad.
    private static string DescripcionModo(PRIRONOR.Core.Habilidades.Habilidad h) {
        // Non-normal modes have their own text. The normal one embeds the text for the skill's
        // activation, and any other activation falls back to the instant text.
        if (h.Modo != PRIRONOR.Core.Habilidades.ModoLanzar.Normal)
            return Tr.Get("core_mode_desc_" + h.Modo.ToString().ToLowerInvariant());
        var activacion = h.Activacion switch {
            PRIRONOR.Core.Habilidades.Activacion.Preparada => Tr.Get("core_mode_desc_preparada"),
            PRIRONOR.Core.Habilidades.Activacion.Elegida => Tr.Get("core_mode_desc_conclic"),
            _ => Tr.Get("core_mode_desc_alinstante")
        };
        return Tr.Get("core_mode_desc_normal", activacion);
    }

    private static void Texto(Event ev, Rect r, string t, int tam, Color c, TextAnchor a, bool negrita = false) {
        if (ev.type == EventType.Repaint) Etiqueta(r, t, tam, c, a, negrita);
    }

    // Texto con corte de línea.
    private static void TextoEnvuelto(Event ev, Rect r, string t, int tam, Color c, TextAnchor a) {
        if (ev.type != EventType.Repaint) return;
        GUI.Label(r, t ?? "", Estilo(tam, c, a, false, true));
    }

    // Marco de borde sencillo con el color y el grosor dados.
    private static void Borde(Rect r, float g, Color c) {
        // GUI.color is saved and restored, so a border never changes the caller's tint.
        var old = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(new Rect(r.x, r.y, r.width, g), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(r.x, r.yMax - g, r.width, g), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(r.x, r.y, g, r.height), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(r.xMax - g, r.y, g, r.height), Texture2D.whiteTexture);
        GUI.color = old;
    }

    // Marcas de la casilla ocupada por una habilidad: el modo abajo a la
    // izquierda y, si lo hay, el segundo icono abajo a la derecha.
    private static void Marcas(Rect c, RuedaOpcion o) {
        if (o?.Dato is not PRIRONOR.Core.Habilidades.Habilidad h) return;
        // The mode mark takes 34% of the slot width: a 58 px slot gets round(19.72) = 20 px.
        float y = Mathf.Round(c.width*0.34f);
        MTGui.Icon(new Rect(c.x+1f, c.yMax-y-1f, y, y), PRIRONOR.Core.Habilidades.MarcasModo.Modo(h, Player.m_localPlayer));
        var toki = PRIRONOR.Core.Habilidades.MarcasModo.Toki(h);
        if (toki == null) return;
        // The second icon takes 28% of the slot width: 16 px in a 58 px slot.
        float tam = Mathf.Round(c.width*0.28f);
        MTGui.Icon(new Rect(c.xMax-tam-1f, c.yMax-tam-1f, tam, tam), toki);
    }
}
