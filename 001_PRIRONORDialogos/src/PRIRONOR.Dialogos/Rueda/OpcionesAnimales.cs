/*
 * Las órdenes al animal en su rueda de conversación.
 */

using System.Collections.Generic;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Rueda;
using UnityEngine;

namespace PRIRONOR.Dialogos.Rueda
{
    internal static class OpcionesAnimales
    {
        /// <summary>Da de alta el proveedor de opciones en la rueda de conversación,
        /// con prioridad 50.</summary>
        internal static void Registrar()
        {
            ConversacionNpc.Registrar(Opciones, 50);
        }

        private static void Opciones(Character npc, Player p, List<RuedaOpcion> lista)
        {
            CompaneroNpc animal = npc.GetComponent<CompaneroNpc>();
            if (animal == null || animal.LiderId == 0 || animal.LiderId != p.GetPlayerID())
            {
                return; // las órdenes al animal es cosa del dueño
            }

            bool respeta = DomaNpc.Respeta(npc);

            // Cada orden lleva el icono de un objeto del juego: trofeo, carne, leña.
            lista.Add(Con(
                ConversacionNpc.Opcion(
                    PRIRONOR.Core.I18n.Tr.Get(respeta ? "core_doma_respect_stop" : "core_doma_respect"),
                    PRIRONOR.Core.I18n.Tr.Get(respeta ? "core_doma_respect_stop_d" : "core_doma_respect_d"),
                    j => DomaNpc.Respetar(j, !respeta), Verde, true, null, null, false, "ordenes"),
                "TrophyBoar"));
            lista.Add(Con(
                ConversacionNpc.Opcion(
                    PRIRONOR.Core.I18n.Tr.Get("core_doma_food"), PRIRONOR.Core.I18n.Tr.Get("core_doma_food_d"),
                    j => DomaNpc.Alimentar(npc), Verde, true, null, null, false, "ordenes"),
                "RawMeat"));
            lista.Add(Con(
                ConversacionNpc.Opcion(
                    PRIRONOR.Core.I18n.Tr.Get("core_doma_fire"), PRIRONOR.Core.I18n.Tr.Get("core_doma_fire_d"),
                    j => DomaNpc.AvivarFuego(npc), Verde, true, null, null, false, "ordenes"),
                "Wood"));
        }

        /// <summary>La opción con el icono del objeto del juego (de ObjectDB).
        /// Si el objeto no existe, la opción se queda como venía.</summary>
        private static RuedaOpcion Con(RuedaOpcion o, string objeto)
        {
            ItemDrop item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(objeto)?.GetComponent<ItemDrop>() : null;
            if (item != null)
            {
                o.IconoId = null;
                o.Icono = item.m_itemData.GetIcon();
            }

            return o;
        }

        private static readonly Color Verde = new Color(0.6f, 0.9f, 0.55f);
    }
}
