/*
 * Builds the journal's techniques page: Registrar adds a page whose draw callback is Dibujar, and
 * Dibujar writes through the shared DiarioEscritor cursor (X, Y, Ancho), first every entry of
 * Tecnicas.Todas and then every entry of Tecnicas.SoloPasivas. Known techniques show an icon or a
 * fallback sketch, their description, costs, toki mode and weapon limits; unknown ones get a faint
 * sketch plus either a rotating rumour or what is still missing. ConIcono lays text beside an icon
 * by narrowing the cursor temporarily and restoring it, and Boceto draws the sketch, using Figura
 * for the stick figure.
 */
using PRIRONOR.Core;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Sección del diario de las técnicas: las activas y las pasivas.
    /// </summary>
    public static class DiarioTecnicas
    {
        public static void Registrar()
        {
            // Orden places this page among the others; Dibujar is passed as a delegate and
            // receives the player and writer whenever the page is drawn.
            Paginas.Registrar(new DiarioPagina { Id = "tecnicas", TituloKey = "diario_tab_techniques", Orden = 31, Dibujar = Dibujar });
        }

        static void Dibujar(Player p, DiarioEscritor e)
        {
            e.Titulo(Tr.Get("diario_tab_techniques"));
            e.Parrafo(Tr.Get("diario_tech_intro"), DiarioEscritor.TintaSuave);
            // Regla de carga: se muestra una vez, no en cada técnica.
            e.Parrafo(Tr.Get("diario_tech_charge_rule", Preparadas.Max)
                + " " + Tr.Get(Preparadas.EstocadaSegunda ? "diario_tech_charge_buttons" : "diario_tech_charge_order"),
                DiarioEscritor.TintaOro, 14);

            // Las técnicas desconocidas también aparecen, sin revelarlas, para que se vea el árbol entero.
            int rumorCiclo = 0;
            foreach (var t in Tecnicas.Todas)
            {
                bool conoce = Tecnicas.Conoce(p, t);
                e.Subtitulo(conoce ? t.Nombre : t.Nombre + " · " + Tr.Get("diario_tech_unknown"),
                    conoce ? DiarioEscritor.TintaOro : DiarioEscritor.TintaSuave);

                // Unknown techniques get a null icon here, so they always fall into the sketch at
                // alpha 0.22; a known technique only reaches the sketch, at 0.9, when it has no
                // icon.
                Sprite icono = conoce ? t.Icono : null;
                if (icono == null) e.Boceto(92f, r => Boceto(r, t, conoce ? 0.9f : 0.22f, DiarioEscritor.EscalaActual));

                if (!conoce)
                {
                    // Los rumores rotan para no repetirse.
                    string fuente = rumorCiclo % 4 == 0 ? "diario_tech_rumor" : "diario_tech_rumor_" + (rumorCiclo % 4 + 1);
                    rumorCiclo++;
                    // Falta is only asked when the stored rank in the style already reaches the
                    // technique's rank; otherwise, or when Falta returns an empty string, the
                    // rumour paragraph is shown instead.
                    string falta = Estilos.StoredRank(p, t.Estilo) >= t.Rango ? Estilos.Falta(p, t.Rango) : "";
                    if (falta.Length > 0)
                    {
                        // Con rango suficiente, se muestra lo que falta.
                        e.Parrafo(Tr.Get("diario_tech_capped", Estilos.RankNames[t.Rango], falta), DiarioEscritor.TintaRoja, 14);
                    }
                    else
                    {
                        e.Parrafo(Tr.Get(fuente, Estilos.RankNames[t.Rango], Estilos.Name(t.Estilo)),
                            DiarioEscritor.TintaSuave, 14);
                    }
                    e.Espacio(6f);
                    // The continue skips the description and cost lines, which only known
                    // techniques get.
                    continue;
                }

                if (t.Icono != null) ConIcono(e, t.Icono, t.Descripcion);
                else e.Parrafo(t.Descripcion, DiarioEscritor.Tinta);
                // Obligatorio uses the "needed" wording; every other mode uses the "bonus"
                // wording, both filled with t.Toki.
                string toki = t.ModoToki == ModoToki.Obligatorio
                    ? Tr.Get("diario_tech_toki_needed", t.Toki)
                    : Tr.Get("diario_tech_toki_bonus", t.Toki);
                e.Dato(Tr.Get("diario_tech_cost"),
                    Tr.Get("diario_tech_cost_value", t.Estamina, t.Enfriamiento));
                e.Parrafo(toki, DiarioEscritor.TintaSuave, 14);
                if (t.SoloEspada)
                    e.Parrafo(Tr.Get("diario_tech_sword_only"), DiarioEscritor.TintaSuave, 14);
                e.Parrafo(Tr.Get("diario_tech_put_group", MTKeys.Packs.Value), DiarioEscritor.TintaSuave, 14);
                e.Espacio(8f);
            }

            e.Floritura();
            // Las técnicas pasivas, con su coste.
            e.Subtitulo(Tr.Get("diario_passives_title"));
            e.Parrafo(Tr.Get("diario_passives_intro"), DiarioEscritor.TintaSuave, 14);
            foreach (var t in Tecnicas.SoloPasivas)
            {
                bool conoce = Tecnicas.Conoce(p, t);
                e.Subtitulo(t.Nombre, conoce ? DiarioEscritor.TintaOro : DiarioEscritor.TintaSuave);
                // Locked passives show only the required rank and style, with no sketch and no
                // description.
                if (!conoce)
                {
                    e.Parrafo(Tr.Get("diario_passive_locked", Estilos.RankNames[t.Rango], Estilos.Name(t.Estilo)), DiarioEscritor.TintaSuave, 14);
                    e.Espacio(6f); continue;
                }
                if (t.Icono != null) ConIcono(e, t.Icono, t.Descripcion);
                else e.Parrafo(t.Descripcion, DiarioEscritor.Tinta);
                // Reutiliza la línea de postura (estamina · duración · enfriamiento).
                e.Dato(Tr.Get("diario_posture_use"),
                    Tr.Get("espada_posture_cost", t.Estamina, t.Duracion, t.Enfriamiento));
                e.Espacio(8f);
            }
        }

        // ---- helpers -------------------------------------------------------

        static readonly Color Lacre = new Color(0.62f, 0.10f, 0.08f);

        /// <summary>Icono + texto en columnas: el icono a la izquierda y el texto al lado.</summary>
        static void ConIcono(DiarioEscritor e, Sprite icono, string texto)
        {
            // Layout at s = 1: the icon is 76 square at (X+2, Y+2), and the text is indented by 92
            // and narrowed by 92. X and Ancho are restored afterwards so later entries keep the
            // full column.
            float s = DiarioEscritor.EscalaActual;
            float lado = 76f * s;
            float yTop = e.Y;
            var cell = new Rect(e.X + 2f * s, e.Y + 2f * s, lado, lado);
            // The sprite is only drawn when its cell is visible; the layout still advances either
            // way.
            if (DiarioEscritor.Visible(cell.y, cell.height)) RecortesDiario.Dibujar(cell, icono, 1f, -1.4f);
            float x0 = e.X, ancho0 = e.Ancho;
            float alto = lado + 16f * s;
            e.X += alto; e.Ancho -= alto;
            e.Parrafo(texto, DiarioEscritor.Tinta);
            e.X = x0; e.Ancho = ancho0;
            // Y ends at the lower of the text end and the icon bottom plus 10, so a one-line
            // description cannot let the next entry overlap the icon.
            e.Y = Mathf.Max(e.Y, yTop + lado + 10f * s);
        }

        static void Boceto(Rect r, DefTecnica d, float alpha, float s)
        {
            // c2 moves the ink 60% toward the technique colour darkened to 55%; for example, ink r
            // 0.2 and colour r 1.0 give 0.2 + (0.55 − 0.2) · 0.6 = 0.41.
            Color c = new Color(DiarioEscritor.Tinta.r, DiarioEscritor.Tinta.g, DiarioEscritor.Tinta.b, alpha);
            Color c2 = new Color(Mathf.Lerp(DiarioEscritor.Tinta.r, d.Color.r * 0.55f, 0.6f),
                Mathf.Lerp(DiarioEscritor.Tinta.g, d.Color.g * 0.55f, 0.6f),
                Mathf.Lerp(DiarioEscritor.Tinta.b, d.Color.b * 0.55f, 0.6f), alpha);
            // Todas las figuras llevan la misma línea del suelo y la misma estatura: comparables.
            DiarioEscritor.Trazo(new Vector2(r.x + 8f * s, r.yMax - 8f * s),
                new Vector2(r.x + r.width * 0.9f, r.yMax - 9f * s), new Color(c.r, c.g, c.b, alpha * 0.35f), 1f * s);

            // Ring techniques get a figure and an elliptical arc swept from 200° to 500°, a 300°
            // turn, and then return before any chest-level drawing.
            if (d.Forma == Forma.Anillo) // muestra visual del anillo: arco cargado + una flecha
            {
                Vector2 pies = new Vector2(r.x + r.width * 0.3f, r.yMax - 30f * s);
                Figura(pies + new Vector2(0f, 8f * s), c, s);
                Vector2 rd = new Vector2(62f * s, 22f * s);
                DiarioEscritor.Arco(pies + new Vector2(0f, 8f * s), rd, 200f, 500f, c2, 3.2f * s, 36);
                DiarioEscritor.Flecha(pies + new Vector2(rd.x * 0.2f, 8f * s + rd.y),
                    pies + new Vector2(rd.x * 0.62f, 8f * s + rd.y * 0.8f), c2, 1.6f * s, 7f * s);
                if (d.Id == Tecnica.CorteRio)
                    for (int i = 0; i < 7; i++)
                    {
                        // Seven dots at 0.9 rad steps reach 5.4 rad, spreading almost all the way
                        // around just outside the ring.
                        float aa = i * 0.9f;
                        DiarioEscritor.Arco(pies + new Vector2(Mathf.Cos(aa) * (rd.x + 12f * s),
                            8f * s + Mathf.Sin(aa) * (rd.y + 8f * s)), new Vector2(2.2f * s, 3f * s),
                            0f, 360f, c2, 1.4f * s, 8);
                    }
                return;
            }

            // La figura a la izquierda; la técnica sale a la altura del pecho.
            Vector2 axis = new Vector2(r.x + 40f * s, r.yMax - 22f * s);
            Figura(axis, c, s);
            Vector2 origin = axis + Vector2.zero;
            Vector2 chest = origin + new Vector2(6f * s, -30f * s);
            // The length is 420, 330 or 250 times s, capped at 72% of the sketch width; with width
            // 400 and s = 1 the cap is 288, so LuzLarga and Supersonica both draw at 288.
            float len = Mathf.Min(r.width * 0.72f, (d.Id == Tecnica.LuzLarga ? 420f : d.Id == Tecnica.Supersonica ? 330f : 250f) * s);
            // The arc size follows d.Ancho but is clamped to 16–48; for example, Ancho 2 gives 28.
            float arcW = Mathf.Clamp(d.Ancho * 14f, 16f, 48f) * s;
            Vector2 tip = chest + new Vector2(len, 0f);
            if (d.Id == Tecnica.LuzLarga) // hilo de luz: trazos perpendiculares a lo largo del haz
            {
                DiarioEscritor.Trazo(chest + new Vector2(20f * s, 0f), tip, c2, 3.4f * s);
                for (int i = 0; i < 9; i++)
                {
                    // Nine tick pairs start 40·s past the chest and are spaced (len − 40·s)/9
                    // apart, slanting up and down off the beam.
                    float sx = chest.x + 40f * s + i * (len - 40f * s) / 9f;
                    DiarioEscritor.Trazo(new Vector2(sx, chest.y - 6f * s), new Vector2(sx + 10f * s, chest.y - 14f * s), c2, 1f * s);
                    DiarioEscritor.Trazo(new Vector2(sx, chest.y + 6f * s), new Vector2(sx + 10f * s, chest.y + 14f * s), c2, 1f * s);
                }
            }
            else // onda menguante: arcos que se despliegan hacia la punta
            {
                for (int i = 0; i < 3; i++)
                {
                    // With t at 1/3, 2/3 and 1, the arcs move toward the tip with alpha factors
                    // 0.53, 0.77 and 1.0 and widths 2.0, 2.8 and 3.6 times s, spanning ±35% of
                    // d.Arco.
                    float t = (i + 1) / 3f;
                    Vector2 o = Vector2.Lerp(chest + new Vector2(24f * s, 0f), tip, t);
                    Color ci = new Color(c2.r, c2.g, c2.b, alpha * (0.3f + 0.7f * t));
                    DiarioEscritor.Arco(o - new Vector2(arcW * 0.55f, 0f), new Vector2(arcW * 0.6f, arcW), -d.Arco * 0.35f, d.Arco * 0.35f, ci, (1.2f + 2.4f * t) * s, 18);
                }
                // el cuerpo de onda: líneas hacia la punta del arco
                for (int i = -2; i <= 2; i++)
                {
                    float oy = chest.y + i * arcW * 0.32f;
                    // The five body lines fan out vertically, and the outer ones start 12·s or
                    // 24·s later, which tapers the wave at its root.
                    float ox = chest.x + 30f * s + Mathf.Abs(i) * 12 * s;
                    DiarioEscritor.Trazo(new Vector2(ox, oy), new Vector2(Mathf.Lerp(ox, tip.x - arcW, 0.8f), oy), new Color(c2.r, c2.g, c2.b, alpha * 0.35f), 1f * s);
                }
                if (d.Id == Tecnica.Supersonica)
                    DiarioEscritor.Arco(chest + new Vector2(30f * s, 0f), new Vector2(6f * s, 18f * s), 0f, 360f, c2, 1.3f * s, 20);
            }
        }

        /// <summary>Figura de palotes con la espada tendida hacia delante.</summary>
        static void Figura(Vector2 pies, Color c, float s)
        {
            // Builds upward from the feet: hip 14·s above, shoulder 22·s above that, then head,
            // legs, a forward arm, and a 22·s blade angled up from the hand.
            Vector2 cadera = pies + new Vector2(0f, -14f * s);
            Vector2 hombro = cadera + new Vector2(2f * s, -22f * s);
            DiarioEscritor.Arco(hombro + new Vector2(1f * s, -7f * s), new Vector2(5f * s, 5f * s), 0f, 360f, c, 1.6f * s, 14);
            DiarioEscritor.Trazo(hombro, cadera, c, 2f * s);
            DiarioEscritor.Trazo(cadera, pies + new Vector2(-9f * s, 14f * s), c, 1.8f * s);
            DiarioEscritor.Trazo(cadera, pies + new Vector2(10f * s, 14f * s), c, 1.8f * s);
            Vector2 mano = hombro + new Vector2(16f * s, 6f * s);
            DiarioEscritor.Trazo(hombro + new Vector2(0f, 3f * s), mano, c, 1.8f * s);
            DiarioEscritor.Trazo(mano, mano + new Vector2(22f * s, -10f * s), c, 2.4f * s);
        }

    }
}
