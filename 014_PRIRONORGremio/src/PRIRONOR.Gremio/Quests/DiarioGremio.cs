using PRIRONOR.Core.Diario;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using PRIRONOR.Gremio.Guardias;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PRIRONOR.Gremio.Quests
{
    /// <summary>
    /// Dos pestañas en el libro. No una: mezclar es de lo primero en cansar al que sabe leer.
    ///
    /// Se escribe a demanda, que es como se ramifica (Registro.Ramificar): me quedé otra
    /// noche en presente, que morir no puede haber movido la gente a quien has contratado.
    /// </summary>
    public static class DiarioGremio
    {
        public static void Registrar()
        {
            ExtrasDiario.GremioMisiones.Add(Misiones);
            ExtrasDiario.Gremio.Add(Resto);
        }

        private static void Misiones(Player p, DiarioEscritor e)
        {
            e.Subtitulo(Tr.Get("gremio_diary_missions"));
            // Te falta el «cuáles», no el tema: hay de los tres a la vez.
            var algo = Contrato(p, e);
            algo |= Cartel(p, e);
            algo |= Pedido(p, e);
            // Appears only when none of the three sections wrote anything.
            if (!algo) e.Parrafo(Tr.Get("gremio_diary_no_contract"), color: DiarioEscritor.TintaSuave);
        }

        /// <summary>Son hasta tres: uno por contrato, no el activo y punto.</summary>
        private static bool Contrato(Player p, DiarioEscritor e)
        {
            // Returns true whenever active contracts exist, even if none of them resolves to a
            // quest and nothing is drawn.
            var lista = Contratos.Activos(p);
            foreach (var a in lista)
        {
            var q = GuildQuestManager.GetQuestById(a.Id);
            if (q == null) continue;
            // A target of zero shows a full bar instead of dividing by zero. Extra kills can push
            // the fraction above 1.
            float frac = q.TargetCount > 0 ? (float)a.Bajas / q.TargetCount : 1f;
            e.Progreso(Tr.Get(q.TitleKey), frac, Dinero(a.Bajas) + " / " + Dinero(q.TargetCount), DiarioEscritor.TintaOro);
            // La prueba va por separado: cazar acaba y falta lo que no está todavía.
            if (a.ConPruebas)
                e.Dato(Tr.Get("gremio_action_entregar"), Dinero(a.Recogidas) + " / " + Dinero(q.PruebasPedidas) + " " + Contratos.NombrePrueba(q));
            // Lo que se lleva: las pruebas suben la paga, y el verlo fuera decía quince.
            e.Dato(Tr.Get("gremio_diary_reward"), Tr.Get("gremio_diary_reward_value", ContratosRules.Oro(q.RewardGold, a.ConPruebas), ContratosRules.Puntos(q.RewardPoints, a.ConPruebas)));
            bool hecho = ContratosRules.BajasHechas(a, q.TargetCount);
            // Not done reads as "in progress". Done reads as "deliver" if it carries proofs and
            // "claim" otherwise. Collected proofs are not checked here.
            e.Parrafo(Tr.Get(!hecho ? "gremio_diary_en_curso" : a.ConPruebas ? "gremio_diary_entregar" : "gremio_diary_claim"), color: DiarioEscritor.TintaSuave);
        }
            return lista.Count > 0;
        }

        /// <summary>Francotiradores caminantes, no el corro de pícaros: misma naturaleza, mejor red.</summary>
        private static bool Cartel(Player p, DiarioEscritor e)
        {
            var def = Bounties.BountyHumanoManager.GetBountyById(Bounties.BountyHumanoManager.GetActiveBountyId(p));
            if (def == null) return false;
            e.Dato(Tr.Get("gremio_bounty_target_label"), Tr.Get(def.NombreKey), DiarioEscritor.TintaRoja);
            e.Parrafo(Tr.Get(def.TituloKey) + " · " + Tr.Get(def.BiomaNombreKey), DiarioEscritor.Tinta);
            e.Dato(Tr.Get("gremio_diary_reward"), Tr.Get("gremio_diary_reward_value", def.RecompensaOro, def.RecompensaPuntos));
            return true;
        }

        /// <summary>El último pedido, escrito a mano: la mercancía que trae y cuándo se va.</summary>
        private static bool Pedido(Player p, DiarioEscritor e)
        {
            var p2 = PRIRONOR.Gremio.Correo.PedidoAventurero.Actual(p);
            if (p2 == null) return false;
            // Clamps the stored rank so an out-of-range value can't index past the rank names.
            string rango = FuerzaRules.RangosAventurero[Mathf.Clamp(p2.Rango, 0, FuerzaRules.RangosAventurero.Length - 1)];
            e.Dato(Tr.Get("gremio_diary_order"), Tr.Get("gremio_diary_order_value", p2.Cantidad, rango), DiarioEscritor.TintaOro);
            // Without a network instance the time is taken as 0.
            bool toca = PRIRONOR.Gremio.Correo.PedidoRules.Toca(p2, ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0);
            e.Parrafo(Tr.Get(toca ? "gremio_pedido_ya_llega" : "gremio_compania_descanso"), color: DiarioEscritor.TintaSuave);
            return true;
        }

        private static void Resto(Player p, DiarioEscritor e)
        {
            e.Subtitulo(Tr.Get("gremio_diary_title"));
            int puesto = PRIRONOR.Gremio.Ranking.GuildRankingManager.Puesto(p);
            // A place of 0 or below means unranked and is not shown.
            if (puesto > 0) e.Dato(Tr.Get("gremio_diary_place"), "#" + Dinero(puesto));
            int nuevas = PRIRONOR.Gremio.Correo.Buzon.Nuevas(p);
            if (nuevas > 0) e.Dato(Tr.Get("gremio_diary_mail"), Tr.Get("gremio_correo_nuevas", nuevas), DiarioEscritor.TintaOro);
            // Contratados is one static buffer filled here and reused on every call.
            EvolucionAventurero.Testigos(p, p.transform.position, Contratados);
            foreach (var c in Contratados)
            {
                var ch = c.Character;
                if (ch == null) continue;
                int r = c.Rango;
                // Below rank 6 the experience toward the next rank is shown; from 6 up only the
                // rank is.
                string tramo = r < 6 ? " · " + Tr.Get("gremio_adv_exp",
                    EvolucionAventurero.Experiencia(c.GetComponent<ZNetView>()), EvolucionRules.Necesita(r)) : "";
                e.Dato(ch.GetHoverName(),
                    Tr.Get("gremio_adv_rank", FuerzaRules.RangosAventurero[r]) + tramo);
            }
        }

        /// <summary>Cifra sin separadores de miles, igual en cualquier idioma.</summary>
        private static string Dinero(int n) => n.ToString(CultureInfo.InvariantCulture);
        /// <summary>A quién has contratado de verdad.</summary>
        private static readonly List<AventureroGremio> Contratados = new List<AventureroGremio>(4);
    }
}
