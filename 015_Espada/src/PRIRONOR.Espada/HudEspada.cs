using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Interfaz;
using UnityEngine;

namespace PRIRONOR.Espada
{
    // La cola de habilidades del modo katana en el HUD de combate.
    public static class HudEspada
    {
        public static void Registrar()
        {
            Core.Interfaz.Hud.Registrar(new ProveedorHud { Id = "espada", Prioridad = 10, Llenar = Llenar });
        }

        static void Llenar(Player p, EstadoHud e)
        {
            if (p == null) return;
            var lista = Preparadas.Lista(p);
            if (lista.Count == 0) return;

            // Con la barra de magia activa se descartan las técnicas preparadas.
            var barra = PRIRONOR.Core.Barra.BarraArtes.Para(p);
            // With the magic bar active, the technique entries are removed and the queue stays
            // empty.
            if (barra?.Id == "magia")
            {
                // Iterates backwards so that RemoveAt does not shift entries still to be visited.
                for (int i = lista.Count - 1; i >= 0; i--) if (lista[i] is DefTecnica) lista.RemoveAt(i);
                return;
            }

            // Cada técnica preparada que vale ahora va a la cola con su color.
            for (int i = 0; i < lista.Count; i++)
                if (lista[i].ValeCon(p))
                    e.AnadirCola(lista[i].Icono, Texto(Preparadas.Etiqueta(p, i)), lista[i].Color,
                        lista[i].Nombre);
        }

        /// <summary>
        /// Any label not listed here shows empty text.
        /// </summary>
        public static string Texto(PreparadasRules.Etiqueta e) => e switch
        {
            PreparadasRules.Etiqueta.Golpe      => PRIRONOR.Core.I18n.Tr.Get("espada_hud_charged_click"),
            PreparadasRules.Etiqueta.Estocada   => PRIRONOR.Core.I18n.Tr.Get("espada_hud_charged_thrust"),
            PreparadasRules.Etiqueta.GolpeOEstocada     => PRIRONOR.Core.I18n.Tr.Get("espada_hud_charged_any"),
            PreparadasRules.Etiqueta.Flecha     => PRIRONOR.Core.I18n.Tr.Get("espada_hud_charged_arrow"),
            _                                    => ""
        };
    }
}
