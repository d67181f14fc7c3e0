/*
 * Adds the studies page to the journal, extra sections to the body page, and text notes for this
 * module's recipes. Registrar hooks Dibujar and ExtrasCuerpo into the core journal and stores note
 * lambdas keyed by drop prefab name; those lambdas receive the player when a note is shown.
 * Dibujar prints a goal, counts and the rune plate, then lists each school's spells, hiding
 * unknown ones behind a hint from Pista. MetaMagia picks the school closest to its next rank and
 * describes what still blocks it. EscaleraGuardianes draws a centred icon row from the Guardianes
 * table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PRIRONOR.Core;
using PRIRONOR.Core.Diario;
using UnityEngine;
using I18n = PRIRONOR.Core.I18n.Tr;

namespace PRIRONOR.Magia
{
    // Pestaña "Estudios": los hechizos (conocidos brillan; los de fuera, por pista) y la escalera de
    // guardianes.
    public static class DiarioEstudios
    {
        public static void Registrar()
        {
            Paginas.Registrar(new DiarioPagina { Id = "estudios", TituloKey = "diario_tab_studies", Orden = 25, Dibujar = Dibujar });
            // Appended, so these sections are drawn after any body extras registered earlier.
            ExtrasDiario.Cuerpo.Add(ExtrasCuerpo);

            // Lambdas that ignore the player return fixed text; the scroll notes use the player,
            // so they show current knowledge and mana cost when displayed.
            ExtrasDiario.NotasReceta["MT_ArmaduraMk1"] = _ => I18n.Get("diario_mk1_note_armor");
            ExtrasDiario.NotasReceta["MT_CanonMk1"] = _ => I18n.Get("diario_mk1_note_cannon");
            ExtrasDiario.NotasReceta["MT_EscudoMk1"] = _ => I18n.Get("diario_mk1_note_shield");
            ExtrasDiario.NotasReceta["MT_PapelPergamino"] = _ => I18n.Get("diario_note_paper");
            ExtrasDiario.NotasReceta["MT_TintaMagica"] = _ => I18n.Get("diario_note_ink");
            ExtrasDiario.NotasReceta["MT_PergaminoCuracion"] = p => I18n.Get("diario_kind_consumable") + "\n" + NotaPergamino(p, "curar", "diario_note_scroll_heal");
            ExtrasDiario.NotasReceta["MT_PergaminoDesintoxicacion"] = p => I18n.Get("diario_kind_consumable") + "\n" + NotaPergamino(p, "antidoto", "diario_note_scroll_detox");
            ExtrasDiario.NotasReceta["MT_PergaminoEstamina"] = p => I18n.Get("diario_kind_consumable") + "\n" + NotaPergamino(p, "curar", "diario_note_scroll_stamina");
            // The gravity scroll note is only its kind line, with no write check or mana line.
            ExtrasDiario.NotasReceta["MT_PergaminoGravedad"] = _ => I18n.Get("diario_kind_knowledge");
        }

        // Nota de un pergamino consumible: su efecto, si sabes escribirlo y cuánto maná cuesta.
        static string NotaPergamino(Player p, string hechizo, string efectoKey)
        {
            // If the id is not in the spell book, the raw id becomes the display name and Costo
            // receives a null spell.
            var sp = SpellBook.All.Find(x => x.Id == hechizo);
            var nombre = sp != null ? sp.Name : hechizo;
            var linea = I18n.Get(Pergaminos.Knows(p, hechizo) ? "diario_note_scroll_can_write" : "diario_note_scroll_need", nombre);
            // Cost is rounded up for display, so 12.2 mana shows as 13.
            return I18n.Get(efectoKey) + "\n" + linea + "\n" + I18n.Get("diario_note_scroll_mana", Mathf.CeilToInt(PergaminoConsumibleEscribirPatch.Costo(p, sp)));
        }

        public static void EscaleraGuardianes(Player p, DiarioEscritor e)
        {
            var esc = PRIRONOR.Core.Diario.DiarioEscritor.EscalaActual;
            // Sizes scale with the journal; at scale 1.5 icons are 84 wide with a 15 gap.
            float tam = 56f * esc, gap = 10f * esc;
            // Four guardians at scale 1 span 4·56 + 3·10 = 254, centred inside the page width.
            var n = Guardianes.Length; float width = n * tam + (n - 1) * gap;
            float x = e.X + (e.Ancho - width) / 2f;
            // Icons are drawn only when the row is visible, but Y still advances afterwards, so
            // the text below stays in place.
            if (PRIRONOR.Core.Diario.DiarioEscritor.Visible(e.Y, tam))
                foreach (var g in Guardianes)
                {
                    var caido = Escuelas.Defeated(p, g[0]);
                    // Defeated guardians draw at full opacity, the rest at 30%.
                    RecortesDiario.Dibujar(new Rect(x, e.Y, tam, tam), MTMagiaPlugin.Icon(g[1]), caido ? 1f : 0.30f, -1.4f);
                    x += tam + gap;
                }
            e.Y += tam + 4f * esc;
            e.Parrafo(I18n.Get("diario_guardians_hint"), DiarioEscritor.TintaSuave, 13);
        }

        // "Estás a 3 lanzamientos de dominar Agua V". Siempre una meta: o la que queda, o la siguiente.
        public static string MetaMagia(Player p)
        {
            // The winner is the school with the highest ratio of casts since its current rank to
            // casts needed for the next one.
            Escuela? mejor = null;
            float mejorProgreso = -1f;
            foreach (var e in Escuelas.All)
            {
                var r = Escuelas.Rank(p, e);
                // Rank 6 or higher has no next goal, so that school is skipped.
                if (r >= 6) continue;
                // A rango 0 solo cuenta la escuela de la que ya conoces algún hechizo.
                if (r == 0 && !SpellBook.All.Any(s => s.School == e && Pergaminos.Knows(p, s.Id))) continue;
                var casts = MagiaLogros.CastsDesde(p, e, r);
                // 12 casts of 20 needed gives 0.6; the floor of 1 avoids division by zero, and the
                // strict comparison keeps the earlier school on ties.
                float progreso = casts / Mathf.Max(1f, MagiaLogros.Needed[r + 1]);
                if (progreso > mejorProgreso) { mejorProgreso = progreso; mejor = e; }
            }
            // Null when no school qualifies; the fallback depends on whether magic is awakened.
            if (mejor == null)
                return I18n.Get(Aprendizaje.MagiaDespierta(p) ? "diario_goal_magic_first" : "diario_goal_magic_awaken");

            var esc = mejor.Value;
            int rank = Escuelas.Rank(p, esc), objetivo = MagiaLogros.Needed[rank + 1];
            int hechas = (int)MagiaLogros.CastsDesde(p, esc, rank);
            // Called only for its out value: which requirement currently holds the rank back.
            Escuelas.RankFromLevel(p, esc, out var falta);
            var que =
                falta == RangoRules.Falta.Reserva ? I18n.Get("diario_goal_magic_reserve", RangoRules.Reserva[rank + 1])
                : falta == RangoRules.Falta.Jefe ? I18n.Get("diario_goal_magic_boss")
                : falta == RangoRules.Falta.Enemigos ? I18n.Get("diario_goal_magic_kills", MagiaLogros.Kills(p, esc), Escuelas.KillsNecesarios(esc))
                : "";
            var grado = PRIRONOR.Core.Rangos.Name(rank + 1);
            var camino = I18n.Get("diario_goal_magic", Escuelas.Name(esc), grado, Mathf.Min(hechas, objetivo), objetivo) + que;
            // Only the missing-casts case adds the list of spells to practise with.
            return falta == RangoRules.Falta.Lanzamientos ? camino + ConQue(p, esc, rank) : camino;
        }

        // Los hechizos que conoces en esa escuela con los que practicar para subir de rango.
        static string ConQue(Player p, Escuela esc, int rango)
        {
            var partes = new List<string>();
            // Counts known spells whose primary or secondary school matches and whose rank is at
            // least the current one; at most four names are shown.
            foreach (var s in Caster.Learned(p))
                if (s.School == esc || s.School2 == esc)
                    if (s.Rank >= rango)
                        partes.Add(s.Name);
            return partes.Count == 0
                ? I18n.Get("diario_goal_magic_learn", PRIRONOR.Core.Rangos.Name(rango))
                : I18n.Get("diario_goal_magic_with", string.Join(", ", partes.Take(4).ToArray()));
        }

        // De dónde viene cada hechizo que aún desconoces.
        static string Pista(Player p, Spell s)
        {
            // Gravity spells always point to scrolls, whatever the rank.
            if (s.School == Escuela.Gravedad) return I18n.Get("diario_hint_gravity_scroll");
            var tengo = Escuelas.Rank(p, s.School);
            if (s.Rank <= tengo)
            {
                // Remaining practice is rounded up and never negative.
                var falta = Mathf.CeilToInt(Mathf.Max(0f, Practica.Siguiente(p, s.School) - Practica.Progreso(p, s.School)));
                return I18n.Get("diario_hint_practice", falta);
            }
            if (s.Rank >= 5)
                return I18n.Get("diario_hint_grimoire");
            // Ranks 0 and below map to meadows, 1 to swamp, 2 to plains, 3–4 to mist; rank 5 and
            // up returned earlier.
            var bioma = s.Rank <= 0 ? "diario_biome_meadows" : s.Rank <= 1 ? "diario_biome_swamp" : s.Rank <= 2 ? "diario_biome_plains" : "diario_biome_mist";
            return I18n.Get("diario_hint_runes", I18n.Get(bioma));
        }

        // La pestaña: meta, recuento de hechizos y runas, y la lista por escuela.
        static void Dibujar(Player p, DiarioEscritor e)
        {
            e.Titulo(I18n.Get("diario_tab_studies"));

            // The known set is read once and reused for every count and row below.
            var known = Pergaminos.Known(p);
            int hechos = SpellBook.All.Count(x => known.Contains(x.Id)), total = SpellBook.All.Count;
            // Priority: not awakened, nothing known, everything known, otherwise the number still
            // missing.
            e.Meta(!Aprendizaje.MagiaDespierta(p) ? I18n.Get("diario_goal_magic_awaken") : hechos == 0 ? I18n.Get("diario_goal_magic_first") : hechos >= total ? I18n.Get("diario_goal_studies_done") : I18n.Get("diario_goal_studies", total - hechos));
            e.Dato(I18n.Get("diario_studies_known"), hechos + " / " + total);
            e.Dato(I18n.Get("diario_studies_runes"), CaminoMago.PiedrasLeidas(p).ToString(CultureInfo.InvariantCulture));
            Laminas.Dibujar(p, e, "pagina_runas");

            foreach (var esc in Escuelas.All)
            {
                var lista = SpellBook.All.Where(x => x.School == esc).OrderBy(x => x.Rank).ToList();
                // Schools without spells get no subtitle at all.
                if (lista.Count == 0) continue;
                int ok = lista.Count(x => known.Contains(x.Id));
                e.Subtitulo(string.Format("{0} · {1}/{2}", Escuelas.Name(esc), ok, lista.Count));
                // The key is built from the lowercased enum name, e.g. Fuego gives
                // diario_school_how_fuego.
                e.Parrafo(I18n.Get("diario_school_how_" + esc.ToString().ToLowerInvariant()), DiarioEscritor.TintaSuave, 13);
                foreach (var s in lista)
                    if (known.Contains(s.Id)) e.Dato(s.Name, PRIRONOR.Core.Rangos.Name(s.Rank), DiarioEscritor.Tinta);
                    else e.Dato("???", Pista(p, s), DiarioEscritor.TintaSuave);
            }
        }

        // Extras en la página del cuerpo: el sueño reparador y los requisitos del camino del mago.
        static void ExtrasCuerpo(Player p, DiarioEscritor e)
        {
            var suenoHecho = Pergaminos.Knows(p, "sueno_reparador");
            if (suenoHecho)
            {
                e.Subtitulo(I18n.Get("diario_body_magic"));
                if (suenoHecho) e.Dato(I18n.Get("magia_spell_sueno_reparador"), I18n.Get(SuenoReparador.UsadoHoy(p) ? "diario_used_today" : "diario_available"));
            }

            // The mage-path section is skipped for Laplace-talent players or when the config
            // switch is off.
            if (PRIRONOR.Core.Mana.Talento.IsLaplace(p) || !MTMagiaPlugin.LaplaceCaminoActivo.Value) return;
            e.Subtitulo(I18n.Get("diario_mage_path"));
            // Once the path is open, only the ritual text is shown and no requirements.
            if (CaminoMago.Abierto(p))
            {
                e.Parrafo(I18n.Get("diario_mage_path_ritual"), DiarioEscritor.TintaAzul, 15);
                return;
            }
            e.Parrafo(I18n.Get("diario_mage_path_intro"), DiarioEscritor.TintaSuave, 14);
            // The rank requirement appears only when configured above 0; the other three are
            // always listed.
            if (MTMagiaPlugin.LaplaceCaminoRango.Value > 0)
                e.Requisito(I18n.Get("diario_studies_magic_rank"), Runas.MejorRango(p), MTMagiaPlugin.LaplaceCaminoRango.Value);
            e.Requisito(I18n.Get("core_skill_reserva"), p.GetSkillLevel(MTSkills.Reserva), MTMagiaPlugin.LaplaceCaminoReserva.Value);
            var conocidos = Pergaminos.Known(p);
            e.Requisito(I18n.Get("diario_studies_known"), SpellBook.All.Count(x => conocidos.Contains(x.Id)),
                MTMagiaPlugin.LaplaceCaminoHechizos.Value);
            e.Requisito(I18n.Get("diario_studies_runes"), CaminoMago.PiedrasLeidas(p), MTMagiaPlugin.LaplaceCaminoRunas.Value);
        }

        /// <summary>
        /// Each entry is a defeat key followed by an icon name; array order is the left-to-right
        /// drawing order, and its length sets the row width.
        /// </summary>
        static readonly string[][] Guardianes =
        {
            new[] { "defeated_eikthyr", "guardian_eikthyr" },
            new[] { "defeated_gdking", "guardian_elder" },
            new[] { "defeated_bonemass", "guardian_bonemass" },
            new[] { "defeated_dragon", "guardian_moder" }
        };
    }
}
