/*
 * mt_dialogos: el diagnóstico de los diálogos. Los perfiles dados de alta con sus
 * frases, el total del diccionario y las claves apartadas por no encajar.
 */

using System.Collections.Generic;
using Jotunn.Entities;
using PRIRONOR.Core.I18n;

namespace PRIRONOR.Dialogos
{
    public sealed class DialogosCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_dialogos"; } }

        public override string Help { get { return "mt_dialogos — dialogue profiles, phrase totals and the keys set aside"; } }

        public override void Run(string[] args)
        {
            Console consola = Console.instance;
            if (consola == null) return;

            DiccionarioFrases dic = PerfilesDialogo.Diccionario;
            var ids = new List<string>(PerfilesDialogo.Ids);
            ids.Sort(System.StringComparer.Ordinal);

            consola.Print(Tr.Get("dialogos_cmd_total", ids.Count, dic.Total, dic.Rechazadas.Count));
            if (!MTDialogosPlugin.Activo.Value) consola.Print(Tr.Get("dialogos_cmd_off"));

            foreach (string id in ids)
                consola.Print(Tr.Get("dialogos_cmd_profile", id, dic.DePerfil(id)));

            foreach (string clave in dic.Rechazadas)
                consola.Print(Tr.Get("dialogos_cmd_rejected", clave));
        }
    }
}
