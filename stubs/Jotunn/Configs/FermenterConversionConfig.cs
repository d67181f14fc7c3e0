// Stand-in for Jotunn's FermenterConversionConfig: a fermenter turns FromItem into ToItem.
namespace Jotunn.Configs
{
    public class FermenterConversionConfig
    {
        public string FromItem { get; set; }
        public string ToItem { get; set; }
    }
}
