using System;
using System.Collections.Generic;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Rueda;
using UnityEngine;

namespace PRIRONOR.Dialogos.Rueda
{
    /// <summary>
    /// Los temas de conversación con un NPC, y los que añaden otros módulos: cada uno registra un
    /// proveedor que rellena las opciones (con o sin hijos) para que el panel las pinte y el jugador elija.
    /// </summary>
    public static class ConversacionNpc
    {
        /// <summary>Lo que un módulo aporta: un proveedor.</summary>
        public delegate void Proveedor(Character npc, Player jugador, List<RuedaOpcion> opciones);

        private struct Registro
        {
            public Proveedor Proveedor;
            public int Orden;
        }

        private static readonly List<Registro> Proveedores = new List<Registro>();

        // Quien puede hablar — dice, por cada uno, si este NPC lo es
        private static readonly List<Func<Character, bool>> Conversables = new List<Func<Character, bool>>();

        /// <summary>Añadir un proveedor; dentro, el menor «orden» va antes.</summary>
        public static void Registrar(Proveedor p, int orden = 0)
        {
            // A null provider is ignored, and so is one already registered; delegates compare
            // equal when they share target and method.
            if (p == null) return;
            for (int i = 0; i < Proveedores.Count; i++)
                if (Proveedores[i].Proveedor == p) return;

            // The new entry goes after every entry with an equal or lower «orden», so providers
            // with the same «orden» keep their registration order.
            int j = 0;
            while (j < Proveedores.Count && Proveedores[j].Orden <= orden) j++;
            Proveedores.Insert(j, new Registro { Proveedor = p, Orden = orden });
        }

        /// <summary>
        /// Decir quién puede hablar aunque ningún proveedor aporte opciones: basta con que una de las
        /// comprobaciones diga que sí.
        /// </summary>
        public static void RegistrarConversable(Func<Character, bool> esConversable)
        {
            // Contains uses delegate equality, so registering the same check twice adds it once.
            if (esConversable != null && !Conversables.Contains(esConversable))
                Conversables.Add(esConversable);
        }

        private static bool EsConversable(Character npc)
        {
            for (int i = 0; i < Conversables.Count; i++)
            {
                // A check that throws is logged and counts as «no»; the remaining checks still
                // run.
                try { if (Conversables[i](npc)) return true; }
                catch (Exception e) { MTDialogosPlugin.Log.LogWarning("Conversación: " + e.Message); }
            }

            return false;
        }

        /// <summary>
        /// Una opción. El texto va ya traducido.
        /// </summary>
        public static RuedaOpcion Opcion(string nombre, string detalle, Action<Player> accion, Color color,
            bool disponible = true, string estado = null, string icono = null, bool enMas = false, string grupo = null)
        {
            return new RuedaOpcion
            {
                Nombre = nombre, Detalle = detalle, Dato = accion, Color = color,
                Disponible = disponible, Estado = estado, IconoId = icono, EnMas = enMas, Grupo = grupo,
            };
        }

        /// <summary>
        /// Each theme builds its translation key «conversacion_preguntar_» + theme and is passed as
        /// is to Responder.
        /// </summary>
        public static readonly string[] Temas = { "quien", "zona", "estado" };

        public const string GrupoOrdenes = "ordenes";

        private static readonly Dictionary<string, string> IconoGrupo = new Dictionary<string, string>
        {
            { GrupoOrdenes, "guardia" },
        };

        /// <summary>
        /// Rellenar la lista que el panel pinta: «hablar» con sus temas, lo aportado por los
        /// proveedores y «adiós».
        /// </summary>
        public static void Llenar(Character npc, Player p, List<RuedaOpcion> lista)
        {
            // Cleared first, so an NPC with nothing to say leaves the list empty and the caller
            // treats it as «no conversation».
            lista.Clear();

            var aportado = new List<RuedaOpcion>();
            foreach (Registro r in Proveedores)
            {
                // A provider that throws is logged and skipped; options it added before throwing
                // stay in the list.
                try { r.Proveedor(npc, p, aportado); }
                catch (Exception e) { MTDialogosPlugin.Log.LogWarning("Conversación: " + e.Message); }
            }

            if (aportado.Count == 0 && !EsConversable(npc)) return;

            // el grupo «hablar»: charlar y preguntar por cada tema
            var habla = new List<RuedaOpcion>();
            habla.Add(Opcion(Tr.Get("conversacion_charlar"), null, j => DirectorDialogos.Charlar(npc, j),
                MTGui.Oro, icono: "hablar"));
            foreach (string t in Temas)
            {
                // Each closure keeps its own theme.
                string tema = t;
                habla.Add(Opcion(Tr.Get("conversacion_preguntar_" + tema), null,
                    j => DirectorDialogos.Responder(npc, j, tema), MTGui.Oro, icono: "preguntar"));
            }

            // primer nivel: hablar, el resto, salir
            lista.Add(new RuedaOpcion
            {
                Nombre = Tr.Get("conversacion_hablar"), Detalle = Tr.Get("conversacion_hablar_d"),
                IconoId = "hablar", Color = MTGui.Oro, Hijos = habla,
            });

            // el resto: por grupos en orden de aparición, las sueltas y lo que va a «Más»
            var orden = new List<string>();
            var grupos = new Dictionary<string, List<RuedaOpcion>>();
            var sueltas = new List<RuedaOpcion>();
            var enMas = new List<RuedaOpcion>();

            foreach (RuedaOpcion o in aportado)
            {
                // «EnMas» is checked before «Grupo», so an option with both goes to «Más», not to
                // its group.
                if (o.EnMas) { enMas.Add(o); continue; }

                if (string.IsNullOrEmpty(o.Grupo)) { sueltas.Add(o); continue; }

                // The dictionary does not keep order; «orden» records each group at its first
                // appearance.
                if (!grupos.TryGetValue(o.Grupo, out List<RuedaOpcion> g))
                {
                    g = new List<RuedaOpcion>();
                    grupos.Add(o.Grupo, g);
                    orden.Add(o.Grupo);
                }

                g.Add(o);
            }

            // un solo puesto no se apila en un grupo: se deja suelto
            foreach (string gid in orden)
            {
                List<RuedaOpcion> de = grupos[gid];
                // It keeps the group's place, ahead of the loose options.
                if (de.Count == 1) { lista.Add(de[0]); continue; }

                // A group with no entry in IconoGrupo gets a null icon.
                IconoGrupo.TryGetValue(gid, out string icono);
                lista.Add(new RuedaOpcion
                {
                    Nombre = Tr.Get("conversacion_grupo_" + gid), Detalle = Tr.Get("conversacion_grupo_" + gid + "_d"),
                    IconoId = icono, Color = MTGui.Oro, Hijos = de,
                });
            }

            lista.AddRange(sueltas);

            if (enMas.Count > 0)
                lista.Add(new RuedaOpcion
                {
                    Nombre = Tr.Get("conversacion_mas"), IconoId = "mas", Color = MTGui.Gris, Hijos = enMas,
                });

            // «Adiós» has no action, so choosing it only closes the conversation.
            lista.Add(Opcion(Tr.Get("conversacion_adios"), null, null, MTGui.Gris, icono: "adios"));
        }
    }
}
