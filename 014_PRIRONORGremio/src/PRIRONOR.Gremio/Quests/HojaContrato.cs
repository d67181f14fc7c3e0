/*
 * Renders one contract sheet every GUI frame. It resets its local view state when a different
 * contract is shown. It asks Contratos whether the contract is active and whether it asks for
 * proofs today. It draws the title with proof-adjusted rewards, then the day's story from
 * HistoriaContrato in a scroll box, then progress pinned to the bottom. Botones picks the buttons
 * for the current state, and a true return lets the caller refresh.
 */
using UnityEngine;
using PRIRONOR.Core;

namespace PRIRONOR.Gremio.Quests
{
    // La pestaña de contrato del tablón: la historia, la recompensa y
    // las acciones (aceptar / entregar / cobrar / abandonar). Se compone
    // sola según el estado del contrato (disponible, activo o en el buzón).
    internal sealed class HojaContrato
    {
        /// <summary>
        /// Scroll position of the story; reset together with the abandon confirmation whenever the
        /// contract id changes.
        /// </summary>
        private Vector2 _texto;
        private bool _confirmarAbandono;
        /// <summary>
        /// Id of the contract drawn last, used to notice a switch.
        /// </summary>
        private string _de;

        // Devuelve true si cambió el estado del contrato (aceptado, entregado,
        // cobrado o abandonado).
        public bool Dibujar(Player p, GuildQuestDef q, Rect zona, Rect acciones, float s, bool enBuzon)
        {
            if (_de != q.QuestId)
            {
                _de = q.QuestId;
                _texto = Vector2.zero;
                _confirmarAbandono = false;
            }
            // Null means the player has not accepted this contract.
            var activo = Contratos.Activo(p, q.QuestId);
            bool ped = Contratos.PidePruebas(p, q);

            Rect sobre = UiPergamino.Hoja(zona, s);
            float y = sobre.y;
            UiPergamino.TituloHoja(ref y, sobre, Core.I18n.Tr.Get(q.TitleKey), Core.I18n.Tr.Get("gremio_ui_reward", q.RequiredRank, ContratosRules.Oro(q.RewardGold, ped), ContratosRules.Puntos(q.RewardPoints, ped)), s);

            // Progreso y entrega pegados al pie de la hoja: siempre visibles.
            float reservaEstado = UiPergamino.Px(activo != null ? (ped ? 64f : 32f) : (ped ? 18f : 0f), s);
            // The story box ends 6 scaled pixels above the reserved band: 64 for an active
            // contract with proofs (two 32-pixel progress blocks), 32 active without proofs, 18
            // for the one-line proof notice before accepting, otherwise 0.
            UiPergamino.TextoDesplazable(
                new Rect(sobre.x, y, sobre.width, sobre.yMax - y - reservaEstado - UiPergamino.Px(6f, s)),
                ref _texto, HistoriaContrato.Texto(q, Contratos.Hoy), Letra.Hoja, s);
            // The cursor jumps to the reserved band, so progress sits at the bottom however long
            // the story is.
            y = sobre.yMax - reservaEstado;
            if (activo != null)
            {
                Progreso(ref y, sobre, Core.I18n.Tr.Get("gremio_contrato_bajas", activo.Bajas, q.TargetCount), activo.Bajas, q.TargetCount, s);
                if (ped)
                    Progreso(ref y, sobre, Core.I18n.Tr.Get("gremio_pruebas_estado",
                        activo.Recogidas, q.PruebasPedidas, Contratos.NombrePrueba(q), Contratos.EnInventario(p, q)), activo.Recogidas, q.PruebasPedidas, s);
            }
            else if (ped)
            {
                UiPergamino.Escribir(new Rect(sobre.x, y, sobre.width, UiPergamino.Px(15f, s)),
                    Core.I18n.Tr.Get("gremio_pruebas_hoy", q.PruebasPedidas, Contratos.NombrePrueba(q)), Letra.Aviso, s);
            }

            return Botones(p, q, activo, acciones, s, enBuzon);
        }

        private static void Progreso(ref float y, Rect hoja, string texto, int hecho, int total, float s)
        {
            UiPergamino.Escribir(new Rect(hoja.x, y, hoja.width, UiPergamino.Px(15f, s)), texto, Letra.Suave, s);
            // A total of 0 draws an empty bar instead of dividing by zero; 3 of 8 kills fills
            // 0.375.
            UiPergamino.Barra(new Rect(hoja.x, y + UiPergamino.Px(17f, s), hoja.width, UiPergamino.Px(9f, s)), total > 0 ? (float)hecho / total : 0f, s);
            y += UiPergamino.Px(32f, s);
        }

        private bool Botones(Player p, GuildQuestDef q, ContratosRules.Activo a, Rect acciones, float s, bool enBuzon)
        {
            float xPos = acciones.xMax;
            // Not accepted yet: once the active count reaches Maximo, a limit notice shows and the
            // accept button is disabled. GUI.enabled is restored so later controls are unaffected.
            // The method returns true only if the button is clicked and Aceptar succeeds.
            if (a == null)
            {
                int maximo = Contratos.Maximo(p);
                int activos = Contratos.Activos(p).Count;
                bool lleno = activos >= maximo;
                if (lleno)
                    UiPergamino.Escribir(new Rect(acciones.x, acciones.y, acciones.width * 0.55f, acciones.height),
                        Core.I18n.Tr.Get("gremio_contratos_max", maximo), Letra.MaderaPeque, s);
                bool antes = GUI.enabled;
                GUI.enabled = antes && !lleno;
                bool acepta = UiPergamino.BotonDerecha(ref xPos, acciones.y, Core.I18n.Tr.Get("gremio_action_accept"), s);
                GUI.enabled = antes;
                return acepta && Contratos.Aceptar(p, q);
            }
            // Confirmation step: the penalty comes from Multa applied to the reward points,
            // adjusted by whether this active contract was taken with proofs, and to the player's
            // current points. Back cancels; confirm abandons and returns Abandonar's result.
            if (_confirmarAbandono)
            {
                int multa = ContratosRules.Multa(ContratosRules.Puntos(q.RewardPoints, a.ConPruebas), GuildQuestManager.GetPlayerPoints(p));
                UiPergamino.Escribir(new Rect(acciones.x, acciones.y, acciones.width * 0.5f, acciones.height), Core.I18n.Tr.Get("gremio_abandono_aviso", multa), Letra.MaderaPeque, s);
                if (UiPergamino.BotonDerecha(ref xPos, acciones.y, Core.I18n.Tr.Get("gremio_ui_back"), s))
                    _confirmarAbandono = false;
                if (UiPergamino.BotonDerecha(ref xPos, acciones.y, Core.I18n.Tr.Get("gremio_ui_abandon_confirm"), s))
                {
                    _confirmarAbandono = false;
                    return Contratos.Abandonar(p, q.QuestId);
                }
                return false;
            }
            bool cumplido = ContratosRules.BajasHechas(a, q.TargetCount);
            // With proofs, delivering needs the kills done and PuedeEntregar true, otherwise the
            // button is disabled. Without proofs, the claim button appears only outside the
            // mailbox.
            if (a.ConPruebas && cumplido)
            {
                bool antes = GUI.enabled;
                GUI.enabled = antes && Contratos.PuedeEntregar(p, a, q);
                bool entrega = UiPergamino.BotonDerecha(ref xPos, acciones.y, Core.I18n.Tr.Get("gremio_action_entregar"), s);
                GUI.enabled = antes;
                if (entrega)
                    return Contratos.Entregar(p, q.QuestId, enBuzon);
            }
            else if (cumplido && !enBuzon)
            {
                if (UiPergamino.BotonDerecha(ref xPos, acciones.y, Core.I18n.Tr.Get("gremio_action_claim"), s))
                    return Contratos.Cobrar(p, q.QuestId);
            }
            // Abandon is offered in every active state, but the first click only arms the
            // confirmation shown on later frames.
            if (UiPergamino.BotonDerecha(ref xPos, acciones.y, Core.I18n.Tr.Get("gremio_action_abandon"), s))
                _confirmarAbandono = true;
            return false;
        }
    }
}
