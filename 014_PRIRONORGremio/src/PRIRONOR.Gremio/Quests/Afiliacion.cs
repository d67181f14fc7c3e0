using System.Collections.Generic;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Rueda;
using PRIRONOR.Dialogos.Rueda;
using PRIRONOR.Gremio.Guardias;
using UnityEngine;

namespace PRIRONOR.Gremio.Quests
{
    /// <summary>
    /// Ser del Gremio. Se ingresa hablando con un guardia del Gremio; el tablón, el buzón y
    /// contratar aventureros son solo para los miembros, y el rango solo cuenta desde el ingreso.
    /// </summary>
    public static class Afiliacion
    {
        private const string Clave = "mt_gremio_miembro";

        /// <summary>La opción «ingresar» en la conversación con los guardias del Gremio.</summary>
        public static void Registrar()
        {
            ConversacionNpc.Registrar(Opciones, 0);
        }

        public static bool Miembro(Player p)
        {
            return p != null && p.m_customData.ContainsKey(Clave);
        }

        /// <summary>True si es miembro; si no, se lo dice y dónde ingresar.</summary>
        public static bool Comprobar(Player p)
        {
            if (Miembro(p)) return true;
            if (p != null) p.Message(MessageHud.MessageType.Center, Tr.Get("gremio_no_miembro"));
            return false;
        }

        public static void Ingresar(Player p)
        {
            if (p == null || Miembro(p)) return;
            p.m_customData[Clave] = "1";
            PRIRONOR.Core.Especialidades.Gremio.MarcarIngreso(p);
            p.Message(MessageHud.MessageType.Center, Tr.Get("gremio_ingreso"));
        }

        private static void Opciones(Character npc, Player p, List<RuedaOpcion> lista)
        {
            if (!GuardiaGremio.EsGuardia(npc) || Miembro(p)) return;
            lista.Add(ConversacionNpc.Opcion(Tr.Get("gremio_ingresar"), Tr.Get("gremio_ingresar_d"),
                Ingresar, new Color(1f, 0.85f, 0.4f), true, null, "gremio"));
        }
    }
}
