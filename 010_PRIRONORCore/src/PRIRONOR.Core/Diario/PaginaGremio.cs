/*
 * Draws the guild page of the journal through a DiarioEscritor. Non-members see only a join hint.
 * Members see the next-rank goal, a seal sketch of their current rank, a progress bar,
 * contribution counts, the rank ladder and any extra sections registered in ExtrasDiario. Values
 * come from Gremio and its optional provider, which can override the own-contribution label, the
 * hint and the requirement unit. SelloRango draws inside the area that Boceto hands it, using the
 * journal's current scale.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Core.Vfx;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Especialidades;
using PRIRONOR.Core.I18n;

namespace PRIRONOR.Core.Diario
{
    /// <summary>Pestaña "Gremio": rango actual, progreso, aportes y escalera de rangos.</summary>
    public static class PaginaGremio
    {
        /// <summary>
        /// There is one tint per rank index. SelloRango clamps the index, so ranks past the end of
        /// the array reuse the last colour.
        /// </summary>
        private static readonly Color[] Metal = {
            new Color(0.55f, 0.36f, 0.18f),
            new Color(0.80f, 0.42f, 0.22f),
            new Color(0.72f, 0.50f, 0.22f),
            new Color(0.55f, 0.55f, 0.58f),
            new Color(0.78f, 0.80f, 0.85f),
            new Color(0.95f, 0.75f, 0.25f),
            new Color(1.00f, 0.55f, 0.30f)
        };

        public static void Dibujar(Player p, DiarioEscritor e)
        {
            e.Titulo(Tr.Get("diario_tab_guild"));
            if (!Gremio.Miembro(p))
            {
                e.Parrafo(Tr.Get(Gremio.HayProveedor ? "core_guild_join_hint" : "core_guild_no_mod"),
                    color: DiarioEscritor.TintaSuave);
                return;
            }
            int rango = Gremio.Rango(p), avance = Gremio.Avance(p);
            // nec[r] is treated as the cumulative progress needed for rank r; rank 6 is handled as
            // the top, so the goal and bar are only drawn below it.
            int[] nec = Gremio.Necesario();

            // Meta del siguiente rango: avance pendiente o jefe por derrotar.
            if (rango < 6)
            {
                string bossNext = Gremio.JefeDeRango(rango + 1);
                // While progress is short of the next threshold, the goal shows the count. Once it
                // is met, the remaining goal is that rank's boss.
                string metaLine = avance < nec[rango + 1]
                    ? Tr.Get("diario_goal_guild_progress", Gremio.Ranks[rango + 1], avance, nec[rango + 1])
                    : Tr.Get("diario_goal_guild_boss", Gremio.Ranks[rango + 1], Tr.Localize(EventosCore.NombreJefe(bossNext)));
                e.Meta(metaLine);
            }

            // Sello + título + barra. El sello es la insignia del rango actual del jugador.
            int rangoSeal = rango;
            e.Boceto(250f, area => SelloRango(area, rangoSeal));
            e.Parrafo(Tr.Get("diario_guild_rank", Gremio.Ranks[rango]), color: DiarioEscritor.TintaOro, size: 20);
            string tot = avance.ToString(CultureInfo.InvariantCulture);
            if (rango < 6)
            {
                int i = nec[rango], j2 = nec[rango + 1];
                // This is the fraction within the current rank's band. For example, nec 100 and
                // 250 with avance 175 give 0.5. Equal thresholds show a full bar.
                float pr = j2 > i ? (avance - i) / (float)(j2 - i) : 1;
                e.Progreso(Tr.Get("diario_guild_progress"), pr,
                    tot + " / " + j2.ToString(CultureInfo.InvariantCulture), DiarioEscritor.TintaOro);
            }
            else e.Dato(Tr.Get("diario_guild_progress"), tot);

            var prov = Gremio.Proveedor;
            // Las misiones del gremio van antes que los aportes.
            DibujarExtras(ExtrasDiario.GremioMisiones, "diario.gremio.misiones.", p, e);
            if (prov != null && !string.IsNullOrEmpty(prov.PropiosKey))
                e.Dato(Tr.Get(prov.PropiosKey), Gremio.Propios(p).ToString(CultureInfo.InvariantCulture));
            int kills = Gremio.Kills(p), hz = Gremio.Hazanas(p);
            // Each count is shown with its contribution in brackets, computed by
            // GremioRules.Aporte with the matching weight.
            e.Dato(Tr.Get("diario_guild_kills"), kills.ToString(CultureInfo.InvariantCulture) + "  (+" + GremioRules.Aporte(kills, Gremio.PesoBaja).ToString(CultureInfo.InvariantCulture) + ")");
            e.Dato(Tr.Get("diario_guild_feats"), hz.ToString(CultureInfo.InvariantCulture) + "  (+" + GremioRules.Aporte(hz, Gremio.PesoHazana).ToString(CultureInfo.InvariantCulture) + ")");
            // La pista del proveedor; si no hay, las dos genéricas de Gremio.
            if (prov != null && !string.IsNullOrEmpty(prov.PistaKey)) e.Parrafo(Tr.Get(prov.PistaKey), color: DiarioEscritor.TintaSuave, size: 14);
            else
            {
                e.Parrafo(Tr.Get("diario_guild_kills_hint"), color: DiarioEscritor.TintaSuave, size: 14);
                e.Parrafo(Tr.Get("diario_guild_feats_hint"), color: DiarioEscritor.TintaSuave, size: 14);
            }
            float dis = Gremio.Discount(p);
            // The discount fraction is shown as a whole percent, so 0.15 becomes "15 %". It is
            // hidden when zero.
            if (dis > 0) e.Dato(Tr.Get("diario_guild_discount"), (dis * 100).ToString("0", CultureInfo.InvariantCulture) + " %");

            // Escalera.
            e.Subtitulo(Tr.Get("diario_guild_ladder"));
            // The ladder starts at rank 1, so rank 0 gets no row.
            for (int r = 1; r < Gremio.Ranks.Length; r++)
            {
                string boss = Gremio.JefeDeRango(r);
                string reqUnit = prov != null && !string.IsNullOrEmpty(prov.UnidadKey) ? prov.UnidadKey : "diario_guild_req_kills";
                // The count requirement is omitted for rank 6 and above when its threshold is no
                // higher than the previous one. A boss-only top rank then shows just the boss.
                string req = r < 6 || nec[r] > nec[r - 1] ? Tr.Get(reqUnit, nec[r]) : "";
                if (!string.IsNullOrEmpty(boss)) req += (req.Length > 0 ? " + " : "") + Tr.Localize(EventosCore.NombreJefe(boss));
                e.Dato((r <= rango ? "✓ " : "") + Gremio.Ranks[r], req, r <= rango ? DiarioEscritor.TintaOro : DiarioEscritor.TintaSuave);
            }
            DibujarExtras(ExtrasDiario.Gremio, "diario.gremio.", p, e);
        }

        /// <summary>
        /// Each extra drawer runs in its own try, so one failing extension does not stop the others
        /// or the page. Errors go to AvisoUnaVez, keyed by the prefix plus the index.
        /// </summary>
        private static void DibujarExtras(List<Action<Player, DiarioEscritor>> extras, string aviso, Player p, DiarioEscritor e)
        {
            for (int i = 0; i < extras.Count; i++)
            {
                try { extras[i](p, e); }
                catch (Exception ex) { AvisoUnaVez.Log(aviso + i, ex); }
            }
        }

        private static void SelloRango(Rect area, int rango)
        {
            // Every size scales with EscalaActual. At scale 1 the seal is 150 units across, with
            // its top 8 units below the area's top.
            float e = DiarioEscritor.EscalaActual;
            float d = 150 * e;
            float cx = area.center.x;
            float cy = area.y + 8 * e + d / 2;
            // Halo del color del metal del rango, con latido, detrás del sello.
            var old = GUI.color;
            Color metal = Metal[Mathf.Clamp(rango, 0, Metal.Length - 1)];
            // The halo's alpha multiplier swings between 0.7 and 1.0. It uses unscaled time, so it
            // keeps pulsing when Time.timeScale is zero.
            float latido = 0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 1.6f);
            GUI.color = new Color(metal.r, metal.g, metal.b, 0.38f * latido * old.a);
            GUI.DrawTexture(new Rect(cx - d * 0.78f, cy - d * 0.78f, d * 1.56f, d * 1.56f), Texturas.Punto());
            GUI.color = old;
            DiarioEscritor.Arco(new Vector2(cx, cy), new Vector2(d * 0.6f, d * 0.6f), 0, 360,
                DiarioEscritor.TintaOro, 1.6f * e, 48);
            DiarioEscritor.Arco(new Vector2(cx, cy), new Vector2(d * 0.64f, d * 0.64f), 0, 360,
                new Color(0.55f, 0.36f, 0.05f, 0.45f), 1 * e, 48);
            // Símbolo del rango en el sello; si no hay icono, queda el anillo.
            var rankIcon = Arte.Icono("gremio_" + Gremio.Ranks[rango]);
            // Without an icon, only the two rings remain.
            if (rankIcon != null) MTGui.Icon(new Rect(cx - d / 2, cy - d / 2, d, d), rankIcon, 1f);
            // Sello rojo en la esquina inferior derecha del sello.
            float sz = 52 * e;
            DiarioEscritor.Sello(new Rect(cx + d * 0.24f, cy + d * 0.2f, sz, sz),
                Gremio.Ranks[rango], DiarioEscritor.TintaRoja, e);
            // Escalera completa abajo: rangos alcanzados, el siguiente y el resto.
            int nR = Gremio.Ranks.Length;
            float iconSz = 34 * e;
            // Spacing is capped at 54 units and shrinks to fit the width. For example, 7 ranks at
            // scale 1 in a 250-wide area give (250 − 34) / 6 = 36.
            float step = Mathf.Min(54f * e, (area.width - iconSz) / (nR - 1));
            // This centres the row of icons under the seal.
            float x0 = cx - step * (nR - 1) / 2f;
            float ly = area.yMax - iconSz - 18 * e;
            for (int r = 0; r < nR; r++)
            {
                float px = x0 + r * step;
                var sp = Arte.Icono("gremio_" + Gremio.Ranks[r]);
                // Reached ranks are opaque, the next one is half-faded and the rest are faint.
                float alpha = r <= rango ? 1f : r == rango + 1 ? 0.55f : 0.22f;
                if (sp != null) MTGui.Icon(new Rect(px - iconSz / 2, ly, iconSz, iconSz), sp, alpha);
                // Anillo rojo en el rango actual, dorado en el siguiente.
                if (r == rango) DiarioEscritor.Arco(new Vector2(px, ly + iconSz / 2), new Vector2(iconSz * .62f, iconSz * .62f), 0, 360,
                    DiarioEscritor.TintaRoja, 1.6f * e, 32);
                else if (r == rango + 1) DiarioEscritor.Arco(new Vector2(px, ly + iconSz / 2), new Vector2(iconSz * .62f, iconSz * .62f), 0, 360,
                    DiarioEscritor.TintaOro, 1 * e, 32);
                var nst = DiarioEscritor.Estilo(12, r <= rango ? DiarioEscritor.Tinta : DiarioEscritor.TintaSuave,
                    TextAnchor.UpperCenter, bold: r == rango);
                GUI.Label(new Rect(px - 15 * e, ly + iconSz + 1 * e, 30 * e, 16 * e), Gremio.Ranks[r], nst);
                // Connectors run between neighbouring icons. A segment is darker only when both of
                // its ends are reached (r < rango).
                if (r < nR - 1)
                    DiarioEscritor.DibujarRect(new Rect(px + iconSz * .66f, ly + iconSz / 2, step - iconSz * 1.32f, 1 * e),
                        new Color(0.320f, 0.230f, 0.140f, r < rango ? .6f : .2f));
            }
        }
    }
}
