using UnityEngine;
using PRIRONOR.Core.Planos;

namespace PRIRONOR.Gremio.Mundo;

/// <summary>Los sitios válidos del campamento en cada celda.</summary>
internal static class SitiosCampamento
{
    /// <summary>La clave de la celda.</summary>
    internal static long Celda(int cx, int cy) => SitiosCelda.Celda(cx, cy);

    /// <summary>Los sitios de la celda, o ninguno si alguno no vale.</summary>
    internal static Vector3[] Validos(long mundo, int cx, int cy) => Sitios.Validos(mundo, cx, cy);

    // La zona la elige CampamentoRules; el sitio tiene que cumplir bioma, huella,
    // altura sobre el agua y desnivel.
    private static readonly SitiosCelda Sitios = new(
        CampamentoRules.ZonaElegida,
        new RequisitosSitio
        {
            Bioma = b => b == Heightmap.Biome.Meadows
                || b == Heightmap.Biome.BlackForest
                || b == Heightmap.Biome.Plains
                || b == Heightmap.Biome.Mistlands
                || b == Heightmap.Biome.AshLands,
            Huella = 16f,
            SobreAguaCentro = 3f,
            SobreAguaBorde = 1.8f,
            Desnivel = 1.8f
        },
        8);
}
