/*
 * Draws the journal page where the player picks one of five Path levels and one of three Path
 * affinities. In each case a click marks a pending choice, and a confirm button applies it through
 * Ritmo.Elegir or CaminoAfinidad.Elegir and writes it to the chronicle. The pending choices live
 * in static fields, so they carry over from one IMGUI event to the next and are cleared as soon as
 * they stop being valid. PreguntaCamino opens the journal on this page once, after the local
 * player has been alive for a few seconds.
 */
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Core.Diario
{
    // El Camino: los cinco sellos. Elegir uno pide una segunda pulsación y queda
    // anotado en la crónica. Debajo va la afinidad del Camino.
    public static class PaginaCamino
    {
        public const string Id = "camino";
        /// <summary>
        /// 0 means nothing pending; 1 to 5 is a seal awaiting confirmation, kept across frames
        /// because it is static.
        /// </summary>
        private static int _pendiente; // sello tocado a la espera de la doble pulsación

        public static void Registrar()
        {
            Paginas.Registrar(new DiarioPagina
            {
                Id = Id, TituloKey = "diario_tab_path", Orden = 5, Dibujar = Dibujar
            });
        }

        /// <summary>
        /// Path names come from keys numbered 1 to 5, matching the seal numbers; affinity names use
        /// the enum's integer value.
        /// </summary>
        public static string Nombre(int n) => global::PRIRONOR.Core.I18n.Tr.Get("diario_path_name_"+n);
        public static string NombreAfinidad(AfinidadCamino af) => global::PRIRONOR.Core.I18n.Tr.Get("diario_affinity_name_"+(int)af);

        private static void Dibujar(Player p, DiarioEscritor e)
        {
            float s = DiarioEscritor.EscalaActual;
            int lvl = Ritmo.Nivel(p);
            int permitido = Ritmo.Permitido;
            bool pasado = Ritmo.PuedeCambiar(p);
            // Drops a pending seal that no longer makes sense: it is now the current level, it is
            // above what Ritmo allows, or a change is not possible right now. For example, if seal
            // 4 was pending and the allowed level drops to 3, the confirmation disappears.
            if (_pendiente != 0 && (_pendiente == lvl || _pendiente > permitido || !pasado)) _pendiente = 0;

            e.Titulo(global::PRIRONOR.Core.I18n.Tr.Get("diario_tab_path"));
            e.Parrafo(global::PRIRONOR.Core.I18n.Tr.Get("diario_path_question"), DiarioEscritor.TintaOro, 18);
            e.Parrafo(global::PRIRONOR.Core.I18n.Tr.Get("diario_path_intro"), DiarioEscritor.TintaSuave);
            e.Espacio(10f);

            // Los cinco sellos. Sin permiso o estando ya puesto, no responden.
            float sello = 58f * s;
            // Spreads five seals across the width with four equal gaps; with Ancho 400 and scale
            // 1, (400 - 5 × 58) / 4 = 27.5 per gap.
            float hueco = (e.Ancho - sello * 5f) / 4f;
            float y = e.Y;
            for (int n = 1; n <= 5; n++)
            {
                var r = new Rect(e.X + (n - 1) * (sello + hueco), y, sello, sello);
                bool cerrado = n > permitido;
                bool puesto = n == lvl;
                bool pidiendo = n == _pendiente;
                // The click is tested before the repaint filter below so that input events are
                // handled. Locked seals and the current one ignore clicks, and a click while a
                // change is not possible shows a message instead of setting a pending seal.
                if (e.Pulsado(r) && !cerrado && n != lvl)
                {
                    if (pasado) _pendiente = n;
                    else p.Message(MessageHud.MessageType.TopLeft, global::PRIRONOR.Core.I18n.Tr.Get("diario_path_wait"));
                }
                // From here on the loop only draws, and only on Repaint events for seals whose
                // rect, plus room for the name under it, is in view.
                if (Event.current.type != EventType.Repaint || !DiarioEscritor.Visible(r.y, r.height + 24f * s)) continue;

                // Current, pending and hovered open seals draw at full size; the rest shrink to
                // 86% around the same centre, while the click area r keeps its full size.
                float escala = puesto || pidiendo || (!cerrado && DiarioEscritor.Encima(r)) ? 1f : 0.86f;
                var c = new Rect(r.center.x - sello * escala / 2f, r.center.y - sello * escala / 2f,
                                 sello * escala, sello * escala);
                // The pending seal gets a colour 35% of the way from the full seal red toward the
                // dull one; locked seals are also made translucent.
                var color = puesto ? Lacre : pidiendo ? Color.Lerp(Lacre, LacreApagado, 0.35f) : LacreApagado;
                if (cerrado) color.a = 0.35f;
                DiarioEscritor.Sello(c, "×" + n, color, s);
                if (cerrado)
                {
                    var tin = DiarioEscritor.Tinta;
                    DiarioEscritor.Trazo(new Vector2(r.x + 6 * s, r.y + 6 * s), new Vector2(r.xMax - 6 * s, r.yMax - 6 * s), tin, 2f * s);
                    DiarioEscritor.Trazo(new Vector2(r.xMax - 6 * s, r.y + 6 * s), new Vector2(r.x + 6 * s, r.yMax - 6 * s), tin, 2f * s);
                }
                GUI.Label(new Rect(r.x - hueco / 2f, r.yMax + 4f * s, sello + hueco, 20f * s), Nombre(n),
                          DiarioEscritor.Estilo(13, puesto ? DiarioEscritor.TintaRoja : DiarioEscritor.TintaSuave,
                              TextAnchor.UpperCenter, bold: puesto));
            }
            // The seals are placed with fixed rects, not through the writer's flow, so Y is
            // advanced by hand past the seals and their names.
            e.Y = y + sello + 30f * s;

            // El cuerpo del Camino al que señala (el por confirmar, si lo hay).
            int foco = _pendiente != 0 ? _pendiente : lvl;
            e.Subtitulo(Nombre(foco) + " · ×" + foco);
            e.Parrafo("• "+global::PRIRONOR.Core.I18n.Tr.Get("diario_path_growth", RitmoRules.Crecimiento(foco)), DiarioEscritor.Tinta);
            e.Parrafo("• "+global::PRIRONOR.Core.I18n.Tr.Get("diario_path_comfort", RitmoRules.Comodidad(foco)), DiarioEscritor.Tinta);
            e.Parrafo("• "+global::PRIRONOR.Core.I18n.Tr.Get("diario_path_power", RitmoRules.Poder(foco)), DiarioEscritor.Tinta);
            e.Parrafo("• "+global::PRIRONOR.Core.I18n.Tr.Get("diario_path_limits"), DiarioEscritor.TintaSuave);

            // Confirmación: el segundo toque, escrito y hecho.
            if (_pendiente != 0)
            {
                e.Espacio(8f);
                e.Parrafo(global::PRIRONOR.Core.I18n.Tr.Get("diario_path_confirm", Nombre(_pendiente)), DiarioEscritor.TintaRoja, 16);
                float ancho = 150f * s, alto = 34f * s;
                float fila = e.Y;
                if (Boton(e, new Rect(e.X, fila, ancho, alto), global::PRIRONOR.Core.I18n.Tr.Get("diario_path_yes"), s))
                {
                    // Pending is cleared before calling Ritmo.Elegir, so a refused change also
                    // closes the confirmation; the chronicle entry and the centre message only
                    // happen when Elegir returns true.
                    int nuevo = _pendiente;
                    _pendiente = 0;
                    if (Ritmo.Elegir(p, nuevo))
                    {
                        Cronica.Anotar(p, "cronica_path", "@diario_path_name_" + nuevo);
                        p.Message(MessageHud.MessageType.Center, global::PRIRONOR.Core.I18n.Tr.Get("diario_path_changed", Nombre(nuevo)));
                    }
                }
                if (Boton(e, new Rect(e.X + ancho + 16f * s, fila, ancho, alto), global::PRIRONOR.Core.I18n.Tr.Get("diario_path_no"), s))
                    _pendiente = 0;
                e.Y = fila + alto + 8f * s;
            }

            e.Espacio(10f);
            // The locked note appears only while fewer than all five levels are allowed; the wait
            // note repeats the message that a blocked click shows.
            if (permitido < 5)
                e.Parrafo(global::PRIRONOR.Core.I18n.Tr.Get("diario_path_locked", permitido), DiarioEscritor.TintaSuave, 14);
            if (!pasado)
                e.Parrafo(global::PRIRONOR.Core.I18n.Tr.Get("diario_path_wait"), DiarioEscritor.TintaSuave, 14);

            // ------ Afinidad de Camino ------
            e.Espacio(14f); var raya = DiarioEscritor.Tinta; DiarioEscritor.Trazo(new Vector2(e.X, e.Y), new Vector2(e.X + e.Ancho, e.Y), new Color(raya.r, raya.g, raya.b, 0.25f), 1f * s);
            e.Espacio(10f);
            e.Subtitulo(global::PRIRONOR.Core.I18n.Tr.Get("diario_affinity_title"));
            e.Parrafo(global::PRIRONOR.Core.I18n.Tr.Get("diario_affinity_intro"), DiarioEscritor.TintaSuave);
            e.Espacio(8f);

            var actual = CaminoAfinidad.Obtener(p);
            // A pending affinity that now matches the current one is cleared; -1 means none.
            if (_afinidadPendiente >= 0 && _afinidadPendiente == (int)actual) _afinidadPendiente = -1;

            // Selector de tres botones pulsables.
            float gap = 8f * s;
            // Three buttons share the width with two gaps; with Ancho 400 and scale 1, (400 - 16)
            // / 3 = 128 each.
            float bw = (e.Ancho - gap * 2f) / 3f;
            float bh = 38f * s;
            float by = e.Y;
            for (int i = 0; i <= 2; i++)
            {
                var af = (AfinidadCamino)i;
                var r = new Rect(e.X + i * (bw + gap), by, bw, bh);
                bool puesta = af == actual;
                bool pendiente = _afinidadPendiente == i;
                // Clicking the affinity already in place cancels any pending one, and clicking
                // another marks it pending. No lock or wait check is made here; whether the change
                // is accepted is left to CaminoAfinidad.Elegir.
                if (e.Pulsado(r)) { if (!puesta) _afinidadPendiente = i; else _afinidadPendiente = -1; }
                if (Event.current.type == EventType.Repaint && DiarioEscritor.Visible(r.y, r.height))
                {
                    bool enc = DiarioEscritor.Encima(r);
                    var fondo = puesta ? new Color(0.62f,0.10f,0.08f,0.18f)
                              : pendiente ? new Color(0.55f,0.36f,0.05f,0.15f)
                              : new Color(0.25f,0.14f,0.065f, enc ? 0.12f : 0.05f);
                    DiarioEscritor.DibujarRect(r, fondo);
                    var marco = puesta ? Lacre : pendiente ? DiarioEscritor.TintaOro
                              : new Color(DiarioEscritor.Tinta.r, DiarioEscritor.Tinta.g, DiarioEscritor.Tinta.b, enc?0.8f:0.40f);
                    DiarioEscritor.Trazo(new Vector2(r.x,r.y),new Vector2(r.xMax,r.y),marco,1.2f*s);
                    DiarioEscritor.Trazo(new Vector2(r.xMax,r.y),new Vector2(r.xMax,r.yMax),marco,1.2f*s);
                    DiarioEscritor.Trazo(new Vector2(r.xMax,r.yMax),new Vector2(r.x,r.yMax),marco,1.2f*s);
                    DiarioEscritor.Trazo(new Vector2(r.x,r.yMax),new Vector2(r.x,r.y),marco,1.2f*s);
                    string txt = (puesta ? "✦ " : "") + NombreAfinidad(af);
                    GUI.Label(r, txt, DiarioEscritor.Estilo(13, puesta ? DiarioEscritor.TintaRoja : pendiente ? DiarioEscritor.TintaOro : DiarioEscritor.Tinta, TextAnchor.MiddleCenter, puesta||pendiente));
                }
            }
            e.Y = by + bh + 12f * s;

            // Cuerpo del Camino de Afinidad seleccionado (pendiente o actual).
            var mostrar = _afinidadPendiente >= 0 ? (AfinidadCamino)_afinidadPendiente : actual;
            e.Subtitulo(NombreAfinidad(mostrar));
            // Descripción, beneficio y restricción, cada una en su línea.
            e.Parrafo("• "+global::PRIRONOR.Core.I18n.Tr.Get("diario_affinity_desc_"+(int)mostrar), DiarioEscritor.Tinta);
            e.Parrafo("• "+global::PRIRONOR.Core.I18n.Tr.Get("diario_affinity_benefit_"+(int)mostrar), DiarioEscritor.Tinta);
            e.Parrafo("• "+global::PRIRONOR.Core.I18n.Tr.Get("diario_affinity_restriction_"+(int)mostrar), DiarioEscritor.TintaSuave);

            if (_afinidadPendiente >= 0 && _afinidadPendiente != (int)actual)
            {
                e.Espacio(8f);
                e.Parrafo(global::PRIRONOR.Core.I18n.Tr.Get("diario_affinity_confirm", NombreAfinidad((AfinidadCamino)_afinidadPendiente)), DiarioEscritor.TintaRoja, 16);
                float fw = 150f*s, fh = 34f*s, fy = e.Y;
                if (Boton(e, new Rect(e.X, fy, fw, fh), global::PRIRONOR.Core.I18n.Tr.Get("diario_affinity_yes"), s))
                {
                    // Cleared before Elegir, as with the Path, so the confirmation closes whether
                    // or not the change is accepted.
                    var nuevo = (AfinidadCamino)_afinidadPendiente;
                    _afinidadPendiente = -1;
                    if (CaminoAfinidad.Elegir(p, nuevo))
                    { Cronica.Anotar(p, "cronica_affinity", "@diario_affinity_name_" + (int)nuevo); p.Message(MessageHud.MessageType.Center, global::PRIRONOR.Core.I18n.Tr.Get("diario_affinity_changed", NombreAfinidad(nuevo))); }
                }
                if (Boton(e, new Rect(e.X + fw + 16f*s, fy, fw, fh), global::PRIRONOR.Core.I18n.Tr.Get("diario_affinity_no"), s))
                    _afinidadPendiente = -1;
                e.Y = fy + fh + 8f*s;
            }
        }

        // Botón de página: rectángulo ornamental con texto.
        private static bool Boton(DiarioEscritor e, Rect r, string texto, float s)
        {
            // The click is read on every event, while drawing happens only on Repaint when the
            // rect is visible, so the same call handles input in one pass and painting in another.
            bool clic = e.Pulsado(r);
            if (Event.current.type == EventType.Repaint && DiarioEscritor.Visible(r.y, r.height))
            {
                bool enc = DiarioEscritor.Encima(r);
                DiarioEscritor.DibujarRect(r, new Color(0.25f, 0.14f, 0.065f, enc ? 0.18f : 0.07f));
                var m = new Color(DiarioEscritor.Tinta.r, DiarioEscritor.Tinta.g, DiarioEscritor.Tinta.b, enc ? 0.9f : 0.5f);
                DiarioEscritor.Trazo(new Vector2(r.x, r.y), new Vector2(r.xMax, r.y), m, 1.2f * s);
                DiarioEscritor.Trazo(new Vector2(r.xMax, r.y), new Vector2(r.xMax, r.yMax), m, 1.2f * s);
                DiarioEscritor.Trazo(new Vector2(r.xMax, r.yMax), new Vector2(r.x, r.yMax), m, 1.2f * s);
                DiarioEscritor.Trazo(new Vector2(r.x, r.yMax), new Vector2(r.x, r.y), m, 1.2f * s);
                GUI.Label(r, texto, DiarioEscritor.Estilo(15, DiarioEscritor.Tinta, TextAnchor.MiddleCenter, bold: true));
            }
            return clic;
        }

        private static readonly Color Lacre = new Color(0.62f, 0.10f, 0.08f);
        private static readonly Color LacreApagado = new Color(0.45f, 0.33f, 0.22f);
        /// <summary>
        /// Static like _pendiente, so the pending affinity persists between draws.
        /// </summary>
        static int _afinidadPendiente = -1; // -1 = sin cambio pendiente; 0-2 = afinidad tocada esperando confirmación
    }

    // Abre el libro en la página del Camino una sola vez, unos segundos después
    // de que el jugador esté vivo en el mundo, si aún no se le ha preguntado.
    public class PreguntaCamino : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Countdown that limits the checks in Update to one every half second.
        /// </summary>
        float _revisar;
        /// <summary>
        /// Static, so once the page has been opened, no instance opens it again for the rest of the
        /// process.
        /// </summary>
        static bool _abiertoEstaSesion;

        void Update()
        {
            _revisar -= Time.deltaTime;
            if (_revisar > 0f) return;
            _revisar = 0.5f;
            var p = Player.m_localPlayer;
            // A missing, dead or already-asked player, or an opening already done this session,
            // resets the alive timer, so the four seconds must be continuous.
            if (p == null || p.IsDead() || Ritmo.Preguntado(p) || _abiertoEstaSesion) { _vivoDesde = -1f; return; }
            // The first check with a live player only records the time.
            if (_vivoDesde < 0f) { _vivoDesde = Time.time; return; }
            if (Time.time - _vivoDesde < 4f) return; // que cargue el HUD y el inventario
            // The player is marked as asked only if AbrirEn reports that the book opened;
            // otherwise the next half-second check tries again.
            if (DiarioVentana.AbrirEn(PaginaCamino.Id)) { Ritmo.MarcarPreguntado(p); _abiertoEstaSesion = true; }
        }
        float _vivoDesde = -1f;
    }
}
