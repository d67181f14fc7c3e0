using System;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.UI;
using UnityEngine;

namespace PRIRONOR.Core.Diario
{
    /// <summary>El diario del aventurero: un libro encuadernado que se vive, no una lista.</summary>
    public class DiarioVentana : MonoBehaviour
    {
        public static bool Abierto { get; private set; }
        public static Func<bool> OtroMenuAbierto;

        private static string _paginaId = "cronica"; // la portada
        private static string _fallo; // página que reventó al dibujarse
        private static float _scroll, _alturaContenido;
        private static float _cambio, _giroEn = -1f, _alfa = 1f; // vida de la página y del libro
        private static bool _arrastrando;
        private static float _agarre;
        private static float _abiertoEn; // cuándo se abrió, para el telón
        private static int _rangoIndice = -1; // insignia del escudo en cache
        private static Sprite _insigniaIndice;
        private static Rect _libro; // el libro entero, para situar cada página sobre las suyas

        public static void Abrir(bool abrir)
        {
            // Repeated calls with the same value do nothing, so focus is requested or released
            // only once.
            if (Abierto == abrir) return;
            Abierto = abrir;
            if (abrir)
                MediadorFocoUI.SolicitarFoco("DiarioVentana", true, () => Abrir(false));
            else
                MediadorFocoUI.LiberarFoco("DiarioVentana");
            _arrastrando = false;
            if (!abrir)
            {
                // After closing, clicks are blocked for 0.35 s.
                BloqueoClic.Bloquear(0.35f);
                return;
            }
            _fallo = null;
            _cambio = _abiertoEn = Time.unscaledTime;
            _giroEn = -1f;
            Recetario.Invalidar();
            // Cleared again after the possible Anotar, so the first-page entry written on opening
            // is not left marked as new.
            Cronica.HayNueva = false;

            var p = Player.m_localPlayer;
            if (p != null && Cronica.Vacia(p))
                Cronica.Anotar(p, "cronica_first_page");
            Cronica.HayNueva = false;
        }

        /// <summary>Abre el diario en una página concreta — lo usan otros menús (p. ej. las
        /// técnicas de los pergaminos leídos), para que no haya que hojear hasta dar con ella.
        /// No hace nada si el diario ya está abierto ni si no se puede mirar en este momento.</summary>
        public static bool AbrirEn(string id)
        {
            // This never jumps pages in a book that is already open. It returns false so the
            // caller knows.
            if (Abierto || !PuedeAbrir() || !Existe(id)) return false;
            // Go to the page before opening. Abrir then sets _giroEn back to -1, so opening
            // straight onto a page shows no page-turn animation.
            IrA(id);
            Abrir(true);
            return true;
        }

        private static bool PuedeAbrir()
        {
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                || Minimap.IsOpen() || TextInput.IsVisible() || StoreGui.IsVisible()) return false;
            if (OtroMenuAbierto != null && OtroMenuAbierto()) return false;
            if (PRIRONOR.Core.Rueda.RuedaHabilidades.Abierta) return false;
            return !PRIRONOR.Core.Barra.VentanaPacks.Abierta;
        }

        private void OnDisable()
        {
            // Close on disable so the UI focus request is always released.
            if (Abierto) Abrir(false);
        }

        private void Update()
        {
            bool tecnicas = MTKeys.Tecnicas.Value != KeyCode.None && MTKeys.Down(MTKeys.Tecnicas) && Existe("tecnicas");
            // Return here so the same key press is not also read as the close toggle.
            if (tecnicas && Abierto && _paginaId != "tecnicas") { IrA("tecnicas"); return; } // ya abierto: saltar a su página
            bool toggle = MTKeys.Diario.Value != KeyCode.None && MTKeys.Down(MTKeys.Diario);
            // The technique key always acts as a toggle. If the book is already on that page,
            // pressing it closes the book, just like the diary key.
            if (tecnicas) toggle = true; // abrir SÍ, en vez de conmutar
            if (Abierto)
            {
                // The book closes itself if the player dies or another screen takes over.
                if (toggle || Player.m_localPlayer == null || Player.m_localPlayer.IsDead()
                    || InventoryGui.IsVisible() || Minimap.IsOpen() || Console.IsVisible()
                    || StoreGui.IsVisible() || (OtroMenuAbierto != null && OtroMenuAbierto()))
                    Abrir(false);
            }
            else if (toggle && PuedeAbrir())
            {
                if (tecnicas) IrA("tecnicas");
                Abrir(true);
            }
        }

        private static bool Existe(string id)
        {
            foreach (var p in Paginas.Todas)
                if (p.Id == id) return true;
            return false;
        }

        private static void IrA(string id)
        {
            // Choosing the current page keeps its scroll and doesn't replay the ink or the turn.
            if (_paginaId == id) return;
            _paginaId = id;
            ReiniciarHoja();
        }

        private static void ReiniciarHoja()
        {
            _scroll = _alturaContenido = 0f;
            _fallo = null;
            _arrastrando = false;
            // _cambio restarts the ink of the new page, and _giroEn starts the page-turn
            // animation.
            _cambio = _giroEn = Time.unscaledTime;
        }

        private void OnGUI()
        {
            useGUILayout = false;
            if (!Abierto || Player.m_localPlayer == null) return;
            Event e = Event.current;
            // With useGUILayout off, every rect is computed by hand and the Layout pass has
            // nothing to do.
            if (e.type == EventType.Layout) return;

            var guardC = GUI.color;
            var guardM = GUI.matrix;
            int guardProf = GUI.depth;
            try
            {
                // A lower depth draws in front of OnGUI windows with a higher one.
                GUI.depth = -50;
                // The book is 1240×800 in a 1380×880 reference, so it always fits the screen. At
                // 1920×1080 the limits are 1.39 and 1.23, and s is at most 1.23.
                float s = Mathf.Min(MTGui.Scale, Screen.width / 1380f, Screen.height / 880f);
                DiarioEscritor.Escala = s;

                // La apertura, con telón: entra arriba y atenúa lo de detrás, y una luz cálida que
                // no es un fundido, que es una vela encendida.
                float k = Mathf.Clamp01((Time.unscaledTime - _abiertoEn) / 0.25f);
                // Ease-out: k 0.5 becomes 0.75. The book arrives quickly and settles over the 0.25
                // s.
                k = 1f - (1f - k) * (1f - k);
                _alfa = k;
                // Centred, starting 28·s lower and rising into place as k reaches 1.
                Rect libro = new Rect((Screen.width - 1240f * s) / 2f,
                    (Screen.height - 800f * s) / 2f + (1f - k) * 28f * s, 1240f * s, 800f * s);
                _libro = libro;

                // El libro: dos páginas enfrentadas, las de verdad, con la encuadernación y los
                // hilos. Si no está la imagen, sale la página de papel de siempre.
                if (e.type == EventType.Repaint)
                {
                    GUI.color = Color.white;
                    DiarioEscritor.DibujarRect(new Rect(0f, 0f, Screen.width, Screen.height),
                        new Color(0.025f, 0.02f, 0.018f, 0.72f * k));
                    GUI.color = new Color(1f, 1f, 1f, k);
                    var lienzo = LibroArte.Fondo;
                    if (lienzo != null)
                        GUI.DrawTexture(libro, lienzo);
                    else
                    {
                        GUI.DrawTexture(libro, Pergamino.Cuero);
                        GUI.DrawTexture(new Rect(libro.x + 24f * s, libro.y + 24f * s,
                            libro.width - 48f * s, libro.height - 48f * s), Pergamino.Pagina);
                    }
                    Vela(libro, k);
                    Manchas(libro, s); // vino seco sobre el papel, pintado SOBRE el fondo para que se lea
                }
                GUI.color = new Color(1f, 1f, 1f, k);

                // Las huecos de texto sobre la izquierda (índice) y la derecha (página actual). La
                // zona útil se queda por dentro de los márgenes de papel.
                Rect pIndice = new Rect(libro.x + 46f * s, libro.y + 66f * s, 338f * s, libro.height - 122f * s);
                Rect pPagina = new Rect(libro.x + 492f * s, libro.y + 60f * s, 670f * s, libro.height - 112f * s);

                DibujarIndice(Player.m_localPlayer, pIndice, s);
                DibujarContenido(Player.m_localPlayer, pPagina, s);
                if (e.type == EventType.Repaint) Marcapaginas(libro, s);
            }
            finally
            {
                GUI.color = guardC;
                GUI.matrix = guardM;
                GUI.depth = guardProf;
                // Escala is only meaningful inside this OnGUI. It is zero outside it.
                DiarioEscritor.Escala = 0f;
            }
        }

        /// <summary>Botón manuscrito: latín, ámbar al poner el ratón, hueco si no está activo.</summary>
        private static bool Boton(Rect r, string texto, bool habilitado, float s)
        {
            Event e = Event.current;
            bool aqui = r.Contains(e.mousePosition);
            if (e.type == EventType.Repaint)
            {
                DiarioEscritor.DibujarRect(r, new Color(0.25f, 0.14f, 0.065f, habilitado && aqui ? 0.18f : 0.07f));
                GUI.Label(r, texto, DiarioEscritor.Estilo(15,
                    habilitado ? DiarioEscritor.Tinta : DiarioEscritor.TintaSuave,
                    TextAnchor.MiddleCenter, habilitado));
            }
            if (habilitado && e.type == EventType.MouseDown && e.button == 0 && aqui)
            {
                e.Use();
                return true;
            }
            return false;
        }

        private void DibujarIndice(Player p, Rect r, float s)
        {
            if (Event.current.type == EventType.Repaint)
            {
                var t = new DiarioEscritor(r.x, r.y, r.width);
                t.Titulo(Tr.Get("diario_title"));
                t.Parrafo(Tr.Get("diario_owner", p.GetPlayerName()), DiarioEscritor.TintaSuave, 15);
                DibujarRangoIndice(p, new Rect(r.x, r.y + 80f * s, r.width, 60f * s), s);
            }
            float y = r.y + 144f * s; // bajo el título y la divisa
            var lista = Paginas.Visibles(p);
            // Each row is at most 48·s tall and shrinks so the whole list fits. For example, at s
            // 1 the index is 678 tall, so 434 is left: 8 pages get 48 each, 12 pages get about 36.
            // Max(1, …) avoids dividing by zero on an empty list.
            float caja = Mathf.Min(48f * s, (r.height - 244f * s) / Mathf.Max(1, lista.Count));
            foreach (var pg in lista)
            {
                bool actual = pg.Id == _paginaId;
                Rect fila = new Rect(r.x, y, r.width, caja - 4f * s);
                bool aqui = fila.Contains(Event.current.mousePosition);
                if (Event.current.type == EventType.Repaint)
                {
                    if (actual) DiarioEscritor.DibujarRect(fila, new Color(0.29f, 0.15f, 0.06f, 0.12f));
                    // La viñeta de una lista a mano: un rombo vacío, o relleno en la página actual.
                    Color colEsc = actual ? DiarioEscritor.TintaRoja : DiarioEscritor.Tinta;
                    Vector2 cen = new Vector2(fila.x + 14f * s, fila.center.y);
                    float l = (actual ? 6f : 4.5f) * s;
                    DiarioEscritor.Trazo(cen + new Vector2(-l, 0), cen + new Vector2(0, -l), colEsc, 1.4f * s);
                    DiarioEscritor.Trazo(cen + new Vector2(0, -l), cen + new Vector2(l, 0), colEsc, 1.4f * s);
                    DiarioEscritor.Trazo(cen + new Vector2(l, 0), cen + new Vector2(0, l), colEsc, 1.4f * s);
                    DiarioEscritor.Trazo(cen + new Vector2(0, l), cen + new Vector2(-l, 0), colEsc, 1.4f * s);
                    if (actual) DiarioEscritor.DibujarRect(new Rect(cen.x - l * 0.45f, cen.y - l * 0.45f, l * 0.9f, l * 0.9f), colEsc);
                    GUI.Label(new Rect(fila.x + 30f * s, fila.y, fila.width - 42f * s, fila.height),
                        Tr.Get(pg.TituloKey), DiarioEscritor.Estilo(19,
                            actual ? DiarioEscritor.TintaRoja : DiarioEscritor.Tinta,
                            TextAnchor.MiddleLeft, actual));
                    // «Y háganse con tinta encarnada»: rasgo bajo la página actual, que es la
                    // misma que el marcador rojo, y subrayado al señalar.
                    if (actual || aqui)
                        DiarioEscritor.Trazo(new Vector2(fila.x + 30f * s, fila.yMax - 3f * s),
                            new Vector2(fila.xMax - 18f * s, fila.yMax - 4.5f * s),
                            new Color((actual ? DiarioEscritor.TintaRoja : DiarioEscritor.Tinta).r,
                                (actual ? DiarioEscritor.TintaRoja : DiarioEscritor.Tinta).g,
                                (actual ? DiarioEscritor.TintaRoja : DiarioEscritor.Tinta).b,
                                actual ? 0.9f : 0.35f), (actual ? 1.6f : 1.1f) * s);
                }
                if (aqui && Event.current.type == EventType.MouseDown && Event.current.button == 0)
                {
                    // Clicking the current page does nothing to its scroll.
                    if (_paginaId != pg.Id)
                    {
                        _paginaId = pg.Id;
                        ReiniciarHoja();
                    }
                    Event.current.Use();
                }
                y += caja;
            }

            if (Event.current.type == EventType.Repaint)
                GUI.Label(new Rect(r.x, r.yMax - 56f * s, r.width, 36f * s),
                    Tr.Get("diario_close_hint", MTKeys.Diario.Value),
                    DiarioEscritor.Estilo(14, DiarioEscritor.TintaSuave, TextAnchor.MiddleCenter));
        }

        /// <summary>Línea de cortesía del Gremio en el índice: el rango, y la insignia del escudo
        /// (cacheada — el arte no se reconsulta cada cuadro).</summary>
        private static void DibujarRangoIndice(Player p, Rect r, float s)
        {
            if (!Especialidades.Gremio.Miembro(p)) return;
            // Clamped so an out-of-range rank still indexes Ranks.
            int rango = Mathf.Clamp(Especialidades.Gremio.Rango(p), 0, Especialidades.Gremio.Ranks.Length - 1);
            // _rangoIndice starts at -1, so the first call always loads the icon. After that it
            // reloads only when the rank changes.
            if (_rangoIndice != rango)
            {
                _rangoIndice = rango;
                _insigniaIndice = Arte.Icono("gremio_" + Especialidades.Gremio.Ranks[rango]);
            }
            float lado = 60f * s; // el hueco del escudo, sin morder las letras
            float sangria = 12f * s;
            GUI.Label(new Rect(r.x, r.y, r.width - lado - sangria, r.height),
                Tr.Get("diario_adventurer_rank", Especialidades.Gremio.Ranks[rango]),
                DiarioEscritor.Estilo(18, DiarioEscritor.Tinta, TextAnchor.MiddleLeft,
                    bold: true));
            MTGui.Icon(new Rect(r.xMax - lado, r.y, lado, lado), _insigniaIndice);
        }

        private void DibujarContenido(Player p, Rect r, float s)
        {
            DiarioPagina pagina = null;
            var lista = Paginas.Visibles(p);
            // Only visible pages count. If the current page stops being visible, the first visible
            // one takes its place.
            foreach (var x in lista) if (x.Id == _paginaId) pagina = x;
            if (pagina == null)
            {
                // With no visible pages nothing is drawn: no header, no footer, no scrollbar.
                if (lista.Count == 0) return; // la portada misma falla: no queda nada que mostrar
                pagina = lista[0]; _paginaId = pagina.Id; ReiniciarHoja();
            }

            bool recetario = pagina.Id == "recetario";
            // The header takes 34·s above, the footer 62·s below, and 20·s is left on the right
            // for the scrollbar.
            Rect caja = new Rect(r.x, r.y + 34f * s, r.width - 20f * s, r.height - 62f * s - 34f * s);
            Event e = Event.current;
            // This uses the content height measured in the previous Repaint, since this frame's
            // page has not been written yet.
            float maxScroll = Mathf.Max(0f, _alturaContenido - caja.height);
            // El teclado: las flechas dan la vuelta de página, y en la cámara de las pociones se
            // va entre pociones (como en las Reliquias, con las mismas teclas).
            if (e.type == EventType.KeyDown)
            {
                if (e.keyCode == KeyCode.Escape) { VentanasEsc.EscUsado(); Abrir(false); e.Use(); return; }
                if (recetario && (e.keyCode == KeyCode.LeftArrow || e.keyCode == KeyCode.RightArrow))
                {
                    // The sheet is reset only if the sheet really changed.
                    if (Recetario.CambiarHoja(e.keyCode == KeyCode.RightArrow ? 1 : -1)) ReiniciarHoja();
                    e.Use();
                }
                if (e.keyCode == KeyCode.PageDown || e.keyCode == KeyCode.PageUp
                    || e.keyCode == KeyCode.Home || e.keyCode == KeyCode.End)
                {
                    // Page keys move 85 % of the box so a few lines stay on screen. For example, a
                    // 600 box moves 510.
                    _scroll = e.keyCode == KeyCode.Home ? 0
                        : e.keyCode == KeyCode.End ? maxScroll
                        : Mathf.Clamp(_scroll + (e.keyCode == KeyCode.PageDown ? 1 : -1) * caja.height * 0.85f,
                            0, maxScroll);
                    e.Use();
                }
            }
            if (e.type == EventType.ScrollWheel && r.Contains(e.mousePosition))
            {
                // Each wheel unit moves 36·s.
                _scroll = Mathf.Clamp(_scroll + e.delta.y * 36f * s, 0f, maxScroll);
                e.Use();
            }

            Rect barra = new Rect(r.xMax - 12f * s, caja.y, 12f * s, caja.height);
            // The thumb is proportional to the visible share of the content, with a minimum of
            // 36·s. For example, a 600 box over 1800 of content gives a thumb of 200. Max keeps
            // the thumb at the box height when the content is shorter.
            float alto = Mathf.Clamp(caja.height * caja.height / Mathf.Max(caja.height, _alturaContenido),
                36f * s, caja.height);
            float tiraY = barra.y + (caja.height - alto) * (maxScroll > 0 ? _scroll / maxScroll : 0f);
            if (maxScroll > 0 && e.type == EventType.MouseDown && e.button == 0 && barra.Contains(e.mousePosition))
            {
                _arrastrando = true;
                // If the press lands on the thumb, its offset is kept so the thumb doesn't jump.
                // If it lands elsewhere on the track, the thumb centres on the cursor.
                _agarre = e.mousePosition.y >= tiraY && e.mousePosition.y <= tiraY + alto
                    ? e.mousePosition.y - tiraY : alto / 2f;
                _scroll = Mathf.Clamp01((e.mousePosition.y - barra.y - _agarre)
                    / Mathf.Max(1f, caja.height - alto)) * maxScroll;
                e.Use();
            }
            if (_arrastrando && (e.type == EventType.MouseDrag || e.type == EventType.MouseDown))
            {
                // La tira no salta desde debajo del ratón: el agarre se guarda al pulsar.
                _scroll = Mathf.Clamp01((e.mousePosition.y - barra.y - _agarre)
                    / Mathf.Max(1f, caja.height - alto)) * maxScroll;
                e.Use();
            }
            // A release anywhere ends the drag, even outside the bar.
            if (e.type == EventType.MouseUp) _arrastrando = false;

            // La fila de botones: el recetario tiene sus hojas, el resto solo la tira.
            Rect pie = new Rect(r.x, r.yMax - 42f * s, caja.width, 36f * s);
            if (recetario)
            {
                if (Boton(new Rect(pie.x, pie.y, 148f * s, pie.height),
                        Tr.Get("diario_previous"), Recetario.Hoja > 0, s)) { Recetario.CambiarHoja(-1); ReiniciarHoja(); }
                if (Boton(new Rect(pie.xMax - 148f * s, pie.y, 148f * s, pie.height),
                        Tr.Get("diario_next"), Recetario.Hoja + 1 < Recetario.TotalHojas, s)) { Recetario.CambiarHoja(1); ReiniciarHoja(); }
            }

            bool clic = e.type == EventType.MouseDown && e.button == 0 && caja.Contains(e.mousePosition);
            // Past this point only Repaint and a left click inside the box carry on. Everything
            // above, footer buttons included, runs for every event type.
            if (e.type != EventType.Repaint && !clic) return;

            if (!clic)
            {
                // El pie y la cabecera solo se pintan en el Repaint, no en la pasada del clic.
                GUI.Label(new Rect(pie.x + 150f * s, pie.y, pie.width - 300f * s, pie.height),
                    recetario ? Tr.Get("diario_sheet", Recetario.Hoja + 1, Recetario.TotalHojas) : Tr.Get("diario_scroll"),
                    DiarioEscritor.Estilo(14, DiarioEscritor.TintaSuave, TextAnchor.MiddleCenter));
                // The page number is the page's 1-based position among visible pages.
                Cabecera(p, new Rect(r.x, r.y, caja.width, 28f * s), s, lista.IndexOf(pagina) + 1);
            }

            var guardC = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, _alfa); // la página se funde con el libro al abrirse
            GUI.BeginGroup(caja);
            // BeginGroup makes coordinates relative to the box, and the writer starts at -_scroll.
            var w = new DiarioEscritor(0f, -_scroll, caja.width);
            try
            {
                // La vista recorta lo que queda fuera de la caja; en la pasada del clic no se
                // pinta la tinta, solo se reparten los clics.
                DiarioEscritor.VistaMin = 0f;
                DiarioEscritor.VistaMax = caja.height;
                DiarioEscritor.PasadaClic = clic;
                DiarioEscritor.ClicUsado = false;
                DiarioEscritor.TintaActiva = !clic;
                DiarioEscritor.TintaDesde = _cambio;
                DiarioEscritor.TintaAlto = caja.height;
                if (_fallo == pagina.Id) w.Parrafo(Tr.Get("diario_page_error"), DiarioEscritor.TintaRoja, 16);
                else pagina.Dibujar(p, w);
            }
            catch (Exception ex)
            {
                // The exception stays here. From the next frame the page shows the error text
                // instead of running again, so the log gets one warning, not one per frame. _fallo
                // clears on a page change or on reopening.
                _fallo = pagina.Id;
                MTCorePlugin.Log.LogWarning($"Diario: la página «{pagina.Id}» falló: {ex}");
            }
            finally
            {
                // The writer's static state goes back to unbounded, and EndGroup always pairs with
                // BeginGroup, even when the page throws.
                DiarioEscritor.VistaMin = float.MinValue; DiarioEscritor.VistaMax = float.MaxValue;
                DiarioEscritor.PasadaClic = false;
                DiarioEscritor.TintaActiva = false;
                GUI.EndGroup();
                GUI.color = guardC;
            }

            // In the click pass the click is consumed only if some label took it. Otherwise it
            // passes on to whatever handles it next.
            if (clic) // la pasada del clic: se traga el clic si algún rótulo lo usó
            {
                if (DiarioEscritor.ClicUsado) e.Use();
                return;
            }

            // The writer started at -_scroll, so w.Y + _scroll is the full written height, plus a
            // 16·s bottom margin. For example, with scroll 200, w.Y 900 and s 1 it is 1116. It is
            // measured only in Repaint, so scrolling in the next frame's events works from this
            // value.
            _alturaContenido = w.Y + _scroll + 16f * s;
            // Re-clamp in case the content got shorter.
            _scroll = Mathf.Clamp(_scroll, 0f, Mathf.Max(0f, _alturaContenido - caja.height));
            if (_alturaContenido > caja.height)
            {
                DiarioEscritor.DibujarRect(new Rect(barra.center.x - s, barra.y, 2f * s, barra.height),
                    new Color(0.28f, 0.16f, 0.07f, 0.16f));
                DiarioEscritor.DibujarRect(new Rect(barra.x + 2f * s, tiraY, 8f * s, alto),
                    DiarioEscritor.TintaRoja);
            }
            // The page turn is drawn last, over the page content.
            PasoDePagina(s);
        }

        private static void Cabecera(Player p, Rect r, float s, int pagina)
        {
            string bioma = "";
            var b = p.GetCurrentBiome();
            if (b != Heightmap.Biome.None)
            {
                string nom = Tr.Localize("$biome_" + b.ToString().ToLowerInvariant());
                // A localisation that comes back starting with $ or [ counts as missing, and no
                // biome is shown.
                if (!string.IsNullOrEmpty(nom) && nom[0] != '$' && nom[0] != '[') bioma = " · " + nom;
            }
            Color c = DiarioEscritor.TintaSuave;
            GUI.Label(r, Tr.Get("diario_day", Cronica.Dia()) + bioma, DiarioEscritor.Estilo(15, c, TextAnchor.MiddleLeft));
            GUI.Label(r, "— " + pagina + " —", DiarioEscritor.Estilo(14, c, TextAnchor.MiddleCenter));
            // El filete bajo la cabecera, con cola y sin cerrar: texto de pluma, no rectángulo.
            DiarioEscritor.Trazo(new Vector2(r.x, r.yMax + 1f * s), new Vector2(r.x + r.width * 0.55f, r.yMax + 2f * s),
                new Color(c.r, c.g, c.b, 0.45f), 1f * s);
            DiarioEscritor.Trazo(new Vector2(r.x + r.width * 0.6f, r.yMax + 2f * s), new Vector2(r.xMax, r.yMax + 1f * s),
                new Color(c.r, c.g, c.b, 0.3f), 1f * s);
        }

        /// <summary>El parpadeo de la vela: una luz cálida arriba y una sombrita abajo. La luz
        /// cambia un poco a cada instante (ruido lento y un temblor rápido). No es un fundido,
        /// es una llama que respira.</summary>
        private static void Vela(Rect libro, float k)
        {
            float t = Time.unscaledTime;
            // The light ranges from about 0.7 to 1.05, from slow noise plus a quick flicker.
            float luz = 0.75f + 0.25f * Mathf.PerlinNoise(t * 2.3f, 0.37f) + 0.05f * Mathf.Sin(t * 11f);
            var guard = GUI.color;
            var tex = PRIRONOR.Core.Vfx.Texturas.Punto();
            // La charca de luz: es más grande que el libro y se deja ver por los lados.
            GUI.color = new Color(1f, 0.7f, 0.35f, 0.11f * luz * k);
            GUI.DrawTexture(new Rect(libro.x - libro.width * 0.25f, libro.y - libro.height * 0.35f,
                libro.width * 1.1f, libro.height * 1.4f), tex);
            // El rincón de la mesa, a sombras, abajo a la derecha.
            GUI.color = new Color(0.12f, 0.06f, 0.02f, 0.10f * k);
            GUI.DrawTexture(new Rect(libro.xMax - libro.width * 0.28f, libro.yMax - libro.height * 0.4f,
                libro.width * 0.5f, libro.height * 0.7f), tex);
            GUI.color = guard;
        }

        /// <summary>Vino seco sobre el papel: un reguero y unas gotas chicas, pintados en un
        /// sitio distinto según la página, así que no parecen colocados, ni se repiten entre
        /// una y otra.</summary>
        private static void Manchas(Rect libro, float s)
        {
            // The seed comes from the page id, so each frame draws the same stains for the same
            // page. The order and number of NextDouble calls decide the positions, so reordering
            // them moves every stain.
            var rng = new System.Random(_paginaId.GetHashCode());
            var guard = GUI.color;
            var tex = PRIRONOR.Core.Vfx.Texturas.Punto();
            var sitios = new[]
            {
                new Vector2(libro.x + libro.width * (0.52f + (float)rng.NextDouble() * 0.2f),
                            libro.y + libro.height * (0.95f + (float)rng.NextDouble() * 0.01f)),
                new Vector2(libro.x + libro.width * (0.315f + (float)rng.NextDouble() * 0.015f),
                            libro.y + libro.height * (0.11f + (float)rng.NextDouble() * 0.05f)),
            };
            foreach (var c in sitios)
            {
                int gotas = 3 + rng.Next(4);
                for (int i = 0; i < gotas; i++)
                {
                    // The first drop is the big one, 9 to 14 px; the rest are 1.5 to 5 px.
                    float radio = (i == 0 ? 9f + (float)rng.NextDouble() * 5f
                                          : 1.5f + (float)rng.NextDouble() * 3.5f) * s;
                    Vector2 off = i == 0 ? Vector2.zero
                        : new Vector2((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f) * 44f * s;
                    // Multiplied by the incoming alpha, so the stains fade in with the book.
                    GUI.color = new Color(0.16f, 0.09f, 0.05f, (i == 0 ? 0.16f : 0.22f) * guard.a);
                    GUI.DrawTexture(new Rect(c.x + off.x - radio, c.y + off.y - radio,
                        radio * 2f, radio * 2f * (0.8f + (float)rng.NextDouble() * 0.3f)), tex);
                }
            }
            GUI.color = guard;
        }

        /// <summary>El marcapáginas rojo, colgando desde el canto de arriba con un tirón de hilo.</summary>
        private static void Marcapaginas(Rect libro, float s)
        {
            float cx = libro.x + libro.width * 0.86f, top = libro.y - 6f * s;
            float w = 20f * s, h = 118f * s, muesca = 12f * s;
            var guard = GUI.matrix;
            // The ribbon swings ±1.2° about the middle of its top edge. The matrix is restored at
            // the end.
            GUIUtility.RotateAroundPivot(Mathf.Sin(Time.unscaledTime * 0.9f) * 1.2f, new Vector2(cx + w / 2f, top));
            Color rojo = new Color(0.52f, 0.07f, 0.06f);
            DiarioEscritor.DibujarRect(new Rect(cx + 2f * s, top + 3f * s, w, h - muesca), new Color(0, 0, 0, 0.25f));
            DiarioEscritor.DibujarRect(new Rect(cx, top, w, h - muesca), rojo);
            // El corte en ve de abajo, con la sombra de la parte de atrás y el brillo del filo.
            int dientes = Mathf.Max(2, Mathf.RoundToInt(muesca));
            for (int i = 0; i < dientes; i++)
            {
                float hacia = (float)i / dientes; // la punta está en el medio
                // The width shrinks toward the centre, cutting a V into the ribbon's end.
                float ancho = w / 2f * (1f - hacia);
                float y = top + h - muesca + i * (muesca / dientes);
                // The extra 0.5 overlaps the strips so no gaps show between them.
                DiarioEscritor.DibujarRect(new Rect(cx, y, ancho, muesca / dientes + 0.5f), rojo);
                DiarioEscritor.DibujarRect(new Rect(cx + w - ancho, y, ancho, muesca / dientes + 0.5f), rojo);
            }
            DiarioEscritor.DibujarRect(new Rect(cx + w * 0.3f, top, 1.5f * s, h - muesca - 2f * s), new Color(1f, 0.55f, 0.45f, 0.35f));
            DiarioEscritor.DibujarRect(new Rect(cx + w - 1.5f * s, top, 1.5f * s, h - muesca), new Color(0.2f, 0.02f, 0.02f, 0.6f));
            GUI.matrix = guard;
        }

        /// <summary>La vuelta de la hoja derecha sobre la izquierda: un semicírculo que barre la
        /// página, con el pliegue oscuro detrás y el brillo del papel que asoma delante.</summary>
        private static void PasoDePagina(float s)
        {
            if (_giroEn < 0f) return;
            const float dur = 0.32f;
            float u = (Time.unscaledTime - _giroEn) / dur;
            if (u >= 1f) { _giroEn = -1f; return; }
            // Smoothstep: the turn starts and ends slowly.
            float f = u * u * (3f - 2f * u);
            Rect L = _libro;
            float izq = L.x + L.width * 0.362f, der = L.x + L.width * 0.975f;
            float arriba = L.y + L.height * 0.03f, abajo = L.y + L.height * 0.972f;
            float borde = Mathf.Lerp(der, izq, f);
            // The arc peaks at 70·s halfway through the turn and is zero at both ends.
            float arco = Mathf.Sin(Mathf.PI * f) * 70f * s;
            var guard = GUI.color;
            var lienzo = LibroArte.Fondo;
            if (borde > izq)
            {
                var none = new Rect(izq, arriba, borde - izq, abajo - arriba);
                // The background is redrawn over the swept strip from izq to the edge. The content
                // to the right of the edge shows, so the new page appears as the leaf moves left.
                if (lienzo != null) GUI.DrawTextureWithTexCoords(none, lienzo, UV(L, izq, borde, arriba, abajo));
                else GUI.DrawTexture(none, Pergamino.Pagina);
            }
            // El pliegue abierto: una zona oscura del lado del arco, V abierta a la derecha
            for (int i = 0; i < 10; i++)
            {
                // Ten strips fading outward, darkest halfway through the turn.
                float in_ = 0.22f * (1f - i / 10f) * Mathf.Sin(Mathf.PI * f);
                DiarioEscritor.DibujarRect(new Rect(borde + arco + i * 5f * s, arriba, 5f * s, abajo - arriba),
                    new Color(0.1f, 0.05f, 0.02f, in_));
            }
            if (arco > 1f)
            {
                GUI.color = new Color(0.9f * guard.r, 0.86f * guard.g, 0.8f * guard.b, guard.a);
                var arr = new Rect(borde, arriba, arco, abajo - arriba);
                if (lienzo != null)
                {
                    // La vuelta mira de reojo y al revés: el trozo del libro que le toca, espejado.
                    var u0 = UV(L, borde, borde + arco, arriba, abajo);
                    // A negative width mirrors the texture horizontally, from u0.xMax back to
                    // u0.x.
                    GUI.DrawTextureWithTexCoords(arr, lienzo, new Rect(u0.xMax, u0.y, -u0.width, u0.height));
                }
                else GUI.DrawTexture(arr, Pergamino.Pagina);
                GUI.color = guard;
                DiarioEscritor.DibujarRect(new Rect(borde - 1f * s, arriba, 2f * s, abajo - arriba),
                    new Color(0.25f, 0.15f, 0.07f, 0.35f));
                DiarioEscritor.DibujarRect(new Rect(borde + arco - 1.5f * s, arriba, 1.5f * s, abajo - arriba),
                    new Color(1f, 0.97f, 0.9f, 0.35f));
            }
            GUI.color = guard;
        }

        /// <summary>La parte del libro, en coordenadas de textura, que hay bajo un hueco de pantalla.</summary>
        private static Rect UV(Rect L, float x0, float x1, float arriba, float abajo)
        {
            // The v axis is flipped, because GUI y grows downward and texture v grows upward. The
            // bottom of the hole maps to the lower v.
            return new Rect((x0 - L.x) / L.width, 1f - (abajo - L.y) / L.height,
                (x1 - x0) / L.width, (abajo - arriba) / L.height);
        }
    }
}
