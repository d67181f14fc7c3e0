using System.Collections.Generic;

namespace PRIRONOR.Core.Npc
{
    // Reglas puras para decidir qué mejora de equipo comprar con el oro: que suba de verdad, sin pasarse y sin arruinarse.
    // Oro y valor van paralelos a la lista de candidatas; el resto (tipo, habilidad, si ya lo llevas) lo filtra el llamador,
    // que conoce el inventario de verdad.
    public static class MejoraRules
    {
        public const float ParteOro       = 0.6f; // El precio puede ser como mucho esta fracción del oro que lleva
        public const float SubidaMaxima   = 1.8f; // No se le compra lo que supera en mucho lo que ya lleva puesto...
        public const float SubidaMinima   = 1.05f;
        public const float MargenBarato   = 30f;  // ...salvo que lo actual sea tan pobre que doblarlo ni se note.

        public static bool EsMejora(float valorActual, float valor)
        {
            // With a current value of 100, the new one must be above 105 and at most 180. With 10,
            // it must be above 10.5 and at most 40, because 10 + 30 is more than 18.
            return valor > valorActual * SubidaMinima
                && valor <= System.Math.Max(valorActual * SubidaMaxima, valorActual + MargenBarato);
        }

        public static bool Asequible(int precio, int oro)
        {
            // With 100 gold, the price can be 60 at most.
            return precio > 0 && precio <= oro * ParteOro;
        }

        // Entre las mejoras asequibles, la de menor valor; -1 si no hay ninguna.
        public static int Elegir(IList<float> valores, IList<int> precios, IList<float> actuales, int oro)
        {
            // The four lists must be at least as long as valores. If values are equal, the earlier
            // index is kept.
            var mejor = -1;
            for (var i = 0; i < valores.Count; i++)
            {
                if (!EsMejora(actuales[i], valores[i]))
                {
                    continue;
                }

                if (!Asequible(precios[i], oro))
                {
                    continue;
                }

                if (mejor < 0 || valores[i] < valores[mejor])
                {
                    mejor = i;
                }
            }

            return mejor;
        }
    }
}
