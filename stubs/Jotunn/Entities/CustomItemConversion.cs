// Stand-in for Jotunn's CustomItemConversion: a station conversion a mod adds (kept by the ItemManager).
using Jotunn.Configs;
namespace Jotunn.Entities
{
    public class CustomItemConversion
    {
        public FermenterConversionConfig Config { get; }

        public CustomItemConversion(FermenterConversionConfig config)
        {
            Config = config;
        }
    }
}
