/*
 * An internal static class holding four private string constants, each a key beginning with
 * defeated_.
 */
namespace PRIRONOR.Potencias.Components
{
    internal static class TiendaPotencias
    {
        private const string Eikthyr = "defeated_eikthyr", Anciano = "defeated_gdking",
            Moder = "defeated_dragon", Yagluth = "defeated_goblinking";
    }
}
