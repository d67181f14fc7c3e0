/*
 * Offers a merchant's shop in the conversation wheel: Registrar hands Opciones to ConversacionNpc
 * as a callback, and for each NPC it adds a gold trade entry only when that NPC's ComercianteNpc
 * has EnRueda set and is available to the player.
 */
using System.Collections.Generic;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Rueda;
using PRIRONOR.Dialogos.Rueda;
using UnityEngine;

namespace PRIRONOR.Comercio
{
    /// <summary>
    /// Comercio en la rueda de conversación: los comerciantes con <c>EnRueda</c> ofrecen abrir su tienda.
    /// </summary>
    internal static class ComercioEnRueda
    {
        const int Orden = 100;
        static readonly UnityEngine.Color Dorado = new UnityEngine.Color(1f, 0.8f, 0.3f);

        internal static void Registrar()
        {
            ConversacionNpc.Registrar(Opciones, Orden);
        }

        static void Opciones(Character npc, Player p, List<RuedaOpcion> lista)
        {
            ComercianteNpc tienda = npc.GetComponent<ComercianteNpc>();
            // Any failed check leaves the list untouched, so the wheel shows no trade option for
            // that NPC.
            if (tienda == null || !tienda.EnRueda || !tienda.DisponiblePara(p)) return;
            lista.Add(ConversacionNpc.Opcion(Tr.Get("com_trade_action"), null, j => { tienda.Abrir(j); }, Dorado, true, null, "comerciar", false, null));
        }
    }
}
