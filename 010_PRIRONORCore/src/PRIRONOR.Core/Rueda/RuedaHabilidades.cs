/*
 * Radial skill wheel driven by a held key: Update opens it when the key goes down and nothing else
 * has focus, steers a virtual pointer from mouse movement while the key is held, and activates the
 * marked sector when the key is released. All state is static, so Update, OnGUI and the public
 * AsignarABarra share one wheel. It runs in two modes: a plain provider list split into pages of
 * eight, or an arts-pack mode where each page is one visible group and scrolling equips that
 * group. Refrescar rebuilds the options every 0.2 seconds while open, and OnGUI picks the sector
 * from the pointer angle and draws the ring.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PRIRONOR.Core.Barra;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Core.Rueda
{
    /// <summary>
    /// Rueda radial de habilidades. Con grupos de artes, la rueda del mouse cambia de grupo y cada sector
    /// puede asignarse a una casilla de la barra.
    /// </summary>
    public class RuedaHabilidades : MonoBehaviour
    {
        /// <summary>
        /// Set to true only by Update when the wheel opens and back to false only through Cerrar.
        /// </summary>
        public static bool Abierta { get; private set; }

        /// <summary>
        /// Sectors per page in list mode and the fixed slot count of a group in pack mode; it also
        /// sizes the visible-group buffer.
        /// </summary>
        public const int PorPagina = 8;
        private const float RefrescoCada = 0.2f;
        /// <summary>
        /// Radius in unscaled GUI units that bounds the virtual pointer; Dibujar rescales it onto
        /// the inner disc for the pointer dot.
        /// </summary>
        private const float Radio = 90f;

        /// <summary>
        /// Provider for list mode; in pack mode it is looked up by the kit id and may be null, in
        /// which case Usar ends without acting on the chosen option.
        /// </summary>
        private static RuedaProveedor _proveedor;
        /// <summary>
        /// In list mode the page number; in pack mode the index into _gruposVisibles, so page and
        /// group position are the same value.
        /// </summary>
        private static int _pagina;
        /// <summary>
        /// Options currently shown: in pack mode exactly PorPagina entries for the current group,
        /// in list mode all pages one after another.
        /// </summary>
        private static readonly List<RuedaOpcion> Opciones = new List<RuedaOpcion>(32);
        private static PRIRONOR.Core.Barra.BarraProveedor _kit;
        private static bool _modoPacks;
        /// <summary>
        /// _packActivo is the equipped group (-2 for the free group); _cantidadVisibles counts how
        /// many leading entries of _gruposVisibles are valid.
        /// </summary>
        private static int _packActivo, _cantidadVisibles;
        /// <summary>
        /// Offset of the virtual pointer from the wheel centre in GUI pixels, accumulated from
        /// mouse deltas rather than read from the physical cursor.
        /// </summary>
        private static Vector2 _puntero;
        private static float _refresco;
        /// <summary>
        /// Index of the marked sector on the current page, -1 for none.
        /// </summary>
        private static int _marcada = -1;
        /// <summary>
        /// Time of the last group change by scroll; starting far in the past keeps the group label
        /// from flashing when the wheel first opens.
        /// </summary>
        private static float _cambioEn = -99f;
        /// <summary>
        /// Fallback provider that lists nothing and does nothing when chosen, so the wheel can open
        /// with only the universal arts that Refrescar appends; Usar launches those directly before
        /// Elegir is reached.
        /// </summary>
        private static readonly RuedaProveedor SoloUniversales = new RuedaProveedor
        {
            Id = "universal", Activo = _ => false, Llenar = (_, __) => { }, Elegir = (_, __) => { }
        };

        /// <summary>
        /// Group id behind the current page in pack mode: -2 is the free group, and -1 means the
        /// page lies outside the visible range.
        /// </summary>
        private static int GrupoActual
        {
            get { return _pagina >= 0 && _pagina < _cantidadVisibles ? _gruposVisibles[_pagina] : -1; }
        }
        private static bool EnLibre { get { return GrupoActual == -2; } }

        /// <summary>
        /// Placeholder for empty pack slots: unavailable and without Dato, so Usar and
        /// AsignarABarra ignore it and Dibujar gives it no badge or label.
        /// </summary>
        private static RuedaOpcion Vacia()
        {
            return new RuedaOpcion { Nombre = "Vacío", Color = new Color(0.4f, 0.4f, 0.4f, 0.7f), Disponible = false };
        }

        /// <summary>
        /// Maps a sector index on the current page to an option: pack mode indexes Opciones
        /// directly, list mode offsets by the page, e.g. page 1 sector 3 reads Opciones[11]. Out of
        /// range gives null.
        /// </summary>
        private static RuedaOpcion Opcion(int i)
        {
            return _modoPacks
                ? (i >= 0 && i < Opciones.Count ? Opciones[i] : null)
                : (i >= 0 && i < EnPagina ? Opciones[_pagina * PorPagina + i] : null);
        }

        // --- Apertura ---

        private static bool PuedeAbrir(Player p)
        {
            // Opening is refused while dead, while the journal or another registered menu is open,
            // while chat has focus, or while console, menu, inventory, text input, map, store or
            // the packs window is showing.
            return p != null && !p.IsDead() && !Diario.DiarioVentana.Abierto
                   && !(Diario.DiarioVentana.OtroMenuAbierto?.Invoke() ?? false)
                   && (Chat.instance == null || !Chat.instance.HasFocus())
                   && !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible()
                   && !TextInput.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible()
                   && !PRIRONOR.Core.Barra.VentanaPacks.Abierta;
        }

        private static bool AltHeld()
        {
            return ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt);
        }

        /// <summary>
        /// Closing on disable keeps the static Abierta flag from staying true while no Update runs
        /// to clear it.
        /// </summary>
        private void OnDisable() { if (Abierta) Cerrar(); }

        private void Update()
        {
            var p = Player.m_localPlayer;
            if (Abierta)
            {
                // While open, the wheel closes itself if the player is gone or dead, or if
                // inventory, map or menu come up.
                if (p == null || p.IsDead() || InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible())
                {
                    Cerrar();
                    return;
                }
                // Releasing the wheel key activates whatever sector is marked, ending the
                // hold-and-release selection.
                if (MTKeys.Up(MTKeys.Rueda))
                {
                    Usar(p);
                    return;
                }

                var d = ZInput.GetMouseDelta();
                // Mouse movement is amplified fourfold and its vertical axis flipped to match GUI
                // coordinates, where y grows downward.
                _puntero += new Vector2(d.x, -d.y) * 4f;
                var radio = Radio * MTGui.Scale;
                // Clamping to the scaled radius keeps the pointer on the edge, so a small movement
                // in another direction changes sector at once.
                if (_puntero.magnitude > radio) _puntero = _puntero.normalized * radio;
                _refresco -= Time.unscaledDeltaTime;
                // Options are re-read periodically while open so cooldowns and availability stay
                // current.
                if (_refresco <= 0) Refrescar(p);
                return;
            }

            // An unbound key disables the wheel entirely.
            if (MTKeys.Rueda.Value == KeyCode.None) return;
            // The Alt state must match the setting: with RuedaConAlt on, Alt must be held; with it
            // off, holding Alt blocks opening.
            if (MTKeys.RuedaConAlt.Value ? !AltHeld() : AltHeld()) return;
            if (!MTKeys.Down(MTKeys.Rueda) || !PuedeAbrir(p)) return;
            // Without a bar kit, either because the bar is disabled in config or none exists for
            // this player, the wheel does not open.
            _kit = CoreConfig.BarraArtes.Value ? PRIRONOR.Core.Barra.BarraArtes.Para(p) : null;
            if (_kit == null) return;
            // Pack mode is chosen when the player has packs for this kit; the provider then comes
            // from the kit id instead of from the player.
            _modoPacks = PRIRONOR.Core.Barra.PacksArtes.Tiene(p, _kit);
            _proveedor = _modoPacks ? Ruedas.PorId(_kit.Id) : Ruedas.Para(p);
            // Without a provider, known universal arts still let the wheel open through
            // SoloUniversales.
            _proveedor = _proveedor ?? (PRIRONOR.Core.Barra.ArtesUniversales.HayConocidas(p) ? SoloUniversales : null);
            // In pack mode a missing provider does not block opening, since the options come from
            // the packs.
            if (_proveedor == null && !_modoPacks)
            {
                p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("core_wheel_nothing"));
                return;
            }

            Refrescar(p);
            // An empty list, counted after universal arts were appended, reports the provider's
            // own empty-message key or the generic one.
            if (Opciones.Count == 0 && !_modoPacks)
            {
                p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get(_proveedor.VaciaKey ?? "core_wheel_nothing"));
                return;
            }

            // Pack mode opens on the page of the equipped group; if that group is not visible,
            // IndexOf gives -1 and the first page is used.
            _pagina = _modoPacks ? Array.IndexOf(_gruposVisibles, _packActivo) : 0;
            if (_pagina < 0) _pagina = 0;
            // The first Refrescar ran with the previous page, so pack mode refills once more for
            // the group just selected.
            if (_modoPacks) Refrescar(p);
            _marcada = -1;
            // Opening time drives the short grow-in animation in Dibujar.
            _abiertaEn = Time.unscaledTime;
            _puntero = Vector2.zero;
            Abierta = true;
        }

        /// <summary>
        /// Rebuilds the options for the current mode and restarts the refresh countdown.
        /// </summary>
        private static void Refrescar(Player p)
        {
            _refresco = RefrescoCada;
            if (_modoPacks)
            {
                var visibles = PRIRONOR.Core.Barra.PacksArtes.Visibles(p, _kit);
                var n = 0;
                // The free group, when visible, takes slot 0 as -2 and the packs follow it.
                if (PRIRONOR.Core.Barra.PacksArtes.LibreVisible(p)) _gruposVisibles[n++] = -2;
                // The buffer holds PorPagina + 3 = 11 ids; e.g. with the free group and 12 visible
                // packs, n is 1 and only 10 packs are copied, giving 11 visible groups.
                _cantidadVisibles = n + Mathf.Min(visibles.Length, _gruposVisibles.Length - n);
                Array.Copy(visibles, 0, _gruposVisibles, n, _cantidadVisibles - n);
                _packActivo = PRIRONOR.Core.Barra.PacksArtes.EsLibre(p)
                    ? -2 : PRIRONOR.Core.Barra.PacksArtes.Activo(p, _kit);
                // The clamp keeps the page valid if the number of visible groups shrank between
                // refreshes.
                _pagina = Mathf.Clamp(_pagina, 0, Paginas - 1);
                var tres = new RuedaOpcion[PorPagina];
                var g = GrupoActual;
                // The free group (-2) and an invalid page fill nothing, so all eight slots become
                // placeholders.
                if (g >= 0) PRIRONOR.Core.Barra.PacksArtes.Llenar(p, _kit, g, tres);
                Opciones.Clear();
                // Null slots are replaced so Opciones always holds exactly PorPagina entries in
                // pack mode.
                for (var i = 0; i < PorPagina; i++) Opciones.Add(tres[i] ?? Vacia());
                return;
            }
            Opciones.Clear();
            // A throwing provider is logged and yields an empty list instead of breaking Update or
            // OnGUI.
            try { _proveedor.Llenar(p, Opciones); }
            catch (Exception ex) { MTCorePlugin.Log.LogWarning($"Rueda «{_proveedor.Id}»: {ex.Message}"); Opciones.Clear(); }
            // Universal arts are appended after the provider's options, so they land on the last
            // pages.
            PRIRONOR.Core.Barra.ArtesUniversales.AnadirConocidas(p, Opciones);
            _pagina = Mathf.Clamp(_pagina, 0, Paginas - 1);
        }

        private static int Paginas
        {
            // Pack mode has one page per visible group; list mode rounds up to pages of eight,
            // e.g. 19 options give (19 + 7) / 8 = 3 pages, and there is at least one page even
            // when empty.
            get { return _modoPacks ? Mathf.Max(1, _cantidadVisibles) : Mathf.Max(1, (Opciones.Count + PorPagina - 1) / PorPagina); }
        }
        /// <summary>
        /// Sectors on the current page: always eight in pack mode; in list mode the remainder on
        /// the last page, e.g. 19 options on page index 2 give 19 - 16 = 3.
        /// </summary>
        private static int EnPagina { get { return _modoPacks ? PorPagina : Mathf.Min(PorPagina, Opciones.Count - _pagina * PorPagina); } }

        /// <summary>
        /// Only the flag and the mark are reset; page, mode and provider stay until the next
        /// opening sets them again.
        /// </summary>
        internal static void Cerrar() { Abierta = false; _marcada = -1; }

        /// <summary>Asigna la habilidad marcada en la rueda a una casilla de la barra.</summary>
        public static void AsignarABarra(Player p, int casilla)
        {
            // Acts only while the wheel is open, on the sector marked at that moment.
            if (!Abierta) return;
            if (_modoPacks)
            {
                var g = GrupoActual;
                var op = Opcion(_marcada);
                if (g >= 0 && op?.Dato != null)
                {
                    // The marked group is equipped first, then the option goes into the given bar
                    // slot of that group, and the options are re-read to show the change.
                    PRIRONOR.Core.Barra.PacksArtes.Cambiar(p, _kit, g);
                    PRIRONOR.Core.Barra.PacksArtes.Asignar(p, _kit, g, casilla, op);
                    Refrescar(p);
                }
                return;
            }
            // List mode needs a provider and a mark on the current page; the assignment is keyed
            // by the provider id.
            if (_proveedor == null || _marcada < 0 || _marcada >= EnPagina) return;
            PRIRONOR.Core.Barra.BarraArtes.Asignar(p, _proveedor.Id, casilla, Opcion(_marcada));
        }

        private static void Usar(Player p)
        {
            // Provider and option are captured before Cerrar, which resets _marcada to -1.
            var proveedor = _proveedor;
            var op = _marcada >= 0 && _marcada < EnPagina ? Opcion(_marcada) : null;
            Cerrar();
            // Nothing happens for placeholders, unavailable options, or when there is no provider.
            if (op?.Dato == null || !op.Disponible || proveedor == null) return;
            // Las artes universales se lanzan directamente, sea cual sea el proveedor de la rueda.
            if (op.Dato is Habilidad hab && PRIRONOR.Core.Barra.ArtesUniversales.IdDe(hab) != null)
            {
                PRIRONOR.Core.Barra.ArtesUniversales.Lanzar(p, hab);
                return;
            }
            // Provider errors are logged and swallowed so a failing choice does not stop the
            // component.
            try { proveedor.Elegir(p, op); }
            catch (Exception ex) { MTCorePlugin.Log.LogWarning($"Rueda «{proveedor.Id}»: {ex.Message}"); }
        }

        // --- Vista ---

        private void OnGUI()
        {
            // Turning off GUI layout skips Unity's layout pass, since everything is drawn with
            // explicit rectangles.
            useGUILayout = false;
            if (!Abierta) return;
            var e = Event.current;
            var p = Player.m_localPlayer;
            if (p == null) return;
            var escala = MTGui.Scale;
            // Loads the centre texture on the first draw only.
            CargarImagenesRueda();

            var centro = new Vector2(Screen.width / 2f, Screen.height / 2f);
            var n = EnPagina;
            // Nothing is drawn or handled when the current page has no sectors.
            if (n <= 0) return;

            var d = _puntero;
            // Inside the dead zone (14 GUI units, scaled) the previous mark is kept, so releasing
            // near the centre still uses the last direction; a mark beyond the page size is
            // cleared there.
            if (d.magnitude >= Muerta * escala) _marcada = Sector(d, n);
            else if (_marcada >= n) _marcada = -1;

            switch (e.type)
            {
                case EventType.ScrollWheel:
                    if (Paginas > 1)
                    {
                        // Scrolling down advances a page; scrolling up adds Paginas - 1, which
                        // steps back without a negative modulo, e.g. with 3 pages, page 0 goes to
                        // (0 + 2) % 3 = 2.
                        _pagina = (_pagina + (e.delta.y > 0 ? 1 : Paginas - 1)) % Paginas;
                        // In pack mode the new page's group is equipped immediately, the change
                        // time restarts the label flash, and the options are refilled for that
                        // group.
                        if (_modoPacks)
                        {
                            var g = GrupoActual;
                            if (g == -2)
                            {
                                PRIRONOR.Core.Barra.PacksArtes.PonerLibre(p, true);
                                _cambioEn = Time.unscaledTime;
                                p.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get("core_group_free_equipped"));
                            }
                            else if (g >= 0 && PRIRONOR.Core.Barra.PacksArtes.Cambiar(p, _kit, g))
                            {
                                _cambioEn = Time.unscaledTime;
                                p.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get("core_pack_equipped", g + 1));
                            }
                            Refrescar(p);
                        }
                        e.Use();
                    }
                    break;
                case EventType.MouseDown:
                    // Left click uses the marked sector like a key release; right click closes
                    // without using anything.
                    if (e.button == 0) { e.Use(); Usar(p); }
                    else if (e.button == 1) { e.Use(); Cerrar(); }
                    break;
                case EventType.KeyDown:
                    // Escape is consumed and reported through VentanasEsc.EscUsado, then the wheel
                    // closes.
                    if (e.keyCode == KeyCode.Escape) { e.Use(); VentanasEsc.EscUsado(); Cerrar(); }
                    break;
                case EventType.Repaint:
                    Dibujar(centro, escala, n);
                    break;
            }
        }

        private static int Sector(Vector2 d, int n)
        {
            // The angle is measured clockwise from the top of the screen, since GUI y grows
            // downward: straight up is 0 degrees and straight right is 90.
            var a = Mathf.Atan2(d.x, -d.y) * Mathf.Rad2Deg;
            if (a < 0) a += 360f;
            var paso = 360f / n;
            // Adding half a step centres sector 0 on the top; e.g. with 8 sectors of 45 degrees,
            // 30 degrees gives (30 + 22.5) / 45 = 1, and 350 degrees wraps to 12.5 / 45 = 0.
            return (int)(((a + paso / 2f) % 360f) / paso);
        }

        // Paleta: tinta oscura y hueso cálido al estilo del mapa.
        private static readonly Color Tinta = new Color(0.22f, 0.14f, 0.08f, 0.95f);
        private static readonly Color Fondo = new Color(0.84f, 0.74f, 0.56f, 0.94f);
        private static readonly Color Centro = new Color(0.025f, 0.022f, 0.02f, 0.88f);
        private static readonly Color ColorEspera = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Color Oro = new Color(0.85f, 0.63f, 0.3f, 0.95f);
        /// <summary>
        /// Dead-zone radius for selection in unscaled GUI units; it also sets the spacing of the
        /// page dots and the position of the detail line.
        /// </summary>
        private const float Muerta = 14f;
        private static float _abiertaEn;

        private static void Dibujar(Vector2 c, float s, int n)
        {
            // The opening animation lasts 0.06 s of unscaled time, so it runs even when game time
            // is slowed or paused.
            var prog = Mathf.Clamp01((Time.unscaledTime - _abiertaEn) / 0.06f);
            // Quadratic ease-out: halfway through, linear 0.5 becomes 1 - 0.25 = 0.75, so the ring
            // grows quickly and then settles.
            prog = 1f - (1f - prog) * (1f - prog);
            var exterior = (228f + 12f * prog) * s;
            var interior = 118f * s;
            var paso = 360f / n;
            // Each sector is trimmed by 1.6 degrees at both ends to leave a gap; a single sector
            // spans the full circle.
            var hueco = n > 1 ? 1.6f : 0f; // grados de separación entre sectores

            // Sombra exterior: la rueda se destaca sobre la escena.
            var sombra = GUI.color;
            // A soft dark disc 2.7 times the outer radius, faded with the animation, sits behind
            // the ring.
            GUI.color = new Color(0, 0, 0, 0.45f * prog);
            GUI.DrawTexture(new Rect(c.x - exterior * 1.35f, c.y - exterior * 1.35f,
                exterior * 2.7f, exterior * 2.7f), Vfx.Texturas.Punto());
            GUI.color = sombra;

            // Ring geometry is drawn only if AnillosGL.Empezar succeeds and the batch is closed
            // with Terminar; icons and text are drawn afterwards on top.
            if (AnillosGL.Empezar())
            {
                for (var i = 0; i < n; i++)
                {
                    var op = Opcion(i);
                    var a0 = i * paso - paso / 2f + hueco;
                    var a1 = i * paso + paso / 2f - hueco;
                    var en = i == _marcada;
                    var exteriorSector = en ? exterior + 10f * s : exterior;
                    var fondoSector = en ? Color.Lerp(Fondo, new Color(1f, 0.93f, 0.72f, 0.97f), 0.6f) : Fondo;
                    fondoSector.a *= prog;
                    AnillosGL.Anillo(c, interior, exteriorSector, a0, a1, fondoSector);
                    // Doble trazo (interior y borde) en tinta.
                    var tinta = new Color(Tinta.r, Tinta.g, Tinta.b, Tinta.a * prog);
                    AnillosGL.Anillo(c, exteriorSector - 2.5f * s, exteriorSector, a0, a1, tinta);
                    AnillosGL.Anillo(c, interior, interior + 2f * s, a0, a1, tinta);
                    // The cooldown overlay darkens the sector from its start angle by the fraction
                    // in Espera, e.g. 0.25 covers the first quarter of the arc.
                    if (op.Espera > 0f)
                    {
                        var fin = Mathf.Lerp(a0, a1, Mathf.Clamp01(op.Espera));
                        AnillosGL.Anillo(c, interior, exteriorSector, a0, fin, new Color(0f, 0f, 0f, ColorEspera.a * prog));
                    }
                    // The marked sector is enlarged by 10 units, lightened and outlined in gold;
                    // the others get a thin stripe in the option's own colour just inside the rim.
                    if (en)
                    {
                        var oro = new Color(Oro.r, Oro.g, Oro.b, Oro.a * prog);
                        AnillosGL.Anillo(c, exteriorSector - 3f * s, exteriorSector, a0, a1, oro);
                        AnillosGL.Anillo(c, interior, interior + 2f * s, a0, a1, oro);
                    }
                    else
                    {
                        AnillosGL.Anillo(c, exterior - 5f * s, exterior - 2.5f * s, a0, a1,
                            new Color(op.Color.r, op.Color.g, op.Color.b, 0.55f * prog));
                    }
                }
                // Disco central y aro dorado fino.
                AnillosGL.Anillo(c, 0f, interior - 8f * s, 0f, 360f, new Color(Centro.r, Centro.g, Centro.b, Centro.a * prog));
                AnillosGL.Anillo(c, interior - 10f * s, interior - 8f * s, 0f, 360f, new Color(Oro.r, Oro.g, Oro.b, 0.4f * prog));
                AnillosGL.Terminar();
            }

            // The centre texture, if loaded, is laid faintly over the central disc.
            if (_centroRueda != null)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.22f * prog);
                GUI.DrawTexture(new Rect(c.x - (interior - 7f * s), c.y - (interior - 7f * s),
                    (interior - 7f * s) * 2f, (interior - 7f * s) * 2f), _centroRueda, ScaleMode.StretchToFill, true);
                GUI.color = sombra;
            }

            var radio = (interior + exterior) / 2f;
            var caja = 66f * s;
            for (var i = 0; i < n; i++)
            {
                var op = Opcion(i);
                var mid = i * paso * Mathf.Deg2Rad;
                var en = i == _marcada;
                var tamaño = en ? caja * 1.15f : caja;
                // Icons sit midway between inner and outer radius at the sector's centre angle,
                // with the same top-origin clockwise convention as Sector; the marked one is
                // pushed 5 units outward and enlarged 15%.
                var pos = c + new Vector2(Mathf.Sin(mid), -Mathf.Cos(mid)) * (radio + (en ? 5f * s : 0f));
                var rect = new Rect(pos.x - tamaño / 2f, pos.y - tamaño / 2f, tamaño, tamaño);
                // The icon frame is the central 72% of the box, inset 14% on each side.
                var marco = new Rect(rect.x + tamaño * 0.14f, rect.y + tamaño * 0.14f,
                    tamaño * 0.72f, tamaño * 0.72f);
                if (op.Icono != null) MTGui.Icon(marco, op.Icono, (op.Disponible ? 1f : 0.38f) * prog);
                else if (!_modoPacks || op.Dato != null) DibujarInsigniaSinIcono(marco, op, prog);
                // Names appear only for options with an icon or data, which hides the placeholder
                // text of empty slots.
                if (!string.IsNullOrEmpty(op.Nombre) && (op.Icono != null || op.Dato != null))
                {
                    var rotulo = MTGui.Style(en ? 12 : 11,
                        new Color(Tinta.r, Tinta.g, Tinta.b, (op.Disponible ? 1f : 0.55f) * prog),
                        TextAnchor.UpperCenter, en);
                    rotulo.wordWrap = true;
                    var ancho = 118f * s;
                    GUI.Label(
                        new Rect(pos.x - ancho / 2f, rect.yMax - 2f * s, ancho, 30f * s), op.Nombre, rotulo);
                    rotulo.wordWrap = false;
                }
            }

            // Miniatura del puntero: muestra que el movimiento no corresponde al mouse físico.
            GUI.color = new Color(1f, 0.85f, 0.55f, 0.9f * prog);
            // The dot rescales the virtual pointer from its clamp radius onto the inner disc, so a
            // pointer at the limit sits 16 units inside the disc edge.
            var punto = _puntero * ((interior - 16f * s) / (Radio * MTGui.Scale));
            GUI.DrawTexture(new Rect(c.x + punto.x - 6f * s, c.y + punto.y - 6f * s, 12f * s, 12f * s), Vfx.Texturas.Punto());
            GUI.color = sombra;

            var ancho2 = (interior - 20f * s) * 2f;
            if (_modoPacks)
            {
                // k falls from 1 to 0 over 0.6 s after a group change, fading the label from white
                // to gold and shrinking it from size 20 to 16.
                var k = 1f - Mathf.Clamp01((Time.unscaledTime - _cambioEn) / 0.6f);
                var color = Color.Lerp(MTGui.Oro, Color.white, k);
                MTGui.Label(new Rect(c.x - ancho2 / 2f, c.y + 34f * s, ancho2, 26f * s),
                    EnLibre ? PRIRONOR.Core.I18n.Tr.Get("core_wheel_group_free", _pagina + 1, Paginas)
                            : PRIRONOR.Core.I18n.Tr.Get("core_wheel_group_big", GrupoActual + 1, _pagina + 1, Paginas),
                    16 + (int)(4f * k), color, TextAnchor.MiddleCenter, true);
            }
            // With a mark, the centre shows its name, detail and state (grey if available, red if
            // not) plus a hint line; without one, a usage hint fills the disc.
            if (_marcada >= 0)
            {
                var op = Opcion(_marcada);
                DibujarNombreSeleccionado(new Rect(c.x - ancho2 / 2f, c.y - 54f * s, ancho2, 40f * s), op.Nombre, s);
                if (!string.IsNullOrEmpty(op.Detalle))
                    MTGui.Label(new Rect(c.x - ancho2 / 2f, c.y - Muerta * s, ancho2, 24f * s),
                        op.Detalle, 13, MTGui.Texto, TextAnchor.MiddleCenter);
                if (!string.IsNullOrEmpty(op.Estado))
                    MTGui.Label(new Rect(c.x - ancho2 / 2f, c.y + 10f * s, ancho2, 24f * s),
                        op.Estado, 13, op.Disponible ? MTGui.Gris : MTGui.Rojo, TextAnchor.MiddleCenter);
                if (_modoPacks)
                {
                    var texto = PRIRONOR.Core.I18n.Tr.Get("core_wheel_group", GrupoActual + 1, MTKeys.Rueda.Value);
                    MTGui.Label(new Rect(c.x - ancho2 / 2f, c.y - 72f * s, ancho2, 20f * s),
                        texto, 11, MTGui.Oro, TextAnchor.MiddleCenter);
                }
                else if (CoreConfig.BarraArtes.Value)
                {
                    MTGui.Label(new Rect(c.x - ancho2 / 2f, c.y - 72f * s, ancho2, 20f * s),
                        PRIRONOR.Core.I18n.Tr.Get("core_wheel_bar_hint"), 11, MTGui.Oro, TextAnchor.MiddleCenter);
                }
            }
            else
            {
                MTGui.LabelWrap(new Rect(c.x - ancho2 / 2f + 6f * s, c.y - 58f * s, ancho2 - 12f * s, 84f * s),
                    _modoPacks ? PRIRONOR.Core.I18n.Tr.Get("core_wheel_groups_hint") : PRIRONOR.Core.I18n.Tr.Get("core_wheel_hint"),
                    12, MTGui.Texto, TextAnchor.MiddleCenter);
            }
            if (Paginas > 1)
            {
                var dotsY = c.y + 48f * s;
                // Dots are 14 units apart (Muerta scaled), and starting half that step times
                // (Paginas - 1) left of centre centres the row.
                var x0 = c.x - (Paginas - 1) * 7f * s;
                for (var i = 0; i < Paginas; i++)
                {
                    GUI.color = i == _pagina ? MTGui.Oro : new Color(1, 1, 1, 0.3f);
                    GUI.DrawTexture(new Rect(x0 + i * Muerta * s - 4f * s, dotsY - 4f * s, 8f * s, 8f * s),
                        Vfx.Texturas.Punto());
                }
                GUI.color = sombra;
                MTGui.Label(new Rect(c.x - ancho2 / 2f, dotsY + 6f * s, ancho2, 20f * s),
                    I18n.Tr.Get("core_wheel_page", _pagina + 1, Paginas), 11, MTGui.Gris, TextAnchor.MiddleCenter);
            }
        }

        private static Texture2D _centroRueda;
        private static Texture2D _casillaRueda, _casillaRuedaActiva;
        private static Texture2D _anilloRueda;
        /// <summary>
        /// Ids of visible groups for pack mode, -2 for the free group and pack indices after it;
        /// PorPagina + 3 slots cap them at 11.
        /// </summary>
        private static readonly int[] _gruposVisibles = new int[PorPagina + 3];
        /// <summary>
        /// Set before loading so a missing or unreadable file is tried only once.
        /// </summary>
        private static bool _anilloBuscado;
        private const float HuecoAnillo = 0.77f;

        private static void CargarImagenesRueda()
        {
            if (_anilloBuscado) return;
            _anilloBuscado = true;
            // The image is looked up in an Assets folder beside the plugin assembly.
            _centroRueda = LeerTextura(Path.Combine(Path.GetDirectoryName(typeof(MTCorePlugin).Assembly.Location) ?? "", "Assets",
                "hud_wheel_center.png"));
        }

        private static Texture2D LeerTextura(string ruta)
        {
            try
            {
                // A missing file or undecodable image yields null and load errors are logged, so
                // the wheel simply draws without the centre texture.
                if (!File.Exists(ruta)) return null;
                var bytes = File.ReadAllBytes(ruta);
                // LoadImage replaces the 2x2 size; HideAndDontSave keeps the texture out of the
                // scene hierarchy and from being unloaded with scenes, and the second LoadImage
                // argument drops the CPU-side copy after upload.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                return tex.LoadImage(bytes, true) ? tex : null;
            }
            catch (Exception ex)
            {
                MTCorePlugin.Log?.LogWarning($"Rueda: no se pudo cargar {Path.GetFileName(ruta)} ({ex.Message})");
                return null;
            }
        }

        /// <summary>Artes sin icono: casilla de fondo (o textura blanca) y la inicial del nombre.</summary>
        private static void DibujarInsigniaSinIcono(Rect r, RuedaOpcion o, float alpha)
        {
            var viejo = GUI.color;
            var tinta = o.Color;
            tinta.a *= alpha * (o.Disponible ? 1f : 0.4f);
            GUI.color = new Color(1, 1, 1, alpha);
            GUI.DrawTexture(r, _casillaRueda != null ? (Texture)_casillaRueda : Texture2D.whiteTexture,
                ScaleMode.StretchToFill, true);
            // The letter is the first character after leading spaces, inverted question and
            // exclamation marks and '<', upper-cased; a blank name gets a star instead.
            var inicial = !string.IsNullOrWhiteSpace(o.Nombre)
                ? char.ToUpperInvariant(o.Nombre.TrimStart(' ', '¿', '¡', '<')[0])
                : '\u2726'; // ✦
            MTGui.Label(new Rect(r.x + r.width * 0.17f, r.y + r.height * 0.17f, r.width * 0.66f, r.height * 0.66f),
                inicial.ToString(), 22, o.Disponible ? MTGui.Texto : MTGui.Gris,
                TextAnchor.MiddleCenter, true);
            GUI.color = viejo;
        }

        private static GUIStyle _nombreRuedaStyle;

        /// <summary>Nombre en oro con sombra, centrado en el disco de la rueda.</summary>
        private static void DibujarNombreSeleccionado(Rect r, string nombre, float escala)
        {
            // The style is created once and reconfigured on each call, taking its font from
            // MTGui.Style and scaling its size.
            if (_nombreRuedaStyle == null) _nombreRuedaStyle = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = true };
            _nombreRuedaStyle.alignment = TextAnchor.MiddleCenter;
            _nombreRuedaStyle.font = MTGui.Style(15, MTGui.Oro, TextAnchor.MiddleCenter, true).font;
            _nombreRuedaStyle.fontSize = Mathf.RoundToInt(15f * escala);
            _nombreRuedaStyle.fontStyle = FontStyle.Bold;
            _nombreRuedaStyle.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
            // A black copy offset by 1.5 pixels is drawn first as a shadow, then the gold text on
            // top.
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), nombre, _nombreRuedaStyle);
            _nombreRuedaStyle.normal.textColor = MTGui.Oro;
            GUI.Label(r, nombre, _nombreRuedaStyle);
        }
    }
}
