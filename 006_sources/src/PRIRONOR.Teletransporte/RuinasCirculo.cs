using System.Collections.Generic;
using PRIRONOR.Core.Planos;

namespace PRIRONOR.Teletransporte
{
    /// <summary>
    /// The ruin laid around an ancient circle: a template from the embedded catalogue,
    /// with its altar piece turned into the circle itself.
    /// </summary>
    public static class RuinasCirculo
    {
        const string Templo = "templo";

        /// <summary>
        /// The pieces to lay for this cell, or null to place the bare circle.
        /// </summary>
        public static List<PiezaPlano> Preparar(long mundo, int cx, int cy, bool delGremio)
        {
            List<int> candidatos = Candidatos(delGremio);
            // A negative index means no template, so the bare circle is placed.
            int i = RedCirculosRules.Ruina(mundo, cx, cy, candidatos.Count);
            List<PiezaPlano> plano = i >= 0 ? Catalogo.Cargar(candidatos[i]) : null;
            if (plano == null) return null;
            bool hecho = false;
            // Walking backwards lets RemoveAt drop pieces without shifting the ones still to
            // visit.
            for (int k = plano.Count - 1; k >= 0; k--)
            {
                PiezaPlano p = plano[k];
                // Portal and circle pieces both become the ancient circle and are never removed.
                if (p.Nombre == "MT_PortalGremio"
                    || p.Nombre == "MT_CirculoAntiguo")
                { p.Nombre = "MT_CirculoAntiguo"; plano[k] = p; hecho = true; continue; }
                if (!delGremio && RedCirculosRules.QuitarPiedra(mundo, cx, cy, k, p.Py)) plano.RemoveAt(k);
            }
            // A template without an altar piece has no circle, so fall back to the bare one.
            if (!hecho) return null;
            return plano;
        }

        static List<int> Candidatos(bool delGremio)
        {
            List<string> catalogo = Catalogo.Nombres();
            var libres = new List<int>();
            for (int k = 0; k < catalogo.Count; k++)
            {
                // Guild cells take the templates named "templo" in any letter case, and other
                // cells take the rest.
                if (catalogo[k].ToLowerInvariant().Contains(Templo)
                    == delGremio)
                    libres.Add(k);
            }
            // If that leaves nothing, the whole catalogue is used.
            if (libres.Count == 0)
                for (int k = 0; k < catalogo.Count; k++) libres.Add(k);
            return libres;
        }

        static readonly CatalogoPlanos Catalogo =
            new CatalogoPlanos(typeof(RuinasCirculo).Assembly, "PlanosCirculos", "circulos");
    }
}
