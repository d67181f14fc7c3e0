/*
 * Builds the sword page of the journal. Registrar hooks Dibujar into the journal pages. Dibujar
 * writes one goal line, then a block per style with rank, training progress and feat requirements,
 * then the sword arts with clickable entries for learning. Requisito supplies the text for a rank
 * blocked by the requirement cap, and RangoSubido adds a chronicle entry when a rank rises.
 */
using System.Globalization;
using System.Linq;
using PRIRONOR.Core;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>Página del diario con los rangos, el entrenamiento y las artes de espada.</summary>
    public static class DiarioEspada
    {
        public static void Registrar() => Paginas.Registrar(new DiarioPagina
        {
            Id = "espada",
            TituloKey = "diario_tab_sword",
            Orden = 30,
            Dibujar = Dibujar
        });

        /// <summary>
        /// Any style other than Agua or Espada falls through to the north key.
        /// </summary>
        private static string NameKey(Estilo e) => e switch
        {
            Estilo.Agua => "espada_water_god",
            Estilo.Espada => "espada_sword_god",
            _ => "espada_north_god",
        };

        public static void RangoSubido(Player p, Estilo e, int rango) =>
            Cronica.Anotar(p, "cronica_sword_rank", "@" + NameKey(e), "@core_rank_" + rango.ToString(CultureInfo.InvariantCulture));

        private static void Dibujar(Player p, DiarioEscritor e)
        {
            e.Titulo(Tr.Get("diario_tab_sword"));
            e.Parrafo(Tr.Get("diario_sword_intro"), DiarioEscritor.TintaSuave, 15);

            // The goal style is the one below rank 6 with the most XP. OrderByDescending is
            // stable, so on equal XP the style that comes first in Estilos.All wins.
            var orden = Estilos.All.Where(x => Estilos.Rank(p, x) < 6).OrderByDescending(x => Maestria.XP(p, x)).ToList();
            if (orden.Count > 0)
            {
                var x = orden[0];
                int actual = Estilos.Rank(p, x);
                // When the requirement cap is at or below the current rank, the goal shows the
                // requirement text instead of the XP target.
                e.Meta(Estilos.RequirementCap(p) <= actual
                    ? Tr.Get("diario_goal_sword_req", Estilos.Name(x), Rangos.Name(actual + 1), Requisito(p))
                    : Tr.Get("diario_goal_sword_xp", Estilos.Name(x), Rangos.Name(actual + 1), Maestria.XP(p, x), Maestria.Umbrales[actual + 1]));
            }

            foreach (Estilo estilo in Estilos.All)
            {
                int actual = Estilos.Rank(p, estilo);
                e.Subtitulo(Estilos.Name(estilo));
                e.Parrafo(Tr.Get(ComoKey(estilo)), DiarioEscritor.TintaAzul, 14);
                e.Dato(Tr.Get("diario_current_rank"), Rangos.Name(actual));
                if (actual >= 6)
                {
                    e.Parrafo(Tr.Get("diario_rank_max"), DiarioEscritor.TintaOro, 14);
                    continue;
                }
                int siguiente = actual + 1;
                e.Dato(Tr.Get("diario_target_rank"), Rangos.Name(siguiente));
                if (Estilos.RequirementCap(p) <= actual)
                {
                    e.Parrafo(Requisito(p), DiarioEscritor.TintaRoja, 15);
                }
                int xp = Maestria.XP(p, estilo);
                // InverseLerp gives the fraction between the current and next thresholds, clamped
                // to 0..1. For example, thresholds of 100 and 300 with 200 XP give 0.5.
                e.Progreso(Tr.Get("diario_sword_training"), Mathf.InverseLerp(Maestria.Umbrales[actual], Maestria.Umbrales[siguiente], xp),
                    $"{xp} / {Maestria.Umbrales[siguiente]}", DiarioEscritor.TintaOro);

                e.Parrafo(Tr.Get("diario_sword_or_feats", Rangos.Name(siguiente)), DiarioEscritor.TintaSuave, 14);
                // The feat list is looked up by style index, while the needed count comes from the
                // next rank.
                foreach (var logro in Logros.Required[(int)estilo])
                {
                    int hechos = Logros.Count(p, logro);
                    int pedidos = Logros.Needed[siguiente];
                    e.Requisito(Logros.Name(logro), hechos, pedidos);
                }
            }

            var aprendidas = Artes.Learned(p);
            e.Subtitulo(Tr.Get("diario_sword_arts"));
            e.Parrafo(Tr.Get("diario_arts_slots", aprendidas.Count, Artes.Slots(p)), DiarioEscritor.TintaSuave, 15);
            e.Parrafo(Tr.Get("diario_sword_arts_how"), DiarioEscritor.TintaAzul, 14);
            if (aprendidas.Count == 0)
            {
                e.Parrafo(Tr.Get("diario_sword_arts_none"), DiarioEscritor.TintaSuave, 14);
            }
            foreach (var a in aprendidas)
            {
                e.Parrafo("• " + Artes.Name(a), DiarioEscritor.Tinta, 15);
            }
            // With every slot filled, unlearned arts are not offered.
            if (aprendidas.Count >= Artes.Slots(p))
            {
                return;
            }
            foreach (Arte a in System.Enum.GetValues(typeof(Arte)))
            {
                if (aprendidas.Contains(a))
                {
                    continue;
                }
                // The Y before and after the paragraph bound the clickable rect to exactly the
                // text just drawn.
                float y0 = e.Y;
                e.Parrafo("☐ " + Artes.Name(a) + " · " + Tr.Get("diario_sword_arts_click"), DiarioEscritor.TintaOro, 15);
                if (e.Pulsado(new Rect(e.X, y0, e.Ancho, e.Y - y0)))
                {
                    p.Message(MessageHud.MessageType.Center, Artes.Learn(p, a));
                    // The loop stops after the first learn, so one click learns at most one art.
                    break;
                }
            }
        }

        private static string ComoKey(Estilo e) =>
            e == Estilo.Agua ? "diario_sword_how_water" :
            e == Estilo.Espada ? "diario_sword_how_sword" : "diario_sword_how_north";

        private static string Requisito(Player p)
        {
            if (PRIRONOR.Core.Touki.ToukiRules.Apagado(p))
            {
                int n = PRIRONOR.Core.Touki.ToukiRules.NivelRequisitos(p);
                // With n below 4 the need is 4. Otherwise an unbeaten dragon gives 0, which
                // selects the boss message; past that, n below 6 needs 6, else 8.
                int req = n < 4 ? 4 : !Estilos.Defeated(p, "defeated_dragon") ? 0 : n < 6 ? 6 : 8;
                return req == 0
                    ? Tr.Get("diario_need_boss", Tr.Localize(PRIRONOR.Core.Diario.EventosCore.NombreJefe("defeated_dragon")))
                    : Tr.Get("diario_tech_need_body", (req - 1) * 10,
                        Mathf.FloorToInt(PRIRONOR.Core.Touki.BodyLevel.Compute(p).Total));
            }
            // Without Apagado, the checks run in order: awakening, level 4, the dragon, then level
            // 6 or 8.
            int nivel = PRIRONOR.Core.Touki.ToukiRules.Level(p);
            if (!PRIRONOR.Core.Touki.ToukiState.IsAwakened(p))
            {
                return Tr.Get("diario_sword_need_toki");
            }
            if (nivel < 4)
            {
                return Tr.Get("diario_sword_need_toki_level", 4);
            }
            if (!Estilos.Defeated(p, "defeated_dragon"))
            {
                return Tr.Get("diario_need_boss", Tr.Localize(PRIRONOR.Core.Diario.EventosCore.NombreJefe("defeated_dragon")));
            }
            return nivel < 6 ? Tr.Get("diario_sword_need_toki_level", 6) : Tr.Get("diario_sword_need_toki_level", 8);
        }
    }
}
