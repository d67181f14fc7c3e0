/*
 * Registers four journal pages with Paginas and draws two of them, the chronicle and the body
 * page, by calling a DiarioEscritor in order to emit titles, paragraphs, data rows, requirement
 * lines and progress bars. The body page gathers player state from several rule classes
 * (BodyLevel, ToukiRules, ToukiState, Entrenamiento, Esfuerzo, Hitos, Talento) and branches on
 * three toki conditions: switched off, not yet awakened, or awakened. MetaCuerpo condenses the
 * same branches into one goal line placed at the top of that page. Every visible string goes
 * through Tr, so each key built or passed here needs a translation entry.
 */
using System.Collections.Generic;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Mana;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Core.Diario
{
    /// <summary>El legado propio: el gremio, el recetario, la crónica, el cuerpo y el toki.</summary>
    public static class PaginasCore
    {
        /// <summary>
        /// Each registration pairs an Id, the translation key of the tab title, an Orden value and
        /// the drawing delegate; the guild and recipe pages are drawn by methods of other classes.
        /// </summary>
        public static void Registrar()
        {
            Paginas.Registrar(new DiarioPagina { Id = "cronica", TituloKey = "diario_tab_chronicle", Orden = 0, Dibujar = Cronica_ });
            Paginas.Registrar(new DiarioPagina { Id = "cuerpo", TituloKey = "diario_tab_body", Orden = 10, Dibujar = Cuerpo });
            Paginas.Registrar(new DiarioPagina { Id = "gremio", TituloKey = "diario_tab_guild", Orden = 40, Dibujar = PaginaGremio.Dibujar });
            Paginas.Registrar(new DiarioPagina { Id = "recetario", TituloKey = "diario_tab_recipes", Orden = 90, Dibujar = Recetario.Dibujar });
        }

        private static void Cronica_(Player p, DiarioEscritor e)
        {
            e.Titulo(Tr.Get("diario_tab_chronicle"));

            // An empty chronicle shows only the empty notice and returns, so neither the summary
            // nor the torn-pages warning appears.
            List<Cronica.Entrada> lista = Cronica.Leer(p);
            if (lista.Count == 0)
            {
                e.Parrafo(Tr.Get("diario_chronicle_empty"), DiarioEscritor.TintaSuave);
                return;
            }
            // Resumen: cuántas entradas hay y el día de la última. Las entradas van de la más
            // antigua a la más reciente, así que se leen desde el final.
            e.Parrafo(Tr.Get("diario_chronicle_summary", lista.Count, lista[lista.Count - 1].Dia), DiarioEscritor.TintaSuave, 15, 0f);
            // The torn-pages warning is placed after the summary and before any entry.
            if (CronicaHojas.Rota(p))
            {
                e.Parrafo(Tr.Get("diario_torn_pages"), DiarioEscritor.TintaRoja, 14, 0f);
            }
            // Starts at -1 so the first entry drawn always gets a day heading, as long as its day
            // is not -1 itself.
            int actual = -1;
            // Walks newest to oldest and writes a heading only when the day changes. Example:
            // stored days 3, 3, 5 are drawn as heading 5, one entry, heading 3, two entries.
            // Cronica.Texto still receives the original index i, not the display position.
            for (int i = lista.Count - 1; i >= 0; i--)
            {
                Cronica.Entrada en = lista[i];
                if (en.Dia != actual)
                {
                    e.Subtitulo(Tr.Get("diario_day", en.Dia));
                    actual = en.Dia;
                }
                e.Parrafo(Cronica.Texto(en, i), null, 16, 8f);
            }
        }

        private static void Cuerpo(Player p, DiarioEscritor e)
        {
            e.Titulo(Tr.Get("diario_tab_body"));
            e.Meta(MetaCuerpo(p));
            
            // RPG
            BodyLevel.Breakdown rpg = BodyLevel.Compute(p);
            // brujo is read once here and reused later by the milestone requirements, which also
            // run for players whose toki is not awakened.
            int brujo = ToukiRules.Level(p);
            bool sinToki = ToukiRules.Apagado(p);

            e.Subtitulo(Tr.Get("diario_next_goal"));
            // With toki off, the level counted from requirements is capped at 10. Example: contado
            // 4 shows "4 / 10" and a body-total requirement against 40; at 10 only the max-rank
            // line appears.
            if (sinToki)
            {
                int contado = ToukiRules.NivelRequisitos(p);
                e.Dato(Tr.Get("diario_body_counts_as"), contado + " / " + 10, DiarioEscritor.TintaOro);
                if (contado < 10)
                {
                    e.Requisito(Tr.Get("diario_body_total"), rpg.Total, contado * 10f);
                }
                else
                {
                    e.Parrafo(Tr.Get("diario_rank_max"), DiarioEscritor.TintaOro);
                }
            }
            else if (!ToukiState.IsAwakened(p))
            {
                e.Parrafo(Tr.Get("diario_toki_dormant"));
            }
            else if (brujo >= 10)
            {
                e.Parrafo(Tr.Get("diario_rank_max"), DiarioEscritor.TintaOro);
            }
            else
            {
                // Below level 10 the next level needs body total at brujo * 10 and Dominio at the
                // threshold of brujo + 1; the next levels 6, 8 and 10 add a trial, drawn as a
                // 0-or-1 requirement against 1.
                e.Dato(Tr.Get("diario_toki_level"), brujo + " → " + (brujo + 1), DiarioEscritor.TintaOro);
                e.Requisito(Tr.Get("diario_body_total"), rpg.Total, brujo * 10f);
                e.Requisito(Tr.Get("core_skill_dominio"), ((Character)p).GetSkillLevel(MTSkills.Dominio),
                    ToukiRules.DominioParaNivel(brujo + 1));
                if (brujo + 1 == 6)
                {
                    e.Requisito(Tr.Get("core_toki_trial_crisis"), ToukiRules.PruebaCrisis(p) ? 1f : 0f, 1f);
                }
                else if (brujo + 1 == 8)
                {
                    e.Requisito(Tr.Get("core_toki_trial_moder"), ToukiRules.PruebaModer(p) ? 1f : 0f, 1f);
                }
                else if (brujo + 1 == 10)
                {
                    e.Requisito(Tr.Get("core_toki_trial_yagluth"), ToukiRules.PruebaYagluth(p) ? 1f : 0f, 1f);
                }
            }

            e.Subtitulo(Tr.Get("diario_vitals"));
            // Vitals are formatted with no decimals, current over maximum.
            e.Dato(Tr.Get("diario_health"), string.Format("{0:0} / {1:0}", p.GetHealth(), p.GetMaxHealth()), DiarioEscritor.TintaRoja);
            e.Dato(Tr.Get("diario_stamina"), string.Format("{0:0} / {1:0}", p.GetStamina(), p.GetMaxStamina()), DiarioEscritor.TintaOro);
            e.Dato(Tr.Get("diario_mana"), string.Format("{0:0} / {1:0}", p.GetEitr(), p.GetMaxEitr()), DiarioEscritor.TintaAzul);

            float aguanteProg = Entrenamiento.AguanteProgreso(p);
            float bonusStamina = Entrenamiento.StaminaAguante(p);
            // The toki share of stamina is the Fuerza value times the configured stamina per toki
            // level.
            float bonusFuerza = ToukiRules.Fuerza(p) * CoreConfig.StaminaPorNivelToki.Value;
            float bonusEspada = Especialidades.Especialidades.StaminaEspada(p);
            // The four stamina sources are format arguments of one translated string, so their
            // order must match the placeholders in every language.
            e.Parrafo(Tr.Get("diario_stamina_sources", Entrenamiento.StaminaEntrenada(p), bonusStamina, bonusFuerza, bonusEspada), DiarioEscritor.TintaSuave, 14, 0f);
            e.Dato(Tr.Get("diario_carry_bonus"), string.Format("+{0:0.0}", Entrenamiento.CargaEntrenada(p)));

            e.Subtitulo(Tr.Get("diario_training_today"));
            float esfuerzoHoy = Esfuerzo.Hoy(p);
            e.Dato(Tr.Get("diario_effort_today"), string.Format("{0:0}", esfuerzoHoy));
            // Effort under 1 counts as no training today; otherwise the key is built from the
            // lowercased name of Esfuerzo.Principal, so each value it can return needs a matching
            // diario_effort_main_ key.
            if (esfuerzoHoy < 1f)
            {
                e.Parrafo(Tr.Get("diario_effort_none"), DiarioEscritor.TintaSuave, 15, 0f);
            }
            else
            {
                e.Parrafo(Tr.Get("diario_effort_main_" + Esfuerzo.Principal(p).ToString().ToLowerInvariant()), DiarioEscritor.Tinta, 15, 0f);
            }

            // Only a positive count of sleepless nights is shown.
            int sinDormir = DescansoNocturno.NochesSinDormir(p);
            if (sinDormir > 0)
            {
                e.Parrafo(Tr.Get("diario_nights_without_sleep", sinDormir), DiarioEscritor.TintaRoja, 15, 0f);
            }

            // Se dice siempre: comer si no hay comida, si no dormir.
            e.Parrafo(Tr.Get(p.GetFoods().Count == 0 ? "diario_hint_eat" : "diario_hint_sleep"), DiarioEscritor.TintaSuave, 14, 0f);

            e.Subtitulo(Tr.Get("diario_body_level"));
            // El total y cada categoría como barra con su peso ya dentro — para que lo que el
            // cuerpo recompensa se VEA, no se adivine.
            e.Progreso(Tr.Get("diario_body_total"), rpg.Total / 100f, string.Format("{0:0.0}", rpg.Total), null);
            e.Progreso(Tr.Get("diario_body_combat") + string.Format(" ({0:P0})", CoreConfig.PesoCombate.Value),
                rpg.Combat / 100f, string.Format("{0:0.0}", rpg.Combat), DiarioEscritor.TintaSuave);
            e.Parrafo(Tr.Get("diario_body_combat_hint"), DiarioEscritor.TintaSuave, 12, 6f);
            e.Progreso(Tr.Get("diario_body_movement") + string.Format(" ({0:P0})", CoreConfig.PesoMovimiento.Value),
                rpg.Movement / 100f, string.Format("{0:0.0}", rpg.Movement), DiarioEscritor.TintaSuave);
            e.Parrafo(Tr.Get("diario_body_movement_hint"), DiarioEscritor.TintaSuave, 12, 6f);
            e.Progreso(Tr.Get("diario_body_dexterity") + string.Format(" ({0:P0})", CoreConfig.PesoDestreza.Value),
                rpg.Dexterity / 100f, string.Format("{0:0.0}", rpg.Dexterity), DiarioEscritor.TintaSuave);
            e.Parrafo(Tr.Get("diario_body_dexterity_hint"), DiarioEscritor.TintaSuave, 12, 6f);
            e.Progreso(Tr.Get("diario_body_labor") + string.Format(" ({0:P0})", CoreConfig.PesoTrabajo.Value),
                rpg.Labor / 100f, string.Format("{0:0.0}", rpg.Labor), DiarioEscritor.TintaSuave);
            e.Parrafo(Tr.Get("diario_body_labor_hint"), DiarioEscritor.TintaSuave, 12, 6f);
            // The aguante bar uses the same 0–100 scale as the categories.
            e.Progreso(Tr.Get("core_skill_aguante"), aguanteProg / 100f, string.Format("{0:0.0}", aguanteProg), DiarioEscritor.TintaSuave);

            if (sinToki)
            {
                e.Subtitulo(Tr.Get("diario_no_toki"));
                e.Parrafo(Tr.Get("diario_no_toki_explained"));
                // The health bonus from the body is computed from the body total and the two
                // configured rates, with the last argument set to true on this toki-off branch.
                float bonusCuerpo = SinTokiRules.VidaCuerpo(rpg.Total, CoreConfig.VidaPorCuerpo.Value, CoreConfig.VidaCuerpoSinToki.Value, true);
                e.Dato(Tr.Get("diario_body_health_bonus"), string.Format("+{0:0}", bonusCuerpo), DiarioEscritor.TintaRoja);
            }
            else
            {
                e.Subtitulo(Tr.Get("diario_toki"));
                if (!ToukiState.IsAwakened(p))
                {
                    e.Parrafo(Tr.Get("diario_toki_dormant"));
                    // The flame value is treated as a 0–1 fraction: it fills the bar directly and
                    // is formatted as a percent.
                    float flama = ToukiState.ProgresoDespertar(p);
                    bool preparado = ToukiState.CuerpoPreparado(p);
                    string consejo;
                    // The advice is chosen in order: body not ready gives none, flame below 0.5
                    // gives low, anything else gives high.
                    if (!preparado)        consejo = "diario_toki_chance_none";
                    else if (flama < 0.5f) consejo = "diario_toki_chance_low";
                    else                   consejo = "diario_toki_chance_high";
                    e.Parrafo(Tr.Get(consejo), DiarioEscritor.TintaSuave);

                    // Con el cuerpo preparado se muestra la llama; si no, lo que le falta al cuerpo.
                    if (preparado)
                    {
                        e.Progreso(Tr.Get("diario_toki_flame"), flama, string.Format("{0:P0}", flama), DiarioEscritor.TintaOro);
                    }
                    else
                    {
                        // Until the body is ready the bar measures body total against the minimum
                        // the toki needs, e.g. 30 over a minimum of 60 fills half.
                        e.Progreso(Tr.Get("diario_body_total"), rpg.Total / ToukiState.CuerpoMinimo(p),
                            string.Format("{0:0.0} / {1:0}", rpg.Total, ToukiState.CuerpoMinimo(p)), DiarioEscritor.TintaSuave);
                    }
                }
                else
                {
                    int nivelBrujo = ToukiRules.Level(p);
                    float domBrujo = ((Character)p).GetSkillLevel(MTSkills.Dominio);
                    e.Parrafo(Tr.Get(ToukiState.BornWithTalent(p) ? "diario_toki_awake_birth" : "diario_toki_awake"));
                    e.Dato(Tr.Get("diario_toki_level"), string.Format("{0} / {1}", nivelBrujo, 10), DiarioEscritor.TintaOro);
                    if (nivelBrujo < 10)
                    {
                        // InverseLerp gives the clamped 0–1 position of Dominio between the
                        // current and next level thresholds; with thresholds 20 and 30 and Dominio
                        // 25 the bar is half full.
                        float hastaMax = ToukiRules.DominioParaNivel(nivelBrujo + 1);
                        float desdeV = ToukiRules.DominioParaNivel(nivelBrujo);
                        e.Progreso(Tr.Get("core_skill_dominio"), Mathf.InverseLerp(desdeV, hastaMax, domBrujo),
                            string.Format("{0:0.0} / {1:0}", domBrujo, hastaMax), DiarioEscritor.TintaOro);
                        // Y qué le falta al cuerpo para poder pasar.
                        if (ToukiRules.BodyCap(rpg.Total) <= nivelBrujo)
                        {
                            // Shown when the body cap does not exceed the current level, meaning
                            // Dominio alone cannot raise it; the message quotes level * 10 as the
                            // body total involved.
                            e.Parrafo(Tr.Get("diario_toki_body_limit", nivelBrujo * 10),
                                DiarioEscritor.TintaRoja, 15, 0f);
                        }
                    }
                    // The mantle bar grows linearly with level: base 0.5 and 0.05 per level at
                    // level 4 give 0.7, shown as 70 percent.
                    float barraM = CoreConfig.BarraBase.Value + nivelBrujo * CoreConfig.BarraPorNivel.Value;
                    e.Dato(Tr.Get("diario_mantle_duration"),
                        string.Format("{0:0} s", Manto.Duracion(p)), DiarioEscritor.TintaOro);
                    e.Dato(Tr.Get("diario_mantle_bar"), string.Format("{0:P0}", barraM), DiarioEscritor.TintaOro);
                    // The configured fatigue is rounded to an integer before entering the text.
                    e.Parrafo(Tr.Get("diario_mantle_explained", Mathf.RoundToInt(CoreConfig.Fatiga.Value)), DiarioEscritor.TintaSuave, 13, 0f);
                }
            }

            // Milestones are hidden only when toki is switched off; dormant players still see
            // them.
            if (!sinToki)
            {
            e.Subtitulo(Tr.Get("diario_milestones"));
            // Iterates every value of the Hito enum, so a new value appears here automatically and
            // falls into the damage-cushioned label unless handled.
            foreach (Hito hito in System.Enum.GetValues(typeof(Hito)))
            {
                float needed = Hitos.Needed(hito);
                float val = Hitos.Progress(p, hito);
                e.Parrafo("<b>" + Hitos.Name(hito) + "</b>", DiarioEscritor.Tinta);
                // Reflejo counts blows survived, Natural is labelled in minutes with the mantle,
                // and every other milestone uses the damage-cushioned label.
                string suf = hito == Hito.Natural ? Tr.Get("core_min_with_mantle")
                    : hito == Hito.Reflejo ? Tr.Get("core_blows_survived")
                    : Tr.Get("core_damage_cushioned");
                // Natural progress and target are both divided by 60 to match its minutes label;
                // the others are shown unscaled.
                float sc = hito == Hito.Natural ? 60f : 1f;
                e.Requisito(Tr.Get("diario_toki_level"), brujo, Hitos.NivelRequerido(hito));
                e.Requisito(suf, val / sc, needed / sc);
                e.Espacio(8);
            }
            }

            e.Subtitulo(Tr.Get("diario_magic_talent"));
            e.Parrafo(Talento.Describe(p));
            // Laplace players get their own explanation; everyone else gets the talent path hint.
            if (Talento.IsLaplace(p))
            {
                e.Parrafo(Tr.Get("diario_laplace_explained"), DiarioEscritor.TintaAzul, 15, 0f);
            }
            else
            {
                e.Parrafo(Tr.Get("diario_talent_path"), DiarioEscritor.TintaSuave, 13, 0f);
            }
            // Reserva and Meditacion use the same 0–100 skill scale as the body bars.
            float resIns = ((Character)p).GetSkillLevel(MTSkills.Reserva);
            e.Progreso(Tr.Get("core_skill_reserva"), resIns / 100f, string.Format("{0:0.0}", resIns), DiarioEscritor.TintaAzul);
            float medIns = ((Character)p).GetSkillLevel(MTSkills.Meditacion);
            e.Progreso(Tr.Get("core_skill_meditacion"), medIns / 100f, string.Format("{0:0.0}", medIns), DiarioEscritor.TintaAzul);

            // Las extras — lo que otros mods cuelgan de esta página.
            foreach (System.Action<Player, DiarioEscritor> extra in ExtrasDiario.Cuerpo)
            {
                // Each extension runs inside its own try, so one that throws only logs its message
                // and the remaining extensions and the plates still draw.
                try { extra(p, e); }
                catch (System.Exception error) { MTCorePlugin.Log.LogWarning("Diario (cuerpo): " + error.Message); }
            }

            // Las láminas de la página del cuerpo.
            Laminas.Dibujar(p, e, "pagina_cuerpo");
        }

        /// <summary>Lo que el cuerpo pide ahora mismo: comer o dormir tras el esfuerzo, o el
        /// siguiente nivel del toki.</summary>
        private static string MetaCuerpo(Player p)
        {
            // Checks run in order and the first match wins: training today overrides any toki
            // goal, pointing to eating when no food is active and sleeping otherwise.
            if (Esfuerzo.Hoy(p) >= 1f)
            {
                return Tr.Get(p.GetFoods().Count == 0 ? "diario_goal_body_eat" : "diario_goal_body_sleep");
            }
            if (ToukiRules.Apagado(p))
            {
                // With toki off the goal names body total contado * 10 for level contado + 1, and
                // returns null once contado reaches 10.
                int contado = ToukiRules.NivelRequisitos(p);
                return contado < 10
                    ? Tr.Get("diario_goal_body_level", contado * 10, contado + 1)
                    : null;
            }
            if (!ToukiState.IsAwakened(p))
            {
                return Tr.Get("diario_goal_body_train");
            }
            // Awakened players get the next level and its Dominio threshold, e.g. level 3 asks for
            // level 4 at DominioParaNivel(4); level 10 returns null.
            int nivel = ToukiRules.Level(p);
            return nivel < 10
                ? Tr.Get("diario_goal_toki", nivel + 1, ToukiRules.DominioParaNivel(nivel + 1))
                : null;
        }
    }
}
