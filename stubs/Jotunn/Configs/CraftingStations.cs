// Stand-in for Jotunn's CraftingStations: the vanilla crafting station prefab names.
namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public static string Workbench => "piece_workbench";
        public static string Forge => "forge";
        public static string Cauldron => "piece_cauldron";
        public static string GaldrTable => "piece_magetable";
    }
}
