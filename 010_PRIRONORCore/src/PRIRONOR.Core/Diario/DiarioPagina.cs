using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core.Diario
{
    // Una página del libro.
    public class DiarioPagina
    {
        public string Id;
        public string TituloKey;
        public int Orden;
        /// <summary>
        /// A page without Dibujar is rejected on registration.
        /// </summary>
        public System.Action<Player, DiarioEscritor> Dibujar;
        public System.Func<Player, bool> Visible;  // null = siempre visible
    }

    public static class Paginas
    {
        private static readonly List<DiarioPagina> Lista = new List<DiarioPagina>();
        // Caché de visibles por frame: evita reconstruir List<> en cada tick de UI
        private static readonly List<DiarioPagina> _visibles = new List<DiarioPagina>();

        // Registrar/sustituir por Id: una página nueva pisa a la que ya tenía ese Id.
        public static void Registrar(DiarioPagina p)
        {
            if (p == null || string.IsNullOrEmpty(p.Id) || p.Dibujar == null) return;
            // The Id comparison is ordinal and case-sensitive.
            Lista.RemoveAll(x => x.Id == p.Id);
            Lista.Add(p);
            // List.Sort is not stable, so pages with equal Orden have no fixed relative order.
            Lista.Sort((a, b) => a.Orden.CompareTo(b.Orden));
        }

        /// <summary>
        /// This returns the internal list itself, not a copy.
        /// </summary>
        public static List<DiarioPagina> Todas => Lista;

        public static List<DiarioPagina> Visibles(Player p)
        {
            _visibles.Clear();
            foreach (var pag in Lista)
            {
                bool vis = true;
                if (pag.Visible != null)
                {
                    // With a null player, every page that has a predicate is hidden. A predicate
                    // that throws also hides its page.
                    try { vis = p != null && pag.Visible(p); }
                    catch { vis = false; }
                }
                if (vis) _visibles.Add(pag);
            }
            // Devuelve referencia a _visibles; el consumidor NO debe guardarla
            // entre frames.
            return _visibles;
        }
    }
}
