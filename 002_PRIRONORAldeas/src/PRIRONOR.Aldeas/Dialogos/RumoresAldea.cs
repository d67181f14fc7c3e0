using System.Collections.Generic;
using PRIRONOR.Aldeas.Creatures;
using PRIRONOR.Core.I18n;
using PRIRONOR.Dialogos.Rueda;
using PRIRONOR.Core.Rueda;
using UnityEngine;

namespace PRIRONOR.Aldeas.Dialogos
{
    /// <summary>
    /// “Hablar” de los aldeanos: una opción extra en la rueda de conversación
    /// que cuenta un chisme/rumor al azar.
    /// </summary>
    public static class RumoresAldea
    {
        private static bool _iniciado;

        public static void Init()
        {
            if (_iniciado) { return; }
            _iniciado = true;
            ConversacionNpc.RegistrarConversable(c =>
                c != null && c.GetComponent<AldeanoNpc>() != null);
            ConversacionNpc.Registrar(ProveedorOpciones, 50);
        }

        /// <summary>Claves i18n de los rumores que pueden contar los aldeanos.</summary>
        private static readonly string[] ClavesRumores =
        {
            "aldeas_rumor_cosecha",
            "aldeas_rumor_bosque",
            "aldeas_rumor_clima",
            "aldeas_rumor_potencias",
            "aldeas_rumor_noche",
            "aldeas_rumor_viajeros"
        };

        /// <summary>“Hablar”: un chisme al azar, dicho en burbuja sobre la cabeza
        /// del aldeano y en el centro de la pantalla del jugador.</summary>
        private static void ContarRumor(Character npc, Player jugador)
        {
            if (npc == null || jugador == null) { return; }

            int i = UnityEngine.Random.Range(0, ClavesRumores.Length);
            string texto = Tr.Get(ClavesRumores[i]);

            Chat.instance?.SetNpcText(npc.gameObject, Vector3.up * 2.2f,
                20f, 6f, npc.GetHoverName(), texto, false);
            jugador.Message(MessageHud.MessageType.Center, texto);
        }

        /// <summary>Proveedor de la rueda: “Hablar” si el interlocutor es un
        /// aldeano.</summary>
        private static void ProveedorOpciones(Character npc, Player jugador,
            List<RuedaOpcion> opciones)
        {
            if (npc == null || jugador == null) { return; }
            if (npc.GetComponent<AldeanoNpc>() == null) { return; }

            opciones.Add(ConversacionNpc.Opcion(
                Tr.Get("aldeas_opcion_rumores"),
                Tr.Get("aldeas_opcion_rumores_d"),
                (System.Action<Player>)(j => ContarRumor(npc, j)),
                new Color(1f, 0.84f, 0f), true, null, "hablar", false, null));
        }
    }
}
